/*
 * Turns an identifier enum's name into invariant lower case for use as a dictionary key, e.g.
 * GOOGLE_AID becomes google_aid.
 */
using System;

namespace DRAVETIA {
	internal static class DeviceIdentifiersExtension {
		internal static string ToLowercase(this DeviceIdentifier di) {
			return di.ToString ().ToLowerInvariant ();
		}
	}
}
