/*
 * Holds the user ID and the user-credential params. The constructor reads the persisted user ID
 * from PlayerData, creating and saving a GUID on first run. ExtractUserCredentials adds the global
 * GUID credential. When social tracking is enabled, it also logs in through SocialManager to add
 * the platform's social ID. OnSocialLoginComplete fires either way. UpdateUserId replaces and
 * persists the ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DRAVETIA.MiniJSON;
using DRAVETIA.Core;
using DRAVETIA.Social;

namespace DRAVETIA.User {
	internal sealed class UserEntity : Params {
		private const string PF_USER_FR_GUID = "DRAVETIA_USER_ID";

		internal const string REPR_USER_CREDENTIALS = "user_credentials";
		internal const string REPR_USER_ID = "fr_user_id";

		internal string UserId {
			get;
			private set;
		}

		internal UserEntity (SocialManager socialManager) {
			// This uses the same PlayerData key that UpdateUserId writes, so an ID set by a sync
			// survives restarts.
			if (!PlayerData.HasKey (REPR_USER_ID)) {
				PlayerData.SetString (REPR_USER_ID, Guid.NewGuid().ToString());
				PlayerData.Save ();
			}
			UserId = PlayerData.GetString (REPR_USER_ID);

			if (SocialManager == null) {
				this.SocialManager = socialManager;
			}
		}
					
		internal void ExtractUserCredentials () {
			if (!credentialsExtracted) {
				AddUserCredential (UserCredential.FR_GUID, CytaTo.Instance.GetCytaToGlobalGuid ());
				// With tracking on, the event fires later from the coroutine; with tracking off,
				// it fires synchronously inside this call, so handlers must be subscribed first,
				// as UserManager does.
				if (CytaTo.Instance.Settings.SocialTrackingEnabled) {
					CytaTo.Instance.StartCoroutine (GetSocialUser ());
				} else {
					OnSocialLoginComplete (this);
				}
				credentialsExtracted = true;
			} else {
				Logger.LogWarning ("Credentials already extracted. Wait for callback to finish");
			}
		}

		//Tries to update UserId of UserEntity
		internal void UpdateUserId(string userId) {			
			if (string.IsNullOrEmpty (userId)) {
				throw new ArgumentException ("User Id must be a non empty string.");
			}

			this.UserId = userId;
			PlayerData.SetString (REPR_USER_ID, this.UserId);
			PlayerData.Save ();						
		}

		private void AddUserCredential(UserCredential userCredential, string credential){
			if (string.IsNullOrEmpty(credential)) {
				throw new ArgumentException("UserCredential cannot be null or empty");
			}

			if (GetParam(REPR_USER_CREDENTIALS) == null) {
				userCredentials = new Dictionary<string, object>();

				AddParam(REPR_USER_CREDENTIALS, userCredentials);
			}
			// Keys are the lower-cased enum name, and adding the same credential type twice throws
			// from Dictionary.Add.
			userCredentials.Add(userCredential.ToLowercase(), credential);
		}

		private IEnumerator GetSocialUser () {
			// Platforms not listed map to UNKNOWN, so a social ID on those platforms is stored
			// under the "unknown" key.
			UserCredential socialUserCredential = GetUserCredentialTypeFromPlatform (CytaTo.Instance.Platform);
			yield return SocialManager.SocialLogin ((user) => {
				// A timed-out or failed login adds no credential, but OnSocialLoginComplete still
				// fires.
				if (user != null && !string.IsNullOrEmpty (user.id)) {
					AddUserCredential(socialUserCredential, user.id);
				}
				OnSocialLoginComplete(this);
			});
		}

		private UserCredential GetUserCredentialTypeFromPlatform(Platform platform){
			switch (platform) {
			case Platform.FACEBOOK:
				return UserCredential.FACEBOOK_ID;
			case Platform.IOS:
				return UserCredential.GAMECENTER_ID;
			case Platform.ANDROID: 
				return UserCredential.GOOGLEPLAY_ID;
			default:
				return UserCredential.UNKNOWN;
			}
		}

		public override string ToString() {
			return string.Format ("[UserEntity] {0}", Json.Serialize (this.AsDictionary (), false));
		}


		private Dictionary<string, object> userCredentials;
		private SocialManager SocialManager;

		private bool credentialsExtracted = false;
		internal event Action<UserEntity> OnSocialLoginComplete;
	}
}
