/*
 * Drives each SDK feature end to end the way a game calls it: every test starts the SDK through
 * the statically imported helpers, then waits on what the backend at Backend.Url recorded or on
 * the SDK's own callbacks. Events, SessionId, WaitFor, Host and Log all come from those helpers,
 * and each test opens with Start or NewInstall before it reads them. Assertions read the recorded
 * JSON payloads by field name, so a change to the wire format shows up here first. Tests that
 * alter process-wide state, such as culture, time zone or static events, put it back before they
 * return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using DRAVETIA;
using DRAVETIA.API;
using DRAVETIA.API.Authorizer;
using DRAVETIA.Core;
using DRAVETIA.Event;
using DRAVETIA.Event.Internal;
using DRAVETIA.Init;
using DRAVETIA.Leaderboard;
using DRAVETIA.Promo;
using Server;
using UnityEngine;
using Xunit;
using static Dravetia.Tests.TestSdk;

namespace Dravetia.Tests
{
    /// <summary>A test for each feature, through the SDK as a game calls it.</summary>
    public class FeatureTests
    {
        /// <summary>
        /// A typed event whose Version override is sent as event_version and whose AddParam values
        /// land under parameters; the collector test reads back version 2 and level 7.
        /// </summary>
        private sealed class LevelUp : EventEntity<LevelUp>
        {
            public LevelUp(int level) : base("level_up")
            {
                AddParam("level", level);
            }

            /// <summary>
            /// The upload test asserts this exact value, so changing it means changing that
            /// assertion too.
            /// </summary>
            protected override int Version => 2;
        }

        [Fact]
        public void StartSdkSendsTheStartEventsAndAnswersUserAndDevice()
        {
            NewInstall();
            // An empty game key throws ArgumentOutOfRangeException before anything starts, so this
            // check runs on the singleton ahead of Start.
            Assert.Throws<ArgumentOutOfRangeException>(() => CytaTo.Instance.StartSDK("", DRAVETIA.Environment.SANDBOX, Backend.Url));

            CytaTo sdk = Start();
            Assert.NotNull(SessionId);
            // A start yields exactly one sdkStarted and one sessionStarted for the new session id;
            // requiring a count of one also catches duplicates.
            WaitFor(() => Events("sdkStarted", SessionId).Count == 1 && Events("sessionStarted", SessionId).Count == 1);
            JsonObject started = Events("sessionStarted", SessionId)[0];
            Assert.Equal(sdk.GetCytaToUserId(), (string)started["fr_user_id"]);
            Assert.Equal(GameKey, (string)started["game_key"]);
            Assert.Equal("desktop", (string)started["platform"]);
            Assert.Equal("wifi", (string)started["parameters"]["connection_type"]);
            // The user id must parse as a GUID; sync relies on the same rule when it refuses a
            // server answer.
            Assert.True(Guid.TryParse(sdk.GetCytaToUserId(), out _));
            Assert.Equal("1.0.0", (string)JsonNode.Parse(sdk.GetDeviceInformation())["device_details"]["game_version"]);

            // A Turkish Android device in Istanbul (UTC+3), started for production; the manufacturer's JNI lookup fails here.
            FieldInfo platform = typeof(CytaTo).GetField("platform", BindingFlags.NonPublic | BindingFlags.Instance);
            // The culture and the TZ variable are saved here so the finally block can restore them
            // and the changes don't outlive this test.
            CultureInfo culture = CultureInfo.CurrentCulture;
            string zone = System.Environment.GetEnvironmentVariable("TZ");
            try
            {
                // The platform field is set by reflection because the public Platform setter
                // refuses any write after start, as a later test shows.
                platform.SetValue(sdk, DRAVETIA.Platform.ANDROID);
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                System.Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
                // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ value
                // to change the offset the SDK reads.
                TimeZoneInfo.ClearCachedData();
                // Stopping and starting again makes the SDK read the new platform, culture and
                // zone into a fresh sessionStarted event.
                sdk.StopSDK();
                sdk.StartSDK(GameKey, DRAVETIA.Environment.PRODUCTION, Backend.Url);
                WaitFor(() => Events("sessionStarted", SessionId).Count == 1);
                started = Events("sessionStarted", SessionId)[0];
                Assert.Equal(new[] { "production", "android", "wifi", "UTC0300" }, new[] { (string)started["environment"], (string)started["platform"], (string)started["parameters"]["connection_type"], (string)started["parameters"]["timezone"] });
                // The failed lookup must leave the manufacturer null and still send the event, not
                // abort the session start.
                Assert.Null(started["parameters"]["device_details"]["manufacturer"]);
                // The clock is read for every session; each read must give the same offset.
                Assert.All(Enumerable.Range(0, 20), i => Assert.Equal("UTC0300", new EventSessionStarted().GetParam("timezone")));
            }
            finally
            {
                // The finally block runs even when an assertion above fails, so the desktop
                // platform and the original culture and zone always come back.
                platform.SetValue(sdk, DRAVETIA.Platform.DESKTOP);
                CultureInfo.CurrentCulture = culture;
                System.Environment.SetEnvironmentVariable("TZ", zone);
                // Cleared again so TimeZoneInfo.Local returns to the restored zone.
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void InitRaisesOnInitWithTheServersDates()
        {
            // InitEntity is a value type here, hence the nullable local and the .Value reads
            // below.
            InitEntity? init = null;
            Action<InitEntity> onInit = e => init = e;
            // The handler is attached before Start because the init reply can arrive as soon as
            // the SDK starts; SDKEvents is static, so it is detached once the reply is in.
            SDKEvents.OnInit += onInit;
            Start();
            WaitFor(() => init != null);
            SDKEvents.OnInit -= onInit;
            // Compared in UTC so the assertion holds whatever the machine's local zone is.
            Assert.Equal(new DateTime(2026, 11, 30, 9, 0, 0, DateTimeKind.Utc), init.Value.LastUpdate.ToUniversalTime());
            Assert.Equal(new DateTime(2026, 9, 15, 0, 0, 0, DateTimeKind.Utc), init.Value.UpdatedTerms.ToUniversalTime());
            Assert.True(init.Value.Enforcement);
            Assert.False(init.Value.HasErrors);
        }

        [Fact]
        public void RemoteSettingsAreAppliedMergedAndRestoredAtTheNextStart()
        {
            bool loaded = false;
            Action onLoad = () => loaded = true;
            SDKEvents.OnSettingsLoad += onLoad;
            // The local Game dictionary is merged with the server's: the server's difficulty
            // replaces easy, the local-only music key survives, and the server adds rewards, whose
            // whole numbers come back as long, hence 50L.
            CytaTo sdk = Start(s => s.Game = new Dictionary<string, object> { { "difficulty", "easy" }, { "music", true } });
            WaitFor(() => loaded);
            SDKEvents.OnSettingsLoad -= onLoad;
            Assert.Equal(120, sdk.Settings.SessionBeaconSendSeconds);
            Assert.Equal("normal", sdk.Settings.Game["difficulty"]);
            Assert.Equal(true, sdk.Settings.Game["music"]);
            Assert.Equal(50L, ((Dictionary<string, object>)sdk.Settings.Game["rewards"])["daily_coins"]);

            // Restarting over the same data with a local beacon of 5 still reads 120 at once, so
            // the settings loaded from the server are restored at start and win over the locally
            // configured value.
            Start(s => s.SessionBeaconSendSeconds = 5, fresh: false);
            Assert.Equal(120, sdk.Settings.SessionBeaconSendSeconds);
        }

        [Fact]
        public void RecordedEventsReachTheCollectorOnceEvenAfterAFailedUpload()
        {
            // DebugMode is needed because SetCollectorUrl throws outside it.
            CytaTo sdk = Start(s => s.DebugMode = true);
            WaitFor(() => Events("sessionStarted", SessionId).Count == 1);
            // A path the backend answers with 404 makes the first upload fail; both events must
            // stay buffered, not be dropped.
            sdk.SetCollectorUrl(Backend.Url + "/down");
            sdk.RecordEvent(new LevelUp(7));
            sdk.RecordEvent("purchase", new Dictionary<string, object> { { "item", "sword" } });
            WaitFor(() => Log.Has("failed with 404"));
            Assert.Empty(Events("purchase", SessionId));

            // With the real URL back, the retry delivers the batch that failed.
            sdk.SetCollectorUrl(Backend.Url);
            WaitFor(() => Events("purchase", SessionId).Count > 0);
            // The extra run time gives a duplicate resend the chance to arrive, so the Single
            // checks below would catch an event sent twice.
            Host.RunFor(1.5);
            JsonObject levelUp = Assert.Single(Events("level_up", SessionId));
            Assert.Equal(2, (int)levelUp["event_version"]);
            Assert.Equal(7, (int)levelUp["parameters"]["level"]);
            Assert.Equal("sword", (string)Assert.Single(Events("purchase", SessionId))["parameters"]["item"]);
        }

        [Fact]
        public void BeaconIsRecordedOnItsSchedule()
        {
            // No remote settings here: the server's would set the beacon interval back to 120 seconds.
            Start(s => { s.SessionBeaconSendSeconds = 1; s.SettingsServerURL = Backend.Url + "/none"; });
            // With a one-second interval several beacons arrive; the third is checked so
            // identifiers are required on repeat beacons, not only the first.
            WaitFor(() => Events("beacon", SessionId).Count >= 3);
            Assert.NotNull(Events("beacon", SessionId)[2]["parameters"]["device_identifiers"]["fr_guid"]);
        }

        [Fact]
        public void StopSdkRecordsSdkStoppedSentAtTheNextStartAndNothingRunsOn()
        {
            // A one-second beacon gives the SDK something to send after stop, so the request count
            // check below would notice a timer left running.
            CytaTo sdk = Start(s => s.SessionBeaconSendSeconds = 1);
            string session = SessionId;
            WaitFor(() => Events("sessionStarted", session).Count == 1);
            // Recorded just before stop, this event must not go out in this run; it is delivered
            // at the next start under the old session id.
            sdk.RecordEvent("left_at_stop", new Dictionary<string, object>());
            sdk.StopSDK();
            // A second stop must do nothing but log that the SDK isn't running.
            sdk.StopSDK();
            Host.RunFor(0.5);
            // The half second lets in-flight requests settle; after that, no request may reach the
            // backend for two seconds.
            int requests = Backend.Requests;
            Host.RunFor(2);
            Assert.Equal(requests, Backend.Requests);
            Assert.Empty(Events("left_at_stop", session));
            // After stop, the user id is no longer served: the call throws instead of giving a
            // stale value.
            Assert.Throws<Exception>(() => sdk.GetCytaToUserId());

            // Restarting over the same data sends the previous session's sdkStopped along with the
            // held event; Single checks that sdkStopped went only once.
            Start(fresh: false);
            WaitFor(() => Events("sdkStopped", session).Count > 0 && Events("left_at_stop", session).Count > 0);
            Assert.Single(Events("sdkStopped", session));

            session = SessionId;
            // Quitting the application stops the SDK as well: device information turns null, and
            // the next start delivers sdkStopped for that session.
            Application.Quit();
            Assert.Null(sdk.GetDeviceInformation());
            Start(fresh: false);
            WaitFor(() => Events("sdkStopped", session).Count > 0);
        }

        [Fact]
        public void SyncSendsTheWalletAndTakesOnTheUserIdTheServerAnswers()
        {
            // Social tracking adds a social credential, which lets the server match the same
            // player on a new install.
            CytaTo sdk = Start(s => s.SocialTrackingEnabled = true);
            string answer = null, error = null;
            // Sync posts the wallet and hands the raw JSON answer to the success callback,
            // including the user id the server holds.
            sdk.Sync(new Dictionary<string, object> { { "coins", 120 } }, a => answer = a, e => error = e);
            WaitFor(() => answer != null);
            string restoredUser = sdk.GetCytaToUserId();
            Assert.Equal(restoredUser, (string)JsonNode.Parse(answer)["fr_user_id"]);

            // A new install of the same social player is restored to its user id and wallet.
            Start(s => s.SocialTrackingEnabled = true);
            // A fresh install has its own user id until sync brings back the old one.
            Assert.NotEqual(restoredUser, sdk.GetCytaToUserId());
            answer = null;
            sdk.Sync(new Dictionary<string, object> { { "gems", 5 } }, a => answer = a, e => error = e);
            WaitFor(() => answer != null);
            Assert.Equal(restoredUser, sdk.GetCytaToUserId());
            // The answer's wallet still holds the 120 coins that the first install synced.
            Assert.Equal(120, (int)JsonNode.Parse(answer)["wallet"]["coins"]);
            // The restored id is persisted: it survives a restart over the same data.
            Start(fresh: false);
            Assert.Equal(restoredUser, sdk.GetCytaToUserId());

            // A path the backend doesn't serve makes sync fail; the error callback receives the
            // HTTP status line.
            sdk.Settings.APIServerURL = Backend.Url + "/missing";
            sdk.Sync(new Dictionary<string, object>(), a => answer = a, e => error = e);
            WaitFor(() => error != null);
            Assert.Equal("HTTP/1.1 404 Not Found", error);
        }

        [Fact]
        public void GetAvailableLeaderboardsGivesTheServersConfigs()
        {
            Start();
            // Call turns the callback API into a return value; Data holds the parsed config list.
            LeaderboardConfigList configs = Call<APIResponse<LeaderboardConfigList, string>>(done => LeaderboardAPI.GetAvailableLeaderboards(r => done(r))).Data;
            Assert.Equal(2, configs.Count);
            Assert.Equal(LeaderboardStatus.OPENED, configs[0].Status);
            Assert.Equal(LeaderboardCalculationType.HIGH_SCORE, configs[0].Properties.CalculationType);
            Assert.Equal(LeaderboardSortType.HIGHEST_IS_BETTER, configs[0].Properties.SortType);
            Assert.Equal(LeaderboardCalculationType.INCREMENTAL, configs[1].Properties.CalculationType);
            Assert.Equal(LeaderboardTimePartition.WEEKLY, configs[1].Properties.TimerPartition);
            Assert.Equal(2, configs[1].Properties.UserRankingPrevCount);
            Assert.Equal(new DateTime(2030, 12, 31), configs[1].ClosingDate);
        }

        /// <summary>
        /// Saves a score for the given user and returns the parsed update; the offline test expects
        /// null when the server can't be reached.
        /// </summary>
        private static LeaderboardScoreUpdateResponse SaveScore(long leaderboard, long score, string userId)
        {
            var user = new LeaderboardUser { CytaToUserId = userId, Nickname = "player", Level = 3 };
            var response = Call<APIResponse<LeaderboardScoreUpdateResponse, string>>(done => LeaderboardAPI.SaveScore(leaderboard, score, user, r => done(r)));
            return response.Data;
        }

        [Fact]
        public void GetLeaderboardGivesTheRankingAroundTheUserAndTheTop()
        {
            CytaTo sdk = Start();
            // A separate BackendServer gives this test a leaderboard with no earlier scores, so
            // positions depend only on the scores saved here.
            using (var server = new BackendServer())
            {
                sdk.Settings.APIServerURL = server.Url;
                string me = sdk.GetCytaToUserId();
                // Four other users save 100, 300, 200 and 50, then the current user saves 250, so
                // the order is 300, 250, 200, 100, 50 and the user is second.
                foreach (long score in new long[] { 100, 300, 200, 50 })
                    SaveScore(1, score, Guid.NewGuid().ToString());
                SaveScore(1, 250, me);

                LeaderboardScoreResult result = Call<APIResponse<LeaderboardScoreResult, string>>(done => LeaderboardAPI.GetLeaderboard(1, me, r => done(r))).Data;
                Assert.Equal(2, result.CurrentUser.Position);
                Assert.Equal(me, result.CurrentUser.CurrentUser.CytaToUserId);
                // UserList is the slice around the user, one above and one below: 300, 250, 200.
                Assert.Equal(new long[] { 300, 250, 200 }, result.UserList.Select(s => s.TotalScore));
                // UserTop always starts at position 1, wherever the user stands.
                Assert.Equal(new long[] { 1, 2, 3 }, result.UserTop.Select(s => s.Position));
                Assert.Equal(86400000, result.CurrentLeaderboard.TimeLeftFinish - result.CurrentLeaderboard.TimeLeftClose);
            }
        }

        [Fact]
        public void SaveScoreAnswersPositionsAndQueuesTheScoreWhileTheServerIsAway()
        {
            CytaTo sdk = Start();
            using (var server = new BackendServer())
            {
                sdk.Settings.APIServerURL = server.Url;
                string me = sdk.GetCytaToUserId();
                // The first score on an empty leaderboard 2 takes position 1.
                Assert.Equal(1, SaveScore(2, 500, me).PositionNew);
                SaveScore(2, 600, Guid.NewGuid().ToString());
                // The new 300 is added to the earlier 500, giving 800; the response also reports
                // the previous score and position.
                LeaderboardScoreUpdateResponse update = SaveScore(2, 300, me);
                Assert.Equal(new long[] { 1, 2, 500, 800 }, new[] { update.PositionPrev, update.PositionNew, update.ScorePrev, update.ScoreNew });

                // A server that was started and then disposed leaves a URL nobody listens on, so
                // the save fails and returns null while the score is queued.
                var away = new BackendServer();
                away.Dispose();
                sdk.Settings.APIServerURL = away.Url;
                Assert.Null(SaveScore(2, 5, me));
                // A score for a leaderboard the server doesn't know: the resend stops there.
                SaveScore(99, 1, me);
                // With the server back, the queued 5 is delivered: 800 plus 5 makes 805.
                sdk.Settings.APIServerURL = server.Url;
                LeaderboardScoreResult result = Call<APIResponse<LeaderboardScoreResult, string>>(done => LeaderboardAPI.GetLeaderboard(2, me, r => done(r))).Data;
                Assert.Equal(805, result.CurrentUser.TotalScore);

                // The next session finds only the unsent score queued.
                var queue = (FileQueue<LeaderboardScoreUpdate>)typeof(LeaderboardAPI).GetField("queueScore", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The queue's file path is reached through its Prefs field; the file keeps the
                // queue as a JSON string under the queue key, hence the double parse.
                object prefs = typeof(FileQueue<LeaderboardScoreUpdate>).GetField("Prefs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
                string file = (string)prefs.GetType().GetField("path", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prefs);
                JsonArray saved = JsonNode.Parse((string)JsonNode.Parse(File.ReadAllText(file))["queue"]).AsArray();
                // Only the leaderboard 99 score remains, because the server refuses it, while the
                // 5 was delivered and removed.
                Assert.Equal(new long[] { 99 }, saved.Select(s => (long)s["leaderboard_id"]));
                // The leftover entry is removed and saved, because the queue is static and would
                // otherwise be resent in later tests.
                queue.Dequeue();
                queue.Save();
            }
        }

        [Fact]
        public void PromosAreLoadedWithTheirImagesAndFoundByTriggerOrId()
        {
            Start();
            // Init is called explicitly after Start; promos load asynchronously, so the test waits
            // for both ids.
            PromoManager.Instance.Init();
            WaitFor(() => PromoManager.Instance.GetPromoById("winter-sale") != null && PromoManager.Instance.GetPromoById("double-coins") != null);
            PromoEntity promo = PromoManager.Instance.GetPromoByTrigger("LEVEL_COMPLETED");
            Assert.Equal("double-coins", promo.PromoId);
            Assert.Equal("https://store.example/coins", promo.Link);
            Assert.Equal(4, promo.Texture.width);
            // Each promo's image is decoded into a texture and also written under the promos
            // folder, one file per promo.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Application.persistentDataPath, "promos")).Length);
            // An unknown trigger gives null rather than throwing.
            Assert.Null(PromoManager.Instance.GetPromoByTrigger("no_such_trigger"));
        }

        [Fact]
        public void SessionIdIsKeptAndRenewedOnceItTimesOut()
        {
            // With SessionOverrideStartup off, a restart keeps the session; the one-second timeout
            // lets it expire quickly.
            CytaTo sdk = Start(s => { s.SessionOverrideStartup = false; s.SessionTimeoutSeconds = 1; });
            string session = SessionId;
            Start(fresh: false);
            Assert.Equal(session, SessionId);

            // Sleeping past the timeout makes the next recorded event open a new session.
            Thread.Sleep(1500);
            sdk.RecordEvent("after_timeout", new Dictionary<string, object>());
            WaitFor(() => Events("after_timeout").Count > 0);
            // The latest such event carries the renewed id, not the one that was kept.
            Assert.NotEqual(session, (string)Events("after_timeout").Last()["session_id"]);
        }

        [Fact]
        public void SocialTrackingAddsTheSocialIdToTheSessionCredentials()
        {
            Start(s => s.SocialTrackingEnabled = true);
            WaitFor(() => Events("sessionStarted", SessionId).Count > 0);
            // The social credential is sent under the unknown key and holds the operating system's
            // user name.
            Assert.Equal(System.Environment.UserName, (string)Events("sessionStarted", SessionId)[0]["parameters"]["user_credentials"]["unknown"]);
        }

        [Fact]
        public void DebugOnlyCallsThrowOutsideDebugModeAndPlatformIsWrittenOnce()
        {
            CytaTo sdk = Start();
            // Both debug-only calls throw InvalidOperationException while DebugMode is off.
            Assert.Throws<InvalidOperationException>(() => sdk.SetCollectorUrl(Backend.Url));
            Assert.Throws<InvalidOperationException>(() => sdk.ClearPlayerData());

            // Turning DebugMode on at runtime is enough; no restart is needed.
            sdk.Settings.DebugMode = true;
            using (var collector = new BackendServer())
            {
                sdk.SetCollectorUrl(collector.Url);
                sdk.RecordEvent("to_other_collector", new Dictionary<string, object>());
                WaitFor(() => collector.Events.Any(e => (string)e["event_name"] == "to_other_collector"));
            }
            string user = sdk.GetCytaToUserId();
            // ClearPlayerData wipes the stored user id, so the next start over the same data makes
            // a new one.
            sdk.ClearPlayerData();
            Start(fresh: false);
            Assert.NotEqual(user, sdk.GetCytaToUserId());

            // Platform keeps the value written at start; a later set is ignored and logged.
            sdk.Platform = DRAVETIA.Platform.IOS;
            Assert.Equal(DRAVETIA.Platform.DESKTOP, sdk.Platform);
            Assert.True(Log.Has("Cannot override Platform"));
        }

        [Fact]
        public void LogLevelDecidesWhatReachesTheHandler()
        {
            CytaTo sdk = Start();
            // At ERROR only errors reach the handler: the info lines from both stops are dropped,
            // while the refused platform override still appears with its ERROR prefix.
            sdk.SetLogLevel(DRAVETIA.Logger.Level.ERROR);
            sdk.StopSDK();
            sdk.StopSDK();
            Assert.False(Log.Has("Stopping CytaTo SDK"));
            Assert.False(Log.Has("SDK not running"));
            sdk.Platform = DRAVETIA.Platform.IOS;
            Assert.True(Log.Has("ERROR Cannot override Platform"));

            // At DEBUG the stop message on a stopped SDK comes through with the INFO prefix.
            sdk.SetLogLevel(DRAVETIA.Logger.Level.DEBUG);
            sdk.StopSDK();
            Assert.True(Log.Has("INFO SDK not running"));
            // A null handler silences logging: the count stays at the one message written before.
            sdk.SetLogHandler(null);
            sdk.StopSDK();
            Assert.Equal(1, Log.Count("SDK not running"));
        }

        [Fact]
        public void CheckVersionTellsMustShouldAndPass()
        {
            Settings settings = CytaTo.Instance.Settings;
            settings.VersionMustMin = "1.0";
            settings.VersionShouldMin = "2.0";
            // Must is checked first: a version under the must minimum gives MUST even though it is
            // also under the should minimum.
            Assert.Equal(Settings.VersionStatus.MUST, settings.CheckVersion());
            settings.VersionMustMin = "0.9.9";
            Assert.Equal(Settings.VersionStatus.SHOULD, settings.CheckVersion());
            settings.VersionShouldMin = "0.10";
            Assert.Equal(Settings.VersionStatus.PASS, settings.CheckVersion());
        }

        [Fact]
        public void ApiRequestReachesTheServerSignedAndReportsItsStates()
        {
            Start();
            var states = new List<DRAVETIA.Core.TaskEnumeratorState>();
            string data = null;
            // The builder takes host, path, method and timeout; the MD5 authorizer signs the
            // request, and the handler sees each state, first Active and last Success.
            APITask task = APIRequest.Builder().SetHost(Backend.Url).SetPath("/init").SetMethod(APIMethod.GET).SetTimeout(5)
                .AddHeader("Accept", "application/json").SetAuthorizer(new MD5Authorizer())
                .SetStateChangeHandler(r => { states.Add(r.State); data = r.Data; }).Build().Send();
            WaitFor(() => task.Finished);
            Assert.Equal(TaskEnumeratorState.Active, states.First());
            Assert.Equal(TaskEnumeratorState.Success, states.Last());
            Assert.True((bool)JsonNode.Parse(data)["enforcement"]);

            long code = 0;
            // Without an authorizer the backend answers 401, and that code reaches the handler.
            task = APIRequest.Builder().SetHost(Backend.Url).SetPath("init").SetMethod(APIMethod.GET).SetTimeout(5)
                .SetStateChangeHandler(r => code = r.Code).Build().Send();
            WaitFor(() => task.Finished);
            Assert.Equal(401, code);

            // Signed without a header of its own, with a value that must be escaped, and sent twice.
            var codes = new List<long>();
            // Both sends must pass the server's signature check, so a built request stays valid
            // when it is sent again.
            APIRequest request = APIRequest.Builder().SetHost(Backend.Url).SetPath("init").SetMethod(APIMethod.GET).SetTimeout(5)
                .SetParameters(new Dictionary<string, string> { { "note", "a b&c=d#e" } }).SetAuthorizer(new MD5Authorizer())
                .SetStateChangeHandler(r => { if (r.IsDone) codes.Add(r.Code); }).Build();
            foreach (int send in new[] { 1, 2 })
            {
                task = request.Send();
                WaitFor(() => task.Finished);
            }
            Assert.Equal(new long[] { 200, 200 }, codes);

            // Build checks the required fields and names the missing one in the ArgumentException
            // message.
            Assert.Contains("Host", Assert.Throws<ArgumentException>(() => APIRequest.Builder().SetMethod(APIMethod.GET).SetTimeout(5).Build()).Message);
            Assert.Contains("Method", Assert.Throws<ArgumentException>(() => APIRequest.Builder().SetHost(Backend.Url).SetTimeout(5).Build()).Message);
            Assert.Contains("Timeout", Assert.Throws<ArgumentException>(() => APIRequest.Builder().SetHost(Backend.Url).SetMethod(APIMethod.GET).Build()).Message);
        }
    }
}
