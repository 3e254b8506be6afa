/*
 * Returns an Environment value's name in invariant lower case, as sent in the environment field of
 * a sync request.
 */
using System;

namespace DRAVETIA {
	internal static class EnvironmentExtension {
		internal static string ToLowercase (this Environment environment) {
			return environment.ToString().ToLowerInvariant ();
		}
	}
}
