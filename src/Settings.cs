/*
 * Holds the SDK's tunable options. DebugMode lives in its own field, and every other option is an
 * untyped entry in a Params bag keyed by the property's name. The typed getters convert the stored
 * value through Get, so a bad value yields the type's default instead of an exception. The
 * constructor seeds the keys and defaults, LoadSettings overwrites those keys from a dictionary
 * and then raises the settings-load event, and CheckVersion compares the version thresholds with
 * the running application version.
 */
using DRAVETIA.Core;
using System;
using System.Collections.Generic;
using DRAVETIA.Core.Extensions;

namespace DRAVETIA
{
    public sealed class Settings
    {
        internal const string SDK_VERSION = "1.6";
        internal const string SDK_NAME = "FRUnitySDK";

        /// <summary>
        /// These patterns contain brace-delimited placeholders, so they are templates rather than
        /// usable paths or addresses.
        /// </summary>
        internal const string EVENT_BUFFER_PATH = "{persistent_path}/dravetia/events/";
        internal const string COLLECTOR_URI_PATTERN = "{host}/events";
        internal const string SETTING_URI_PATTERN = "{host}/config";
        public const string TIMESTAMP_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// Each assignment here goes through a setter and so creates its key in props. LoadSettings
        /// only updates keys that already exist, so an option not set here, such as Game, is
        /// ignored by LoadSettings until its setter has been called.
        /// </summary>
        internal Settings()
        {
            DebugMode = false;
            BackgroundEventUpload = true;
            BackgroundEventUploadStartDelaySeconds = 0;
            BackgroundEventUploadRepeatRateSeconds = 30;

            EventBufferEnabled = true;
            // The batch limit is 1 MiB and the file limit is 10 MiB. EventBuffer reads both
            // through CytaTo.Instance.Settings on every push and read.
            EventBufferMaxBatchSizeBytes = 1048576;
            EventBufferMaxFileSizeBytes = 10485760;

            HttpRequestRetryDelaySeconds = 1f;
            HttpRequestRetryEscalationFactor = 2;
            HttpRequestRetryEscalationMaxTimeSeconds = 60;
            HttpRequestMaxRetries = 5;
            HttpRequestTimeout = 5;
            HttpRequestCollectTimeoutSeconds = 30;

            SessionTimeoutSeconds = 0;
            SessionOverrideStartup = true;
            SessionBeaconSendSeconds = 60;

            SocialTrackingEnabled = false;
            SocialTrackingAutoLogin = false;
            SocialTrackingLoginTimeOutSeconds = 10;

            SettingsServerPersistData = true;
            SettingsServerURL = "https://api.analytics.example";
            SettingsServerIntervalPullSeconds = 300;

            APIServerURL = "https://api.analytics.example";

            VersionMustMin = "0.0.1";
            VersionShouldMin = "0.1.0";
            VersionMustEquals = null; 
        }

        /// <summary>
        /// Kept outside props, so DebugMode never appears in AsDictionary or LogSettings, and
        /// LoadSettings cannot change it.
        /// </summary>
        private bool _debugMode = false;
        Params props = new Params();

        public bool DebugMode
        {
            get { return _debugMode; }
            set { _debugMode = value; }
        }

        // Event service properties

        public bool BackgroundEventUpload
        {
            get { return Get<bool>("BackgroundEventUpload"); }
            set { Set("BackgroundEventUpload", value); }
        }
        public int BackgroundEventUploadStartDelaySeconds
        {
            get { return Get<int>("BackgroundEventUploadStartDelaySeconds"); }
            set { Set("BackgroundEventUploadStartDelaySeconds", value); }
        }
        public int BackgroundEventUploadRepeatRateSeconds
        {
            get { return Get<int>("BackgroundEventUploadRepeatRateSeconds"); }
            set { Set("BackgroundEventUploadRepeatRateSeconds", value); }
        }
        public bool EventBufferEnabled
        {
            get { return Get<bool>("EventBufferEnabled"); }
            set { Set("EventBufferEnabled", value); }
        }
        public int EventBufferMaxBatchSizeBytes
        {
            get { return Get<int>("EventBufferMaxBatchSizeBytes"); }
            set { Set("EventBufferMaxBatchSizeBytes", value); }
        }
        public int EventBufferMaxFileSizeBytes
        {
            get { return Get<int>("EventBufferMaxFileSizeBytes"); }
            set { Set("EventBufferMaxFileSizeBytes", value); }
        }

