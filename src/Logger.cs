/*
 * Filters SDK messages by a static minimum level and forwards the ones that pass to the handler
 * set through SetLogHandler, each prefixed with a timestamped tag. Until a handler is set, every
 * message is dropped.
 */
using UnityEngine;

namespace DRAVETIA
{
    public static class Logger
    {
        private static ILogger logHandler;

        public enum Level
        {
            DEBUG = 0,
            INFO = 1,
            WARNING = 2,
            ERROR = 3
        }
        /// <summary>
        /// This is the default threshold, so DEBUG and INFO messages are dropped until SetLogLevel
        /// lowers it.
        /// </summary>
        private static Level lvl = Level.WARNING;

        internal static void SetLogHandler(ILogger handler)
        {
            logHandler = handler;
        }
        internal static void SetLogLevel(Level logLevel)
        {
            lvl = logLevel;
        }

        internal static void LogDebug(string msg)
        {
            // The check relies on the enum's numeric order. For example, with lvl at INFO (1), the
            // test 1 <= 0 fails and the DEBUG message is skipped.
            if (lvl <= Level.DEBUG)
            {
                Log(msg, Level.DEBUG);
            }
        }
        internal static void LogInfo(string msg)
        {
            if (lvl <= Level.INFO)
            {
                Log(msg, Level.INFO);
            }
        }
        internal static void LogWarning(string msg)
        {
            if (lvl <= Level.WARNING)
            {
                Log(msg, Level.WARNING);
            }
        }
        internal static void LogError(string msg)
        {
            if (lvl <= Level.ERROR)
            {
                Log(msg, Level.ERROR);
            }
        }

        private static void Log(string msg, Level level)
        {
            if (logHandler == null)
            {
                return;
            }

            // The timestamp is taken on each call and turned into text by DateTime's default
            // string conversion.
            string tag = "[DRAVETIA][" + CytaTo.ClientTimestamp() + "] ";
            switch (level)
            {
                case Level.ERROR:
                    logHandler.LogError(tag, msg);
                    break;
                case Level.WARNING:
                    logHandler.LogWarning(tag, msg);
                    break;
                case Level.INFO:
                    logHandler.Log(tag, msg);
                    break;
                // DEBUG ends up here and, like INFO, goes to the handler's plain Log method.
                default:
                    logHandler.Log(tag, msg);
                    break;
            }
        }
    }
}
