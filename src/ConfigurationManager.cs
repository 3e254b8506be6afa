/*
 * Keeps the shared Settings object in step with a JSON copy stored in PlayerData and with copies
 * fetched periodically from a settings server. Init loads the saved copy at startup.
 * InitAndScheduleServerRequestConfigurations registers RequestSettingsFromServer with the
 * scheduler, which checks SDK state and connectivity before it starts the GetSettingsFromServer
 * coroutine. IsDownloading prevents overlapping downloads. A successful response is merged into
 * Settings and, when SettingsServerPersistData is set, written back. Dispose also writes the
 * current settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.Core;
using DRAVETIA.MiniJSON;

namespace DRAVETIA {
	internal class ConfigurationManager : IDisposable {
		private const string PF_SETTINGS_FILE_KEY = "DRAVETIA_SETTINGS";

		/// <summary>
		/// This is the same object as CytaTo.Instance.Settings, so LoadSettings changes made here
		/// are seen by every other reader of the shared settings.
		/// </summary>
		private Settings settings;

		internal bool IsDownloading {
			get;
			private set;
		} = false;

		internal ConfigurationManager () {
			settings = CytaTo.Instance.Settings;

			Logger.LogDebug (this.settings.LogSettings ());
		}

		/// <summary>
		/// Saves before nulling the field, because SaveUserSettings reads it; any member that reads
		/// settings after Dispose meets a null reference.
		/// </summary>
		public void Dispose() {
			SaveUserSettings ();
			this.settings = null;

			GC.SuppressFinalize(this);
		}

		internal void Init() {
			// With no saved key, settings keep whatever values CytaTo.Instance.Settings already
			// holds.
			if (PlayerData.HasKey(PF_SETTINGS_FILE_KEY)) {
				UpdateUserSettings (PlayerData.GetString (PF_SETTINGS_FILE_KEY));
			} else {
				Logger.LogInfo ("ConfigurationManager.Init: There's no saved settings.");
			}
		}

		internal void InitAndScheduleServerRequestConfigurations () {
			ScheduleMethod schSettings = new ScheduleMethod ();
				schSettings.method = RequestSettingsFromServer;
				// The Ref wraps a getter, so the interval is read from the current settings
				// whenever Value is read, rather than being fixed at subscription time.
				schSettings.refToSchedulesSeconds = new Helper.Ref<int>(	
					() => CytaTo.Instance.Settings.SettingsServerIntervalPullSeconds, 
					null 
				);
			CytaTo.Instance.Scheduler.SubscribeMethodToScheduler (schSettings);
		}

		internal void RequestSettingsFromServer() {
			if (CytaTo.Instance.SdkStarted) {
				if (UnityEngine.Application.internetReachability != UnityEngine.NetworkReachability.NotReachable) {
					if (!this.IsDownloading) {
						CytaTo.Instance.StartCoroutine (this.GetSettingsFromServer());
					} else {
						Logger.LogDebug ("ConfigurationManager.RequestSettingsFromServer: Configuration Manager is already downloading settings");
					}
				} else {
					Logger.LogDebug ("ConfigurationManager.RequestSettingsFromServer:No internet connection when trying to send beacon");
				}
			} else {
				Logger.LogDebug ("ConfigurationManager.RequestSettingsFromServer: You must first start the SDK via the StartSDK method.");
			}
		}

		internal IEnumerator GetSettingsFromServer() {
			// This is a second guard: RequestSettingsFromServer checks IsDownloading too, but the
			// coroutine can also be started directly.
			if(!this.IsDownloading) {
				this.IsDownloading = true;
				// The URL is the formatted server base, then "/" and the game key, then ts as the
				// client clock in Unix seconds (Int32), then frguid as the global GUID.
				string connectionString = Utils.FormatURI (
					Settings.SETTING_URI_PATTERN, this.settings.SettingsServerURL) +
					"/" +
					CytaTo.Instance.GameKey +
					"?ts=" +
					DateTimeExtensions.ToUnixFormatInt32 (CytaTo.ClientTimestamp ()) +
					"&frguid=" +
					CytaTo.Instance.GetCytaToGlobalGuid ();

				Logger.LogDebug ("ConfigurationManager.GetSettingsFromServer:  Downloading settings from server.\n" +
					"The connection string was: " + connectionString);

				try {
					HttpRequest request = new HttpRequest (connectionString);
					request.HTTPMethod = HttpRequest.HTTPMethodType.GET;
						
					// Runs when Network.SendRequest reports back. A 200 body is parsed as settings
					// JSON; any other code is only logged and leaves the settings unchanged.
					Action<int, string, string> serverCallback = delegate(int statusCode, string data, string error) {
						if (statusCode == 200) {
							this.UpdateUserSettings (data);

							if (this.settings.SettingsServerPersistData) {
								this.SaveUserSettings ();
							}
						} else {
							switch (statusCode) {
							case Network.INVALID_URL_CODE:
								Logger.LogError ("Server Error Code: 1001. Invalid URL.");
								break;
							case 404:
								Logger.LogError ("Server Error Code: 404. Not Found.");
								break;
							default:
								Logger.LogError ("Server Error Code " + statusCode + ": " + error);
								break;
							}
						}
						this.IsDownloading = false;
					};

					yield return CytaTo.Instance.StartCoroutine( DRAVETIA.Network.SendRequest (request, serverCallback));
				} finally {
					// The finally block also clears the flag if the request throws or the
					// enumerator is disposed, so a failed download does not block later pulls.
					this.IsDownloading = false;
				}
			} else {
				Logger.LogDebug ("ConfigurationManager.UpdateUserSettings: " +
					"Already downloading configurations.\n" +
					"Check that settings.SessionTimeoutSeconds is lower than the SettingsServerIntervalPullSeconds");				
			}
		}

		private void UpdateUserSettings(string newSettings) {
			// If the JSON root is not an object, the cast throws InvalidCastException; a null
			// result is only logged and leaves the settings as they were.
			Dictionary<string, object> jSettings = (Dictionary<string, object>) Json.Deserialize (newSettings);

			if (jSettings != null) {
				this.settings.LoadSettings (jSettings);
				Logger.LogDebug ("ConfigurationManager.UpdateUserSettings: Actual settings are:\n" + this.settings.LogSettings ());
			} else {
				Logger.LogError ("ConfigurationManager.UpdateUserSettings: The Json received from the database is corrupted. Settings where not updated.");
			}
		}

		private void SaveUserSettings() {
			// Writes the whole settings dictionary as one JSON string under the key Init reads,
			// then flushes PlayerData.
			PlayerData.SetString (PF_SETTINGS_FILE_KEY, Json.Serialize (this.settings.AsDictionary ()));
			PlayerData.Save ();
		}
	}
}
