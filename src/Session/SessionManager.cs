/*
 * Hands out a session ID that persists in PlayerData and expires after SessionTimeoutSeconds
 * without use. Each read of SessionID makes a new GUID if the ID is empty or expired, then moves
 * the expiry forward and saves both values, so every read counts as activity. With
 * SessionOverrideStartup set, the stored ID is not loaded, and the first read starts a new
 * session.
 */
using System;
using DRAVETIA.Core;

namespace DRAVETIA.Session {
	internal class SessionManager {
		internal SessionManager() {
			if (!CytaTo.Instance.Settings.SessionOverrideStartup) {
				Logger.LogDebug("SessionManager.SessionManager():Loading SessionID from PlayerData");
				sessionId = PlayerData.GetString (PF_SESSION_ID_KEY, "");
			}

			// The expiry is stored as DateTime ticks in a string; with no saved value it is 0,
			// which is already in the past.
			sessionExpirationTime = Int64.Parse (PlayerData.GetString (PF_SESSION_TIMEOUT_KEY, "0"));
		}

		internal string SessionID {
			get {
				if(string.IsNullOrEmpty(sessionId) || IsSessionExpired()) {
					sessionId = GenerateSessionId ();
				}
				UpdateSessionExpirationTime ();
				SaveSessionData();
				return sessionId;
			}
		}

		private bool IsSessionExpired() {
			// A timeout of zero or less turns expiry off. For example, with 300 seconds, an ID
			// read at time T stays valid for reads up to T+300s.
			if(CytaTo.Instance.Settings.SessionTimeoutSeconds > 0) {
				return Utils.Now().Ticks > sessionExpirationTime;
			}

			return false;
		}
		private static readonly string PF_SESSION_ID_KEY = "DRAVETIA_SESSION_ID";
		private static readonly string PF_SESSION_TIMEOUT_KEY = "DRAVETIA_SESSION_TIMEOUT";

		private string GenerateSessionId() {
			return Guid.NewGuid().ToString();
		}

		private long UpdateSessionExpirationTime() {
			sessionExpirationTime = Utils.Now ().AddSeconds (CytaTo.Instance.Settings.SessionTimeoutSeconds).Ticks;
			return sessionExpirationTime;
		}

		void SaveSessionData () {
			PlayerData.SetString (PF_SESSION_ID_KEY, sessionId);
			PlayerData.SetString (PF_SESSION_TIMEOUT_KEY, sessionExpirationTime.ToString());
		}

		private string sessionId;
		private long sessionExpirationTime;
	}
}
