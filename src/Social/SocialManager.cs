/*
 * Runs Unity's Social local-user authentication as a coroutine and reports the result through one
 * callback. If the user is already authenticated, it sends no request; otherwise it polls each
 * frame until Authenticate's callback fires or the configured timeout passes. The callback gets
 * Social.localUser when the wait ends normally, even after a failed login, and gets null only on
 * timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using DRAVETIA.Core;

namespace DRAVETIA.Social {
	internal class SocialManager {
		public SocialManager() { }

		internal bool IsLoggedIn {
			get {
				return UnityEngine.Social.localUser.authenticated;
			}
		}

		internal IEnumerator SocialLogin(Action<ILocalUser> completeCallback) {
			bool loginCompleted = false;
			ILocalUser loggedUser = null;
			if (!this.IsLoggedIn) {			
				UnityEngine.Social.localUser.Authenticate((bool success, string error) => {				
					// A failure still marks the login as complete, so the caller receives
					// localUser rather than null and has to check its id.
					if (!success) {
						Logger.LogError ("SocialLogin failed with: " + error);
					}
					loginCompleted = true;
				});
			} else {
				loginCompleted = true;
			}

			float timer = 0f;
			bool timedout = false;
			// The limit comes from SocialTrackingLoginTimeOutSeconds and is counted in unscaled
			// frame time, so it also runs out while the game is paused.
			while (!loginCompleted) {
				if (timer > CytaTo.Instance.Settings.SocialTrackingLoginTimeOutSeconds) {
					timedout = true;
					break;
				}
				timer += Time.unscaledDeltaTime;
				yield return null;
			}

			if (timedout){
				Logger.LogError ("SocialLogin timedout");
			} else {
				loggedUser = UnityEngine.Social.localUser;
			}

			completeCallback (loggedUser);
		}
	}
}