        // HTTP service properties

        public float HttpRequestRetryDelaySeconds
        {
            get { return Get<float>("HttpRequestRetryDelaySeconds"); }
            set { Set("HttpRequestRetryDelaySeconds", value); }
        }
        public int HttpRequestMaxRetries
        {
            get { return Get<int>("HttpRequestMaxRetries"); }
            set { Set("HttpRequestMaxRetries", value); }
        }
        public int HttpRequestRetryEscalationFactor
        {
            get { return Get<int>("HttpRequestRetryEscalationFactor"); }
            set { Set("HttpRequestRetryEscalationFactor", value); }
        }
        public int HttpRequestRetryEscalationMaxTimeSeconds
        {
            get { return Get<int>("HttpRequestRetryEscalationMaxTimeSeconds"); }
            set { Set("HttpRequestRetryEscalationMaxTimeSeconds", value); }
        }
        public int HttpRequestTimeout
        {
            get { return Get<int>("HttpRequestTimeout"); }
            set { Set("HttpRequestTimeout", value); }
        }
        public int HttpRequestCollectTimeoutSeconds
        {
            get { return Get<int>("HttpRequestCollectTimeoutSeconds"); }
            set { Set("HttpRequestCollectTimeoutSeconds", value); }
        }

        // Session service properties

        public int SessionTimeoutSeconds
        {
            get { return Get<int>("SessionTimeoutSeconds"); }
            set { Set("SessionTimeoutSeconds", value); }
        }
        public bool SessionOverrideStartup
        {
            get { return Get<bool>("SessionOverrideStartup"); }
            set { Set("SessionOverrideStartup", value); }
        }
        public int SessionBeaconSendSeconds
        {
            get { return Get<int>("SessionBeaconSendSeconds"); }
            set { Set("SessionBeaconSendSeconds", value); }
        }

        // Social Tracking properties

        public bool SocialTrackingEnabled
        {
            get { return Get<bool>("SocialTrackingEnabled"); }
            set { Set("SocialTrackingEnabled", value); }
        }
        /// <summary>
        /// This property is write-only: with no getter, the stored value is reachable only through
        /// AsDictionary.
        /// </summary>
        public bool SocialTrackingAutoLogin
        {
            set { Set("SocialTrackingAutoLogin", value); }
        }
        public int SocialTrackingLoginTimeOutSeconds
        {
            get { return Get<int>("SocialTrackingLoginTimeOutSeconds"); }
            set { Set("SocialTrackingLoginTimeOutSeconds", value); }
        }

        // Settings Server Properties

        public bool SettingsServerPersistData
        {
            get { return Get<bool>("SettingsServerPersistData"); }
            set { Set("SettingsServerPersistData", value); }
        }
        public string SettingsServerURL
        {
            get { return Get<string>("SettingsServerURL"); }
            set { Set("SettingsServerURL", value); }
        }
        public int SettingsServerIntervalPullSeconds
        {
            get { return Get<int>("SettingsServerIntervalPullSeconds"); }
            set { Set("SettingsServerIntervalPullSeconds", value); }
        }

        // API server properties
        public string APIServerURL
        {
            get { return Get<string>("APIServerURL"); }
            set { Set("APIServerURL", value); }
        }
        public string VersionShouldMin
        {
            get { return Get<string>("VersionShouldMin"); }
            set { Set("VersionShouldMin", value); }
        }
        /// <summary>
        /// Write-only like SocialTrackingAutoLogin, and CheckVersion does not consult it.
        /// </summary>
        public List<string> VersionMustEquals
        {
            set { Set("VersionMustEquals", value); }
        }
        public string VersionMustMin
        {
            get { return Get<string>("VersionMustMin"); }
            set { Set("VersionMustMin", value); }
        }
        /// <summary>
        /// The getter returns the stored object only when it is exactly a Dictionary&lt;string,
        /// object&gt;. Convert.ChangeType hands back a value that already has the target type, but
        /// throws for other non-IConvertible values, in which case Get logs and returns null.
        /// </summary>
        public Dictionary<string, object> Game
        {
            get { return Get<Dictionary<string, object>>("Game"); }
            set { Set("Game", value); }
        }

