using DRAVETIA.Core;
using DRAVETIA.Event;
using DRAVETIA.Event.Internal;
using DRAVETIA.Init;
using DRAVETIA.MiniJSON;
using DRAVETIA.Session;
using DRAVETIA.User;
using DRAVETIA.Core.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DRAVETIA
{
    /// <summary>
    /// Process-wide entry point. StartSDK creates the managers and StopSDK sets most of them back
    /// to null, so members that use them need the SDK started.
    /// </summary>
    public sealed class CytaTo : IndestructibleSingletonBehaviour<CytaTo>
    {
        internal const string PF_GLOBAL_FR_GUID = "DRAVETIA_GLOBAL_ID";

        /// <summary>
        /// Static lock shared by StartSDK and StopSDK, so starting and stopping never interleave.
        /// </summary>
        private static readonly object _lock = new object();

        private string gameKey;
        /// <summary>
        /// Nullable so "not chosen yet" is told apart from every real value. The getter reports
        /// UNKNOWN while it is null.
        /// </summary>
        private Platform? platform;

        DeviceManager deviceManager = null; // Link with DeviceManager
        SessionManager sessionManager = null; // Link with SessionManager
        UserManager userManager = null; // Link with UserManager
        ConfigurationManager configurationManager = null; // Link with ConfigurationManager
        EventManager eventManager = null; // Link with EventManager
        Scheduler scheduler = null; // Link with Scheduler
        InitManager initManager = null; // Link with InitManager

        private CytaTo()
        {
            this.Settings = new Settings();
        }

        /// <summary>
        /// Get the current SDK enviroment. Please acknowledge your current enviroment before before initializing the SDK.
        /// </summary>
        public Environment Environment { get; private set; }

        /// <summary>
        /// Get the current SDK settings.
        /// </summary>
        public Settings Settings { get; private set; }

        /// <summary>
        /// The game key assigned to this SDK. It must be a non empty string.
        /// </summary>
        public string GameKey
        {
            get
            {
                return gameKey;
            }
            private set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentOutOfRangeException("Invalid GameKey. Expected non empty string instead got: " + value);
                }
                else gameKey = value;
            }
        }

        /// <summary>
        /// The CytaTo Platform used to better report user data. This setter method can only be called one time.
        /// </summary>
        public Platform Platform
        {
            get
            {
                if (platform == null)
                    return Platform.UNKNOWN;
                else
                    return platform.Value;
            }
            set
            {
                // Write-once. Errors are logged, not thrown, so a rejected value leaves the
                // property unchanged without the caller knowing.
                if (platform != null)
                {
                    Logger.LogError("Cannot override Platform once it was defined");
                }
                else if (!IsValidPlatform(value))
                {
                    Logger.LogError("Invalid platform value. Use Debug mode if you want to override runtime platform");
                }
                else
                {
                    platform = value;
                }
            }
        }

        /// <summary>
        /// Is CytaTo SDK running
        /// </summary>
        internal bool SdkStarted { get; private set; }

        /// <summary>
        /// Is there a Session running.
        /// </summary>
        internal bool SessionStarted { get; private set; }

        /// <summary>
        /// The CytaTo managed Device Entity
        /// </summary>
        internal DeviceManager DeviceManager
        {
            get
            {
                return deviceManager;
            }
            private set
            {
                deviceManager = value;
            }
        }

        /// <summary>
        /// The CytaTo managed Event Entity
        /// </summary>
        internal EventManager EventManager
        {
            get
            {
                return eventManager;
            }
            private set
            {
                eventManager = value;
            }
        }

        /// <summary>
        /// The CytaTo managed Session Entity
        /// </summary>
        internal SessionManager SessionManager
        {
            get
            {
                return sessionManager;
            }
            private set
            {
                sessionManager = value;
            }
        }

        /// <summary>
        /// The CytaTo managed User Entity
        /// </summary>
        internal UserManager UserManager
        {
            get
            {
                return userManager;
            }
            private set
            {
                userManager = value;
            }
        }

        /// <summary>
        /// The CytaTo managed Configuration Entity
        /// </summary>
        internal ConfigurationManager ConfigurationManager
        {
            get
            {
                return configurationManager;
            }
            private set
            {
                configurationManager = value;
            }
        }

        /// <summary>
        /// The CytaTo managed Scheduler
        /// </summary>
        internal Scheduler Scheduler
        {
            get
            {
                return scheduler;
            }
            private set
            {
                scheduler = value;
            }
        }

        internal InitManager InitManager
        {
            get
            {
                return initManager;
            }
            private set
            {
                initManager = value;
            }
        }

        public void StartSDK(string gameKey, Environment environment, string collectorUrl)
        {
            lock (_lock)
            {
                // Filled from the Unity runtime platform only while nothing was set. After that,
                // the Platform setter refuses any change.
                if (platform == null)
                {
                    Logger.LogWarning("Automatic platform assignment." + PlatformExtension.ToCytaToPlatform(Application.platform).ToLowercase());
                    platform = PlatformExtension.ToCytaToPlatform(Application.platform);
                }

                // A second StartSDK while running does nothing, and its gameKey, environment and
                // collectorUrl are ignored.
                if (!SdkStarted)
                {
                    // Assigned before the managers are made, so an empty key throws with nothing
                    // started and SdkStarted still false.
                    this.GameKey = gameKey;
                    Scheduler = new Scheduler();
                    ConfigurationManager = new ConfigurationManager();
                    ConfigurationManager.Init();
                    UserManager = new UserManager();
                    DeviceManager = new DeviceManager();

                    // Start session
                    SessionManager = new SessionManager();

                    // Start event manager
                    EventManager = new EventManager();

                    InitManager = new InitManager();

                    Environment = environment;
                    EventManager.CollectorURL = Utils.FormatAddress(collectorUrl);
                    SdkStarted = true;
                    SDKEvents.OnSessionStart += OnSessionStart;
                    // SdkStarted must already be true here, or RecordEvent throws.
                    RecordEvent(new EventSdkStarted());
                    // Runs as a coroutine, so SessionStarted becomes true only later, and
                    // GetDeviceInformation returns null until then.
                    StartCoroutine(RecordEventSessionStarted());
                    InitManager.Init();         //it must be called before InitAndScheduleServerRequestConfigurations
                    ConfigurationManager.InitAndScheduleServerRequestConfigurations();
                    EventManager.Init();        //it needs SessionID and deviceID to be created, so it must be called always at the end
                }
            }
        }

        /// <summary>
        /// Stop CytaTo SDK. Clear any current system running and unload modules
        /// </summary>
        public void StopSDK()
        {
            lock (_lock)
            {
                if (SdkStarted)
                {
                    Logger.LogInfo("Stopping CytaTo SDK");
                    // Recorded before the managers are disposed, because RecordEvent goes through
                    // EventManager.
                    RecordEvent(new EventSdkStopped());

                    Scheduler.Dispose();
                    Scheduler = null;

                    UserManager = null;
                    DeviceManager = null;
                    SessionManager = null;

                    EventManager.Dispose();
                    EventManager = null;

                    ConfigurationManager.Dispose();
                    ConfigurationManager = null;

                    SDKEvents.OnSessionStart -= OnSessionStart;
                    SessionStarted = false;
                    SdkStarted = false;
                }
                else
                {
                    Logger.LogDebug("SDK not running");
                }
            }
        }

        /// <summary>
        /// Clear all locally persisted data (PlayerPrefs). Used in Debug Mode to simulate a fresh installation, throws when not in debug mode.
        /// </summary>
        public void ClearPlayerData()
        {
            // Wipes the SDK's PlayerData and every Unity PlayerPrefs key, including keys written
            // by the game itself.
            if (!Settings.DebugMode)
            {
                throw new InvalidOperationException("You can only call this method in DEBUG");
            }

            PlayerData.DeleteAll();
            PlayerPrefs.DeleteAll();
        }

        /// <summary>
        /// Update the CytaTo collector URL, used by the event manager to report the events in the event store.
        /// Useful to debug event report to your own staging server.<para />
        /// You can only call this method when in DEBUG mode.
        /// </summary>
        public void SetCollectorUrl(string collectorUrl)
        {
            if (!Settings.DebugMode)
            {
                throw new InvalidOperationException("You can only set CollectorURL in DEBUG mode");
            }

            // Stored as given, without the Utils.FormatAddress step StartSDK applies.
            EventManager.CollectorURL = collectorUrl;
        }

        /// <summary>
        /// Set the custom ILogger handler used by the current SDK instance. Log messages in the SDK will be reediredt to this method
        /// </summary>
        /// <param name="handler">ILogger interface instance</param>
        public void SetLogHandler(ILogger handler)
        {
            Logger.SetLogHandler(handler);
        }

        /// <summary>
        /// Set LogLevel for printing log.
        /// </summary>
        /// <param name="level">Log level</param>
        public void SetLogLevel(Logger.Level level)
        {
            Logger.SetLogLevel(level);
        }

        /// <summary>
        /// Get the CytaTo User ID for the current GameKey and current player Id
        /// </summary>
        public string GetCytaToUserId()
        {
            // Throws rather than returning null when the SDK is not running.
            if (!SdkStarted)
            {
                throw new Exception("You must first start the SDK via the InitSDK method");
            }
            return userManager.UserEntity.UserId;
        }

        /// <summary>
        /// Record an event for reporting to the Collector. The SDK must be started first.
        /// </summary>
        /// <typeparam name="T">Implementation of an EventEntity</typeparam>
        /// <param name="eventEntity">The provided event entity</param>
        public void RecordEvent<T>(T eventEntity) where T : EventEntity<T>
        {
            if (!SdkStarted)
            {
                throw new Exception("You must first start the SDK via the InitSDK method");
            }

            // The event is serialised for logging only in debug mode, so release builds skip that
            // cost.
            if (Settings.DebugMode)
                Logger.LogInfo("Event created: " + eventEntity.Name + "\n" + Json.Serialize(eventEntity.AsDictionary(), true));
            EventManager.RecordEvent<T>(eventEntity);
        }

        /// <summary>
        /// Wraps a name and parameters in EventBasic. The same SDK-started rule applies.
        /// </summary>
        public void RecordEvent(string name, Dictionary<string, object> parameters)
        {
            RecordEvent(new EventBasic(name, parameters));
        }

        /// <summary>
        /// Get the actual device information that the SDK has gathered.
        /// </summary>
        public string GetDeviceInformation()
        {
            // Returns null instead of throwing, unlike RecordEvent.
            if (!SdkStarted)
            {
                Logger.LogDebug("You must first start the SDK via the StartSDK method.");
                return null;
            }
            if (!SessionStarted)
            {
                Logger.LogDebug("Session was not started yet. Tray again later.");
                return null;
            }
            return Json.Serialize(DeviceManager.DeviceEntity.AsDictionary(), true);
        }

        /// <summary>
        /// Builds the session-start event from two asynchronous loads. Each callback sets its own
        /// flag, so the two loads may finish in either order.
        /// </summary>
        IEnumerator RecordEventSessionStarted()
        {
            EventSessionStarted eventSessionStarted = new EventSessionStarted();
            bool userLoaded = false;
            bool deviceLoaded = false;

            // Wait for User
            UserManager.OnCredentialsExtracted += (UserEntity userEntity) =>
            {
                eventSessionStarted.AddUserCredentials(userEntity.GetParam(UserEntity.REPR_USER_CREDENTIALS));
                userLoaded = true;
            };
            UserManager.LoadUserCredentials();

            // Wait for Device
            DeviceManager.OnDeviceIdentifiersExtracted += (DeviceEntity deviceEntity) =>
            {
                eventSessionStarted.AddDeviceDetails(deviceEntity.GetParam(DeviceEntity.REPR_DEVICE_DETAILS));
                eventSessionStarted.AddDeviceIdentifiers(deviceEntity.GetParam(DeviceEntity.REPR_DEVICE_IDENTIFIERS));
                deviceLoaded = true;
            };
            DeviceManager.LoadDeviceIdentifiers();

            // Wait for both
            yield return new WaitUntil(() => userLoaded && deviceLoaded);

            RecordEvent(eventSessionStarted);

            // Raised only after the event is recorded. The handler added in StartSDK turns
            // SessionStarted on from this trigger.
            SDKEvents.TriggerOnSessionStart(SessionManager.SessionID);
        }

        /// <summary>
        /// Added to SDKEvents.OnSessionStart by StartSDK and removed by StopSDK.
        /// </summary>
        void OnSessionStart(string sessionId)
        {
            SessionStarted = true;
            Logger.LogDebug("Session started");
        }

        /// <summary>
        /// In debug mode every value passes. Otherwise null fails. The setter calls this only while
        /// platform is still null, so on an Android runtime only AMAZON is accepted. Other runtimes
        /// accept any value.
        /// </summary>
        bool IsValidPlatform(Platform? checkedPlatform)
        {
            if (Settings.DebugMode)
            {
                // allow overriding platform in debug.
                return true;
            }
            if (checkedPlatform == null)
            {
                return false;
            }
            if (Application.platform.ToCytaToPlatform() == Platform.ANDROID)
            {
                if (platform != Platform.ANDROID || platform == null)
                {
                    if (checkedPlatform != Platform.AMAZON || checkedPlatform == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static DateTime ClientTimestamp()
        {
            return Utils.Now();
        }

        // Internals
        internal string GetCytaToGlobalGuid()
        {
            // An empty stored value counts as missing. The new id is persisted, so it stays the
            // same across launches until PlayerData is cleared.
            var guid = PlayerData.GetString(PF_GLOBAL_FR_GUID, "");
            if (string.IsNullOrEmpty(guid))
            {
                guid = System.Guid.NewGuid().ToString();
                PlayerData.SetString(PF_GLOBAL_FR_GUID, guid);
            }

            return guid;
        }

        /// <summary>
        /// Unlike ClearPlayerData, this has no debug-mode check and leaves PlayerPrefs alone.
        /// </summary>
        public void DeleteAllPrefs()
        {
            PlayerData.DeleteAll();
        }

        /// <summary>
        /// Sync local player data once with remote.
        /// </summary>
        public void Sync(IDictionary<string, object> wallet, Action<string> onSuccess, Action<string> onError = null)
        {
            // In both early returns neither onSuccess nor onError is called.
            if (!Instance.SdkStarted)
            {
                Logger.LogDebug("You must first start the SDK via the StartSDK method.");
                return;
            }
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                Logger.LogInfo("No internet connection, try again later.");
                return;
            }

            Instance.StartCoroutine(UserManager.Sync(wallet, DeviceManager.DeviceEntity, onSuccess, onError));
        }

        void OnApplicationQuit()
        {
            PlayerData.Save();
            Instance.StopSDK();
        }
    }
}
