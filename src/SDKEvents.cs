using System;
using DRAVETIA.Init;

namespace DRAVETIA
{
    public static class SDKEvents
    {
        // INIT: Occurs when the SDK has been initialized and all processes and messages configured
        public static event Action<InitEntity> OnInit;
        public static void TriggerOnInit(InitEntity initEntity)
        {
            // The debug line is logged even when nobody is subscribed.
            Logger.LogDebug("SDKEvents.TriggerOnInit fired");
            // The check skips the call when there are no subscribers, since invoking a null event
            // would throw.
            if (OnInit != null)
            {
                OnInit(initEntity);
            }
        }

        // SESSION START: Occurs as soon as the SDK generates a new game session
        public static event Action<string> OnSessionStart;
        public static void TriggerOnSessionStart(string sessionId)
        {
            Logger.LogDebug("SDKEvents.TriggerOnSessionStart fired");
            if (OnSessionStart != null)
            {
                OnSessionStart(sessionId);
            }
        }

        // SETTINGS LOAD: Occurs as soon as the SDK load game settings and prepare game states
        public static event Action OnSettingsLoad;
        public static void TriggerOnSettingsLoad()
        {
            Logger.LogDebug("SDKEvents.TriggerOnSettingsLoad fired");
            if (OnSettingsLoad != null)
            {
                OnSettingsLoad();
            }
        }
    }
}
