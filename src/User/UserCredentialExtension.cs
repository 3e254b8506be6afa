using System;

namespace DRAVETIA.User {
	internal static class UserCredentialExtension {
		/// <summary>
		/// Invariant lowercase enum name, used as the key in the "user_credentials" map.
		/// </summary>
		internal static string ToLowercase (this UserCredential e) {
			return e.ToString().ToLowerInvariant ();
		}
	}		
}
