/*
 * Builds the device description that events and syncs send. A device_details dictionary is filled
 * synchronously at construction from Unity's SystemInfo and Application. A device_identifiers
 * dictionary is filled later by ExtractDeviceIdentifiers. Both dictionaries are created on first
 * use and registered as Params entries. Identifier extraction adds the global GUID at once. A
 * coroutine then asks Unity for the advertising ID, waits up to TIMEOUT_EXTRACT_SECONDS, adds
 * platform-specific IDs and raises OnDeviceIdentifiersExtracted, so readers that come before that
 * event may see only the GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.Core;
using System.Text.RegularExpressions;

namespace DRAVETIA {
	internal class DeviceEntity : Params {
		private const string PF_DEVICE_COOKIE_GUID = "DRAVETIA_DEVICE_COOKIE_ID";

		internal const string REPR_DEVICE_DETAILS 				= "device_details";
		internal const string REPR_DEVICE_IDENTIFIERS 			= "device_identifiers";
		internal const string REPR_DEVICE_DETAILS_DEVICE 		= "device";
		internal const string REPR_DEVICE_DETAILS_INSTALLER 	= "installer";
		internal const string REPR_DEVICE_DETAILS_MANUFACTURER 	= "manufacturer";
		internal const string REPR_DEVICE_DETAILS_OS 			= "os";
		internal const string REPR_DEVICE_DETAILS_OS_VERSION 	= "os_version";
		internal const string REPR_DEVICE_DETAILS_SDK_VERSION 	= "sdk_version";
		internal const string REPR_DEVICE_DETAILS_GAME_VERSION 	= "game_version";
		internal const string REPR_DEVICE_DETAILS_UNITY_VERSION = "unity_version";
		internal const string REPR_DEVICE_DETAILS_LANGUAGE 		= "language";

		/// <summary>
		/// Upper bound, in seconds, on waiting for the advertising-ID callback in
		/// GetPlatformDeviceIdentifier.
		/// </summary>
		internal const int TIMEOUT_EXTRACT_SECONDS 					= 5;
		internal const string DEFAULT_DEVICE_DETAILS_INSTALLER 		= "unknown";

		internal DeviceEntity () {
			this.ExtractDeviceDetails ();
		}

		private DeviceEntity AddDeviceDetails(string name, string value){
			if (string.IsNullOrEmpty(value)) {
				throw new ArgumentException("Value cannot be null or empty");
			}

			// The dictionary is created and registered only while the param is absent; later calls
			// add to the deviceDetails field.
			if (GetParam(REPR_DEVICE_DETAILS) == null) {
				deviceDetails = new Dictionary<string, object>();

				AddParam(REPR_DEVICE_DETAILS, deviceDetails);
			}
			// Dictionary.Add throws on a duplicate name, so each detail key can be added only once
			// per instance.
			deviceDetails.Add(name, value);

			return this;
		}

		private DeviceEntity AddDeviceIdentifier(DeviceIdentifier deviceIdentifier, string identifier){
			if (string.IsNullOrEmpty(identifier)) {
				throw new ArgumentException("Identifier cannot be null or empty");
			}

			if (GetParam(REPR_DEVICE_IDENTIFIERS) == null) {
				deviceIdentifiers = new Dictionary<string, object>();

				AddParam(REPR_DEVICE_IDENTIFIERS, deviceIdentifiers);
			}
			// Keys are the lower-cased enum name, e.g. IOS_IDFA becomes ios_idfa; adding the same
			// identifier type twice throws.
			deviceIdentifiers.Add(deviceIdentifier.ToLowercase(), identifier);

			return this;
		}

		private void ExtractDeviceDetails() {
			// Every value here must be non-empty, or AddDeviceDetails throws and the constructor
			// fails.
			AddDeviceDetails (REPR_DEVICE_DETAILS_DEVICE, UnityEngine.SystemInfo.deviceModel);
			AddDeviceDetails (REPR_DEVICE_DETAILS_OS, UnityEngine.SystemInfo.operatingSystem);
			AddDeviceDetails (REPR_DEVICE_DETAILS_SDK_VERSION, Settings.SDK_VERSION);
			AddDeviceDetails (REPR_DEVICE_DETAILS_GAME_VERSION, UnityEngine.Application.version);
			AddDeviceDetails (REPR_DEVICE_DETAILS_UNITY_VERSION, UnityEngine.Application.unityVersion);
			AddDeviceDetails (REPR_DEVICE_DETAILS_LANGUAGE, UnityEngine.Application.systemLanguage.ToString());

			// Installer name and manufacturer are optional, so they are checked here instead of
			// letting AddDeviceDetails throw. GetManufacturer returns null after a failed lookup.
			string manufacturer = GetManufacturer();
			if(!string.IsNullOrEmpty(manufacturer)){
				AddDeviceDetails (REPR_DEVICE_DETAILS_MANUFACTURER, manufacturer);
			}
			if(!string.IsNullOrEmpty(UnityEngine.Application.installerName)){
				AddDeviceDetails (REPR_DEVICE_DETAILS_INSTALLER, UnityEngine.Application.installerName);
			}
		}

		internal void ExtractDeviceIdentifiers() {
			// Only the first call does any work; later calls neither re-add identifiers nor start
			// another coroutine.
			if (!deviceIdentifiersExtracted) {
				AddDeviceIdentifier (DeviceIdentifier.FR_GUID, CytaTo.Instance.GetCytaToGlobalGuid ());

				CytaTo.Instance.StartCoroutine (GetPlatformDeviceIdentifier (() => {
					OnDeviceIdentifiersExtracted(this);
				}));
				// Set right after the coroutine starts, not when it finishes, so a second call
				// during the wait is still ignored.
				deviceIdentifiersExtracted = true;
			}
		}
	
		private IEnumerator GetPlatformDeviceIdentifier(Action completeCallback) {
			bool asyncIdentifierRetrieved = false;

			// Unity returns false when the platform does not support the request; the wait loop is
			// then skipped, and the callback may never run.
			bool asyncCall = UnityEngine.Application.RequestAdvertisingIdentifierAsync (
				(string advertisingId, bool trackingEnabled, string errorMsg) => {
					// With tracking on and an ID present, the ID is stored under the key for the
					// current platform; Android and Amazon also add ANDROID_ID when it can be
					// read.
					if(trackingEnabled && !string.IsNullOrEmpty(advertisingId)){
						switch (CytaTo.Instance.Platform) {
						case Platform.ANDROID:					
						case Platform.AMAZON:
							AddDeviceIdentifier (DeviceIdentifier.GOOGLE_AID, advertisingId);

							string android_id = GetAndroidIdDeviceIdentifier ();
							if (!string.IsNullOrEmpty (android_id)) {
								AddDeviceIdentifier (DeviceIdentifier.ANDROID_ID, android_id);
							}
							break;
						case Platform.IOS:								
							AddDeviceIdentifier (DeviceIdentifier.IOS_IDFA, advertisingId);
							break;
						case Platform.WINDOWS:								
							AddDeviceIdentifier (DeviceIdentifier.WINDOWS_AID, advertisingId);
							break;
						default:
							break;
						}						
					}else{
						// Without a usable advertising ID, Android and Amazon still try
						// ANDROID_ID, and the error is logged on every platform.
						if(CytaTo.Instance.Platform == Platform.AMAZON || CytaTo.Instance.Platform == Platform.ANDROID){
							string android_id = GetAndroidIdDeviceIdentifier();
							if (!string.IsNullOrEmpty (android_id)) {
								AddDeviceIdentifier (DeviceIdentifier.ANDROID_ID, android_id);
							}								
						}

						Logger.LogError ("Error getting deviceIdentifier (trackingEnabled=" + trackingEnabled + "): " + errorMsg);
					}			
				
					asyncIdentifierRetrieved = true;
				});
			
			float timer = 0f;
			bool timedout = false;
			while (!asyncIdentifierRetrieved && asyncCall) {
				// Unscaled, so the timeout also runs out while the game is paused (timeScale 0).
				if (timer > TIMEOUT_EXTRACT_SECONDS) {
					timedout = true;
					break;
				}
				timer += UnityEngine.Time.unscaledDeltaTime;
				yield return null;
			}

			// After a timeout the coroutine goes on anyway, so the event is raised with whatever
			// identifiers exist; a callback that arrives later can still add more.
			if (timedout){
				Logger.LogError("DeviceIdentifiers for platform timedout");
			}				

			// PlatformExtension maps WebGL builds to FACEBOOK, and these get a persisted cookie ID
			// in place of an advertising ID.
			if (CytaTo.Instance.Platform == Platform.FACEBOOK) {
				AddDeviceIdentifier (DeviceIdentifier.COOKIE_ID, GetCookieDeviceIdentifier());
			}
						
			// Reached after a timeout and after an unsupported request as well, so the completion
			// callback does not depend on Unity answering.
			completeCallback ();
		}
			
		private string GetAndroidIdDeviceIdentifier() {
			// Reads Settings.Secure.ANDROID_ID through the content resolver of the current Unity
			// activity; the using blocks dispose every JNI wrapper.
			using (UnityEngine.AndroidJavaClass cls = new UnityEngine.AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			using (UnityEngine.AndroidJavaObject activity = cls.GetStatic<UnityEngine.AndroidJavaObject>("currentActivity"))
			using (UnityEngine.AndroidJavaObject resolver = activity.Call<UnityEngine.AndroidJavaObject>("getContentResolver"))
			using (UnityEngine.AndroidJavaClass secure = new UnityEngine.AndroidJavaClass("android.provider.Settings$Secure")) {
				return secure.CallStatic<string>("getString", resolver, "android_id");
			}
		}

		private string GetCookieDeviceIdentifier() {
			// The cookie is created once and kept in PlayerData, so the same ID comes back on
			// later runs.
			string cookie = PlayerData.GetString (PF_DEVICE_COOKIE_GUID);
			if (string.IsNullOrEmpty (cookie)) {
				cookie = Guid.NewGuid ().ToString();
				PlayerData.SetString (PF_DEVICE_COOKIE_GUID, cookie);
			}
			return cookie;
		}

		private string GetManufacturer() {
			string manufacturer = null;

			try {
				switch (CytaTo.Instance.Platform) {
				case Platform.AMAZON:
					manufacturer = "amazon";				
					break;		
				case Platform.IOS:
					manufacturer = "apple";				
					break;		
				case Platform.ANDROID: 
					using (UnityEngine.AndroidJavaClass cls = new UnityEngine.AndroidJavaClass("android.os.Build")) {
						manufacturer = cls.GetStatic<string>("MANUFACTURER");
					}
					break;						
				default:				
					// Keeps the first word of letters in the model name, e.g. "Acme Model 5"
					// becomes "Acme".
					manufacturer = Regex.Replace(UnityEngine.SystemInfo.deviceModel, "(\\b[a-zA-Z]+)(.*)", "$1");				
					break;
				}					
			}
			catch(Exception e) {
				Logger.LogError ("Error getting Manufacturer: " + e.Message );
			}

			return manufacturer;		
		}

		private Dictionary<string, object> deviceDetails;
		private Dictionary<string, object> deviceIdentifiers;
		private bool deviceIdentifiersExtracted = false;

		/// <summary>
		/// Starts as an empty delegate, so it can be invoked with no null check; DeviceManager adds
		/// its own handler to it.
		/// </summary>
		internal Action<DeviceEntity> OnDeviceIdentifiersExtracted = delegate { };
	}
}
