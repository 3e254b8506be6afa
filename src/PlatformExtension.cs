/*
 * Turns the platform enum into its lower-case name for requests, and maps Unity's RuntimePlatform
 * to the SDK's Platform values; any runtime not listed becomes UNKNOWN.
 */
using System;
using UnityEngine;

namespace DRAVETIA {
	internal static class PlatformExtension {
		internal static string ToLowercase (this Platform platform) {
			return platform.ToString().ToLowerInvariant ();
		}

		internal static Platform ToCytaToPlatform (this RuntimePlatform rp) {
			switch (rp) {
			case RuntimePlatform.Android:
				return Platform.ANDROID;
			case RuntimePlatform.IPhonePlayer:
				return Platform.IOS;
			case RuntimePlatform.WSAPlayerARM:
			case RuntimePlatform.WSAPlayerX64:
			case RuntimePlatform.WSAPlayerX86:
				return Platform.WINDOWS;
			case RuntimePlatform.WebGLPlayer:
				// WebGL builds count as FACEBOOK, which is the value DeviceEntity checks for the
				// cookie ID and UserEntity maps to a Facebook credential.
				return Platform.FACEBOOK;
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.LinuxPlayer:
				return Platform.DESKTOP;
			case RuntimePlatform.tvOS:
				return Platform.TVOS;
			case RuntimePlatform.OSXPlayer:
				return Platform.MACOS;
			default:
				return Platform.UNKNOWN;
			}
		}
	}
}
