/*
 * Tests the pieces the SDK features rest on: the two-file event buffer, the persisted file queue,
 * settings loading, the JSON and conversion helpers, the Leaderboard model parsers, and the
 * failure paths of sync, promos and networking. Some tests set or read private fields by
 * reflection to simulate a new process or to find a file on disk, so renaming those fields breaks
 * them. Tests that touch disk start from NewInstall, so no earlier test's files are read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using DRAVETIA;
using DRAVETIA.API.Authorizer;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using DRAVETIA.Event;
using DRAVETIA.Leaderboard;
using DRAVETIA.MiniJSON;
using DRAVETIA.Promo;
using Server;
using UnityEngine;
using Xunit;
using static Dravetia.Tests.TestSdk;

namespace Dravetia.Tests
{
    /// <summary>The rules, branches and error paths that the features rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Resets the install and returns the directory where EventBuffer keeps its files.
        /// </summary>
        private static string EventsDir()
        {
            NewInstall();
            return Path.Combine(Application.persistentDataPath, "events");
        }

        [Fact]
        public void EventBufferSwapsOnlyWhenDrainedAndKeepsBatchesWithinTheSizeLimit()
        {
            string dir = EventsDir();
            CytaTo.Instance.Settings.EventBufferMaxBatchSizeBytes = 28; // two 10-byte events with their 4-byte lengths
            // Push appends to the write side, Swap exchanges sides only when the read side is
            // drained, ReadBatch returns length-prefixed records up to the size limit, and
            // ClearOut acknowledges what was read.
            using (var buffer = new EventBuffer(dir))
            {
                buffer.Push("0123456789");
                // Longer than a stored event may be read back: refused, so it cannot clear the others.
                Assert.False(buffer.Push(new string('x', 9996)));
                // Swap succeeds because the read side is empty, which moves the first event over
                // to be read.
                Assert.True(buffer.Swap());
                buffer.Push("abcdefghij");
                buffer.Push("ABCDEFGHIJ");
                buffer.Push("klmnopqrst");
                // Refused: the read side still holds an unacknowledged event.
                Assert.False(buffer.Swap());
                Assert.Equal(new[] { "0123456789" }, buffer.ReadBatch());
                // The batch has been read but not acknowledged, so a second read gives nothing and
                // Swap keeps refusing until ClearOut.
                Assert.Empty(buffer.ReadBatch());
                Assert.False(buffer.Swap());
                buffer.ClearOut();
                Assert.True(buffer.Swap());
                // At 28 bytes, two 14-byte records of 10 characters plus a 4-byte length fill a
                // batch, so the third goes into the next one.
                Assert.Equal(new[] { "abcdefghij", "ABCDEFGHIJ" }, buffer.ReadBatch());
                Assert.Equal(new[] { "klmnopqrst" }, buffer.ReadBatch());
            }
        }

        [Fact]
        public void EventBufferReadsTheUnacknowledgedBatchAgainAfterARestart()
        {
            string dir = EventsDir();
            CytaTo.Instance.Settings.EventBufferMaxBatchSizeBytes = 18; // one 10-byte event a batch
            using (var buffer = new EventBuffer(dir))
            {
                foreach (string record in new[] { "aaaaaaaaaa", "bbbbbbbbbb", "cccccccccc" })
                    buffer.Push(record);
                buffer.Swap();
                // After two reads the recovery offset points at the start of the second batch, so
                // the first counts as delivered.
                Assert.Equal(new[] { "aaaaaaaaaa" }, buffer.ReadBatch());
                Assert.Equal(new[] { "bbbbbbbbbb" }, buffer.ReadBatch());
            }
            // A new process has no read position in memory: it starts from the recovery offset.
            typeof(EventBuffer).GetField("readOffset", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            // Reopened on the same directory, reading resumes at the last unacknowledged batch,
            // neither at the start nor past it.
            using (var buffer = new EventBuffer(dir))
            {
                Assert.Equal(new[] { "bbbbbbbbbb" }, buffer.ReadBatch());
                Assert.Equal(new[] { "cccccccccc" }, buffer.ReadBatch());
            }
        }

        [Fact]
        public void EventBufferClearsAnOutFileWithACorruptLength()
        {
            string dir = EventsDir();
            using (var buffer = new EventBuffer(dir))
            {
                buffer.Push("first");
                buffer.Swap();
            }
            // After the swap the pushed record sits in EventsA, and its first four bytes hold the
            // record length.
            string outFile = Path.Combine(dir, "EventsA");
            byte[] bytes = File.ReadAllBytes(outFile);
            // A length of -1 makes the record unreadable; the buffer must clear the whole file
            // instead of looping or throwing.
            BitConverter.GetBytes(-1).CopyTo(bytes, 0);
            File.WriteAllBytes(outFile, bytes);
            using (var buffer = new EventBuffer(dir))
            {
                Assert.Empty(buffer.ReadBatch());
                Assert.Empty(buffer.ReadBatch());
            }
            // The corrupt out file is truncated to zero bytes.
            Assert.Equal(0, new FileInfo(outFile).Length);
        }

        [Fact]
        public void FileQueueKeepsItsOrderAcrossARestart()
        {
            NewInstall();
            // A new queue created with the same name loads what was saved under it.
            var queue = new FileQueue<LeaderboardScoreUpdate>("scores");
            foreach (long id in new long[] { 3, 1, 2 })
                queue.Enqueue(new LeaderboardScoreUpdate { LeaderboardId = id, Score = id * 10, CurrentUser = new LeaderboardUser { CytaToUserId = "user" + id } });
            queue.Save();

            var restarted = new FileQueue<LeaderboardScoreUpdate>("scores");
            Assert.Equal(3, restarted.Count);
            LeaderboardScoreUpdate first = restarted.Dequeue();
            // Order is first in, first out (3, then 1, then 2), and every field survives the round
            // trip.
            Assert.Equal(new object[] { 3L, 30L, "user3" }, new object[] { first.LeaderboardId, first.Score, first.CurrentUser.CytaToUserId });
            Assert.Equal(new long[] { 1, 2 }, new[] { restarted.Dequeue().LeaderboardId, restarted.Dequeue().LeaderboardId });

            // Saved while another thread changes it: Save must not read the queue mid-change.
            for (int i = 0; i < 50; i++)
                queue.Enqueue(new LeaderboardScoreUpdate { CurrentUser = new LeaderboardUser() });
            // The writer keeps the queue's size steady while changing it 200000 times, and the
            // main thread saves the whole time; no assertion follows, so the test passes if no
            // Save throws.
            var writer = new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 200000; i++)
                {
                    queue.Enqueue(new LeaderboardScoreUpdate { CurrentUser = new LeaderboardUser() });
                    queue.Dequeue();
                }
            });
            writer.Start();
            while (writer.IsAlive)
                queue.Save();
        }

        [Fact]
        public void LoadSettingsTakesKnownKeysConvertsServerValuesAndKeepsNullOnes()
        {
            var settings = new Settings();
            string apiServer = settings.APIServerURL;
            // Values are converted to each property's type: 42L to int, the double 0.25 to float,
            // the text false to bool; text that can't convert gives 0, a null leaves the setting
            // unchanged, and unknown keys are dropped.
            settings.LoadSettings(new Dictionary<string, object>
            {
                { "SessionBeaconSendSeconds", 42L },
                { "HttpRequestRetryDelaySeconds", 0.25 },
                { "BackgroundEventUpload", "false" },
                { "SessionTimeoutSeconds", "soon" },
                { "APIServerURL", null },
                { "NoSuchSetting", 1L }
            });
            Assert.Equal(42, settings.SessionBeaconSendSeconds);
            Assert.Equal(0.25f, settings.HttpRequestRetryDelaySeconds);
            Assert.False(settings.BackgroundEventUpload);
            Assert.Equal(0, settings.SessionTimeoutSeconds);
            Assert.Equal(apiServer, settings.APIServerURL);
            Assert.False(settings.AsDictionary().ContainsKey("NoSuchSetting"));
        }

        [Fact]
        public void JsonRoundTripsPlainValuesAndGivesNullForInvalidText()
        {
            var value = new Dictionary<string, object>
            {
                { "text", "a \"quoted\" é ✓\n" },
                { "count", 3L },
                { "ratio", 0.5 },
                { "on", true },
                { "none", null },
                { "list", new List<object> { 1L, "two", new Dictionary<string, object> { { "x", false } } } }
            };
            // Both compact and pretty output read back to an equal dictionary, with whole numbers
            // as long and decimals as double.
            Assert.Equal(value, Json.Deserialize(Json.Serialize(value)));
            Assert.Equal(value, Json.Deserialize(Json.Serialize(value, true)));
            // A float is written in its short form, 0.1 rather than its widened double digits, and
            // an enum as its name.
            Assert.Equal("[0.1,\"PUT\"]", Json.Serialize(new object[] { 0.1f, DRAVETIA.API.APIMethod.PUT }));
            // Truncated text and null both give null instead of throwing.
            Assert.Null(Json.Deserialize("{\"open\": "));
            Assert.Null(Json.Deserialize(null));
        }

        [Fact]
        public void GetEnumFromStringAndGetValueOrDefaultConvertOrFallBack()
        {
            Assert.Equal(LeaderboardStatus.OPENED, "OPENED".GetEnumFromString<LeaderboardStatus>());
            // Names must match exactly: lowercase text, numeric text and null all fall back to
            // UNKNOWN.
            foreach (string text in new[] { "opened", "2", null })
                Assert.Equal(LeaderboardStatus.UNKNOWN, text.GetEnumFromString<LeaderboardStatus>());

            IDictionary<string, object> values = new Dictionary<string, object> { { "long", 300L }, { "text", "1000" }, { "word", "many" }, { "big", long.MaxValue }, { "none", null } };
            // A long converts to int and numeric text to long; unconvertible text, a long too
            // large for int, a null value, a missing key and a null dictionary all give the
            // fallback.
            Assert.Equal(300, values.GetValueOrDefault<int>("long"));
            Assert.Equal(1000L, values.GetValueOrDefault<long>("text"));
            Assert.Equal(7L, values.GetValueOrDefault("word", 7L));
            Assert.Equal(-1, values.GetValueOrDefault("big", -1));
            Assert.Equal("x", values.GetValueOrDefault("none", "x"));
            Assert.Equal("y", values.GetValueOrDefault("missing", "y"));
            Assert.Equal(5, ((IDictionary<string, object>)null).GetValueOrDefault("long", 5));
        }

        /// <summary>The JSON example in a Leaderboard type's documentation.</summary>
        private static string Documented(string file, [CallerFilePath] string here = "")
        {
            // CallerFilePath gives this test file's path, from which the matching source under
            // src/Leaderboard is found; its triple-slash lines are stripped of the slashes and
            // kept from the first brace up to the closing summary tag.
            IEnumerable<string> lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(here), "..", "src", "Leaderboard", file))
                .Select(l => l.Trim()).Where(l => l.StartsWith("///")).Select(l => l.Substring(3))
                .SkipWhile(l => !l.Trim().StartsWith("{")).TakeWhile(l => !l.Contains("</summary>"));
            return string.Join("\n", lines);
        }

        [Fact]
        public void LeaderboardTypesReadTheDocumentedExamples()
        {
            // The documented examples are parsed as real payloads, so editing an example or
            // changing a parser breaks this test.
            Leaderboard leaderboard = new Leaderboard().FromDictionary(Documented("Leaderboard.cs").JsonDeserialize<IDictionary<string, object>>());
            Assert.Equal(new long[] { 1000, 1000, 86441912, 12536114 }, new[] { leaderboard.Id, leaderboard.ConfigId, leaderboard.TimeLeftClose, leaderboard.TimeLeftFinish });
            Assert.Equal(LeaderboardStatus.CLOSED, leaderboard.Status);
            Assert.Equal(new DateTime(2020, 9, 28), leaderboard.ClosingDate);
            Assert.Equal(LeaderboardTimePartition.DAILY, leaderboard.Properties.TimerPartition);
            Assert.Equal(LeaderboardCalculationType.UNKNOWN, leaderboard.Properties.CalculationType);
            Assert.Equal("2w", leaderboard.Properties.ClosedDuring);
            // Extra data is kept as parsed JSON values, a double here.
            Assert.Equal(0.5, leaderboard.Data["rewardsShare"]);

            LeaderboardScoreResult result = new LeaderboardScoreResult().FromJson(Documented("LeaderboardScoreResult.cs"));
            Assert.Equal(new long[] { 3, 180, 6 }, new[] { result.CurrentUser.Position, result.CurrentUser.TotalScore, result.CurrentUser.CurrentUser.Level });
            Assert.Equal(new long[] { 100, 148, 180 }, result.UserList.Select(s => s.TotalScore));
            Assert.Equal(new long[] { 1, 2, 4 }, result.UserTop.Select(s => s.Position));
            Assert.Equal(11974177, result.CurrentLeaderboard.TimeLeftClose);
            Assert.Equal(6, result.CurrentLeaderboard.Properties.UserRankingNextCount);

            LeaderboardUser user = new LeaderboardUser().FromJson(Documented("LeaderboardUser.cs"));
            Assert.Equal(5, user.Level);
            Assert.Equal("NL", user.Data["country"]);
            LeaderboardScore score = new LeaderboardScore().FromJson(Documented("LeaderboardScore.cs"));
            Assert.Equal(new long[] { 250, 1, 1 }, new[] { score.TotalScore, score.Position, score.LeaderboardId });
            Assert.Equal(121L, score.CurrentUser.Data["speed"]);

            // The documented config has no sort type or time partition.
            LeaderboardConfig config = new LeaderboardConfig().FromJson(Documented("LeaderboardConfig.cs"));
            Assert.Equal(new object[] { LeaderboardSortType.UNKNOWN, LeaderboardTimePartition.UNKNOWN, 100L }, new object[] { config.Properties.SortType, config.Properties.TimerPartition, config.Properties.TopRankingCount });
            // An empty object still yields an empty user list, which serializes as an empty array
            // rather than null.
            Assert.Contains("\"user_list\":[]", new LeaderboardScoreResult().FromJson("{}").ToJson());
        }

        [Fact]
        public void SyncRefusesAServerUserIdThatIsNotAGuid()
        {
            CytaTo sdk = Start();
            string user = sdk.GetCytaToUserId();
            // fr_guid is this device's credential; the request below ties it on the server to an
            // id that is not a GUID.
            string frGuid = (string)JsonNode.Parse(sdk.GetDeviceInformation())["device_identifiers"]["fr_guid"];
            // The server knows this device's credential under an id that is not a GUID.
            string url = Backend.Url + "/wallet/sync";
            string body = new JsonObject { ["game_key"] = GameKey, ["fr_user_id"] = "not-a-guid", ["user_credentials"] = new JsonObject { ["fr_guid"] = frGuid } }.ToJsonString();
            using (var http = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body) })
            {
                // The token is built by the SDK's own authorizer over the URL and the body, so the
                // backend accepts the request.
                request.Headers.Add("x-fr-authorizer", new MD5Authorizer().BuildToken(url, body));
                Assert.True(http.Send(request).IsSuccessStatusCode);
            }

            string error = null;
            sdk.Sync(new Dictionary<string, object>(), answer => { }, e => error = e);
            WaitFor(() => error != null);
            // Sync reports Invalid userId and keeps the current id.
            Assert.Contains("Invalid userId", error);
            Assert.Equal(user, sdk.GetCytaToUserId());
        }

        [Fact]
        public void PromoManagerKeepsNoFailedImageAndRefusesAPromoIdThatLeavesThePromosFolder()
        {
            CytaTo sdk = Start();
            using (var server = new BackendServer())
            {
                JsonArray promos = server.Data["promos"].AsArray();
                // Two bad promos are added: one whose image URL the server doesn't serve, and one
                // whose id climbs out of the promos folder through ../ segments.
                promos.Add(new JsonObject { ["promoId"] = "broken", ["link"] = "https://store.example", ["trigger"] = "broken", ["assetUrl"] = server.Url + "/assets/missing" });
                promos.Add(new JsonObject { ["promoId"] = "x/../../escape", ["link"] = "https://store.example", ["trigger"] = "escape" });
                sdk.Settings.APIServerURL = server.Url;
                PromoManager.Instance.Init();
                WaitFor(() => PromoManager.Instance.GetPromoById("double-coins") != null);
                // The extra half second lets the bad promos finish failing before the checks run.
                Host.RunFor(0.5);
                Assert.Null(PromoManager.Instance.GetPromoById("x/../../escape"));
                // Nothing may be written outside the promos folder under the escaping name.
                Assert.Empty(Directory.GetFiles(Application.persistentDataPath, "escape*"));
                // A promo whose image failed to download is not kept at all.
                Assert.Null(PromoManager.Instance.GetPromoById("broken"));

                // Once the server has the image, the next load downloads it.
                promos[2].AsObject().Remove("assetUrl");
                // LoadPromos reloads without another Init and tries again the promos that failed
                // before.
                PromoManager.Instance.LoadPromos();
                WaitFor(() => PromoManager.Instance.GetPromoById("broken") != null);
            }
        }

        [Fact]
        public void NetworkRetriesAsTheSettingsSayAndRefusesAnUnusableUrl()
        {
            // A disposed server's URL refuses connections, so every settings request fails.
            var away = new BackendServer();
            away.Dispose();
            Start(s => { s.SettingsServerURL = away.Url; s.HttpRequestMaxRetries = 2; });
            WaitFor(() => Log.Has("Server Error Code 0"));
            // The config URL shows up in exactly two log lines when HttpRequestMaxRetries is 2,
            // and a failure with no HTTP response is logged as code 0.
            Assert.Equal(2, Log.Count("/config/" + GameKey));

            Start(s => s.SettingsServerURL = "not a url");
            // Text that is not a URL fails with its own logged code instead of a connection error.
            WaitFor(() => Log.Has("Server Error Code: 1001"));
        }
    }
}
