/*
 * Owns the UserEntity, forwards its credential extraction to OnCredentialsExtracted, and syncs the
 * client wallet with the server. Sync builds one request body from the game key, session, user ID,
 * platform, environment, device and user params, and the wallet, then waits on UserAPI.Restore. On
 * success, the response JSON may carry a new fr_user_id, which must parse as a GUID before it
 * replaces and persists the local ID. onSuccess then receives the raw response text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.API;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using DRAVETIA.Social;
using DRAVETIA.MiniJSON;

namespace DRAVETIA.User {
	internal sealed class UserManager {
		internal const string WALLET_SYNC_URI_PATH = "/wallet/sync";

		internal Action<UserEntity> OnCredentialsExtracted = delegate { };

		private bool credentialsLoaded = false;

		internal UserManager () {
			this.UserEntity = new UserEntity (new SocialManager());
		}

		internal UserEntity UserEntity {
			get;
			private set;
		}

		internal void LoadUserCredentials () {
			if (!credentialsLoaded) {
				credentialsLoaded = true;
				// The lambda reads OnCredentialsExtracted when it runs, so handlers added after
				// this call are still reached.
				this.UserEntity.OnSocialLoginComplete += userEntity => {
					this.OnCredentialsExtracted (userEntity);
				};
				this.UserEntity.ExtractUserCredentials ();
					
			}
		}
		
		internal IEnumerator Sync(IDictionary<string,object> wallet, DeviceEntity deviceEntity, Action<string> onSuccess, Action<string> onError = null) {
			// Reading SessionManager.SessionID while building this body also extends and saves the
			// session expiry.
			Dictionary<string,object> postCommand = new Dictionary<string, object>() {
				{"game_key", CytaTo.Instance.GameKey},
				{"session_id", CytaTo.Instance.SessionManager.SessionID},
				{"fr_user_id", this.UserEntity.UserId},
				{"platform", CytaTo.Instance.Platform.ToLowercase()},
				{"environment", CytaTo.Instance.Environment.ToLowercase()},
				{"device_identifiers", deviceEntity.GetParam(DeviceEntity.REPR_DEVICE_IDENTIFIERS)},
				{"device_details", deviceEntity.GetParam(DeviceEntity.REPR_DEVICE_DETAILS)},
				{"user_credentials", this.UserEntity.GetParam(UserEntity.REPR_USER_CREDENTIALS)},
				{"client_wallet", wallet}
			};

			yield return UserAPI.Restore (postCommand, (APIResponse<string, string> apiResponse) => {
				if (apiResponse.IsSuccess) {
					try {
						// Any exception in this block, including a rejected fr_user_id, goes to
						// onError as its message, and onSuccess is not called.
						var apiResponseData = Json.Deserialize (apiResponse.Data) as Dictionary<string,object>;				
						if (apiResponseData.ContainsKey("fr_user_id")) {
							UpdateUserId (apiResponseData.GetValueOrDefault<string>("fr_user_id"));
						} 
																	
						onSuccess(apiResponse.Data);

					} catch (Exception e) {
						// With no onError given, both server errors and parse errors are dropped.
						if (onError != null) {
							onError(e.Message);
						}
					}
				} else {				
					if (onError != null) {
						onError(apiResponse.Error);
					}
				}
			});
		}

		/// <summary>
		/// Only a valid GUID that differs from the current ID is written, so an unchanged ID causes
		/// no PlayerData save.
		/// </summary>
		private void UpdateUserId (string userId) {
			if (TryParseUserId (userId)) {
				if (this.UserEntity.UserId != userId) {
					this.UserEntity.UpdateUserId (userId);
				}

			} else {
				throw new Exception (String.Format ("Invalid userId. Expected a valid GUID but instead got: {0}", userId));
			}	
		}

		/// <summary>
		/// The Guid constructor throws on a malformed string such as "abc", which is logged and
		/// rejected; null or empty input returns false without a log.
		/// </summary>
		private bool TryParseUserId (string s) {
			try {
				if (!string.IsNullOrEmpty (s)) {
					new Guid (s);
					return true;
				}
			} catch {				
				Logger.LogDebug( String.Format ("Invalid userId. Expected a valid GUID but instead got: {0}", s));
			}
			return false;
		}
	}
}
