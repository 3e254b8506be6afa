/*
 * Restarts the process-wide SDK singleton against the BackendServer and reads back what reached
 * it. Start stops the SDK, optionally wipes it to a new install with short timings that point both
 * server URLs at the backend, attaches ListLogger, and starts it again. WaitFor and Call pump the
 * host until a condition holds or a coroutine answers. Events filters the backend's received
 * events by name and session. SessionId is shared static state that the session-start event fills
 * and that Start resets first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using DRAVETIA;
using Server;
using UnityEngine;
using Xunit;

// The SDK is process-wide: a singleton and static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravetia.Tests
{
    /// <summary>Starts the SDK as a game does, against the backend stand-in, and reads what reached it.</summary>
    internal static class TestSdk
    {
        internal const string GameKey = "test-game";
        internal static readonly BackendServer Backend = new BackendServer();
        internal static readonly ListLogger Log = new ListLogger();
        internal static string SessionId;
        /// <summary>
        /// One GUID-named temp folder per test run; each new install gets its own subfolder beneath
        /// it.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "dravetia-tests-" + Guid.NewGuid().ToString("N"));

        static TestSdk()
        {
            // This handler is attached once for the process, so SessionId always holds the most
            // recently started session.
            SDKEvents.OnSessionStart += id => SessionId = id;
        }

        /// <summary>Stops the SDK and starts it again; fresh is a new install (new persistent folder, no PlayerData) with small retry and schedule settings.</summary>
        internal static CytaTo Start(Action<Settings> configure = null, bool fresh = true)
        {
            CytaTo sdk = CytaTo.Instance;
            // Stopping comes first on every call, so tests may call Start repeatedly; with fresh
            // false, the earlier persistent folder and prefs stay, like a relaunch.
            sdk.StopSDK();
            if (fresh)
            {
                NewInstall();
                Settings s = sdk.Settings;
                s.DebugMode = false;
                s.BackgroundEventUpload = true;
                s.BackgroundEventUploadStartDelaySeconds = 0;
                s.BackgroundEventUploadRepeatRateSeconds = 1;
                s.EventBufferMaxBatchSizeBytes = 1048576;
                s.HttpRequestMaxRetries = 1;
                s.HttpRequestRetryDelaySeconds = 0.1f;
                s.HttpRequestRetryEscalationMaxTimeSeconds = 1;
                s.HttpRequestCollectTimeoutSeconds = 5;
                s.SessionTimeoutSeconds = 0;
                s.SessionOverrideStartup = true;
                s.SessionBeaconSendSeconds = 3600;
                s.SocialTrackingEnabled = false;
                s.SettingsServerURL = Backend.Url;
                s.SettingsServerIntervalPullSeconds = 3600;
                s.APIServerURL = Backend.Url;
                s.Game = new Dictionary<string, object>();
            }
            // This runs after the fresh defaults, so a test's changes override them.
            configure?.Invoke(sdk.Settings);
            Log.Clear();
            sdk.SetLogHandler(Log);
            sdk.SetLogLevel(DRAVETIA.Logger.Level.WARNING);
            // This is reset before StartSDK, so any value seen afterwards comes from this run's
            // session start.
            SessionId = null;
            sdk.StartSDK(GameKey, DRAVETIA.Environment.SANDBOX, Backend.Url);
            return sdk;
        }

        /// <summary>A new persistent folder and no PlayerData, the SDK stopped.</summary>
        internal static void NewInstall()
        {
            CytaTo.Instance.StopSDK();
            // A new GUID folder on each call, so files written by an earlier install are not
            // found.
            Application.persistentDataPath = Path.Combine(root, Guid.NewGuid().ToString("N"));
            CytaTo.Instance.DeleteAllPrefs();
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Fails the test with "timed out" when Host.RunUntil returns false.
            Assert.True(Host.RunUntil(condition, 15), "timed out");
        }

        /// <summary>Runs an SDK coroutine that answers through a callback, and gives its answer.</summary>
        internal static T Call<T>(Func<Action<T>, IEnumerator> call) where T : class
        {
            // Null means "not answered yet", so a callback that passes null keeps the wait going
            // until it times out.
            T answer = null;
            CytaTo.Instance.StartCoroutine(call(a => answer = a));
            WaitFor(() => answer != null);
            return answer;
        }

        internal static List<JsonObject> Events(string name, string session = null)
        {
            // With session null, events from every session match.
            return Backend.Events.Where(e => (string)e["event_name"] == name && (session == null || (string)e["session_id"] == session)).ToList();
        }
    }

    internal sealed class ListLogger : ILogger
    {
        /// <summary>
        /// Every access to lines takes this lock, so Add and the readers never touch the list at
        /// the same time.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public void Log(string tag, object message) { Add("INFO " + message); }
        public void LogWarning(string tag, object message) { Add("WARNING " + message); }
        public void LogError(string tag, object message) { Add("ERROR " + message); }

        internal bool Has(string text)
        {
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        internal int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        internal void Clear()
        {
            lock (lines) lines.Clear();
        }

        private void Add(string line)
        {
            lock (lines) lines.Add(line);
        }
    }
}