        public enum VersionStatus : byte
        {
            PASS = 0x00,
            SHOULD = 0x01,
            MUST = 0x02
        }

        /// <summary>
        /// Both thresholds are compared with UnityEngine.Application.version through
        /// VersionUtils.CompareVersion, and a result of 0 or more counts as reaching the threshold.
        /// VersionMustEquals plays no part here.
        /// </summary>
        public VersionStatus CheckVersion()
        {
            int mustMinVersionComparison = VersionUtils.CompareVersion(VersionMustMin, UnityEngine.Application.version);
            int shouldMinVersionComparison = VersionUtils.CompareVersion(VersionShouldMin, UnityEngine.Application.version);

            // It should be First to check the MUST because SHOULD and MUST would be version practically the same.
            if (mustMinVersionComparison >= 0)
            {
                return VersionStatus.MUST;
            }
            else if (shouldMinVersionComparison >= 0)
            {
                return VersionStatus.SHOULD;
            }
            else
            {
                return VersionStatus.PASS;
            }
        }

        internal void LoadSettings(Dictionary<string, object> settings)
        {
            // The keys are copied into a list before the loop because the loop may call Set on the
            // same props. Only keys already in props are considered, so unknown keys in the input
            // are ignored, and props keys missing from the input keep their values.
            List<String> names = new List<String>(this.props.AsDictionary().Keys);
            foreach (string setting in names)
            {
                if (settings.ContainsKey(setting))
                {
                    // Game is a special field that contains a Dictionary with specific game configurations.
                    // This kind of setting need to be updated as a merge of the contents, not a complete override
                    // to not lost settings setted as game dependant from Unity Inspector.
                    if (setting.Equals("Game") && settings[setting] != null)
                    {
                        // Both the stored and the incoming Game values are cast to
                        // Dictionary<string, object>. This branch is outside the try, so a failed
                        // cast propagates out of LoadSettings.
                        Set(setting, ((Dictionary<string, object>)this.props.AsDictionary()[setting]).MergeLeftRecursive((Dictionary<string, object>)settings[setting]));
                    }
                    else if (settings[setting] != null)
                    {
                        try
                        {
                            // Values are stored untyped, so a value of the wrong kind is accepted
                            // here and only shows up when its getter runs Get.
                            Set(setting, settings[setting]);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Settings: The property provided " + setting + " fails when trying to assign his value. Ex: " + ex.Message);
                        }
                    }
                    else
                    {
                        // A null in the input leaves the current value in place.
                        Logger.LogError("Settings: The property provided " + setting + " is null. Maybe you should check the base json.");
                    }
                }
            }

            // Raised after every call, even when no key matched.
            SDKEvents.TriggerOnSettingsLoad();
        }

        internal IDictionary<string, object> AsDictionary()
        {
            return this.props.AsDictionary();
        }

        internal string LogSettings()
        {
            // Outside DebugMode a fixed message is returned instead of the key - value lines.
            if (DebugMode)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (var pair in this.props.AsDictionary())
                {
                    sb.AppendLine(pair.Key + " - " + pair.Value);
                }

                return sb.ToString();
            }
            else
            {
                return "As a matter of performance and because we are not in debug, the settings will not be shown";
            }
        }

        private T Get<T>(string key)
        {
            try
            {
                // For example, a stored long 30 becomes int 30 and a double 1.5 becomes float
                // 1.5f. A long beyond int range, a null for a value type, or a non-numeric string
                // for an int throws and lands in the catch.
                return (T)Convert.ChangeType(props.GetParam(key), typeof(T));
            }
            catch (Exception ex)
            {
                Logger.LogError("Error when tring to get property " + key + ". Ex: " + ex.Message);
            }

            // A failed conversion returns the default (false, 0 or null), so callers cannot tell a
            // bad value from a real zero.
            return default(T);
        }

        private void Set(string key, Object value)
        {
            // No conversion or validation happens on write.
            props.AddParam(key, value);
        }
    }
}
