// Stands in for the game's backend server, which can't be had here: it serves the SDK's routes on
// loopback from data.json (what an operator would configure) and keeps all else it learns in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Server
{
    public sealed class BackendServer : IDisposable
    {
        private static readonly byte[] PlaceholderPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAADklEQVR4nGP4jwYY0AUAHiAf4RadhQcAAAAASUVORK5CYII=");

        private sealed class Score
        {
            public string UserId;
            public long Total;
            public JsonNode User;
        }

        private sealed class Player
        {
            public JsonObject Credentials = new JsonObject();
            public JsonObject Wallet = new JsonObject();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<long, List<Score>> scores = new Dictionary<long, List<Score>>();
        private readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        private readonly List<JsonObject> events = new List<JsonObject>();

        /// <summary>Starts serving on 127.0.0.1 at the port, or at a free one when it is 0.</summary>
        public BackendServer(int port = 0, string dataFile = null)
        {
            Data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"))).AsObject();
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>The operator's data; a test may change it.</summary>
        public JsonObject Data { get; }

        /// <summary>A copy of every event record received, in order.</summary>
        public List<JsonObject> Events
        {
            get
            {
                lock (listener)
                    return new List<JsonObject>(events);
            }
        }

        /// <summary>How many requests were answered.</summary>
        public int Requests { get; private set; }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (listener)
                {
                    Handle(context);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status;
            byte[] answer;
            try
            {
                JsonNode json = Route(request, path, body, out status, out answer);
                answer ??= Encoding.UTF8.GetBytes(json?.ToJsonString() ?? "");
            }
            catch (Exception e)
            {
                status = 400;
                answer = Encoding.UTF8.GetBytes(new JsonObject { ["error"] = e.Message }.ToJsonString());
            }
            Requests++;
            Console.WriteLine(request.HttpMethod + " " + path + " " + status);
            context.Response.StatusCode = status;
            context.Response.ContentType = path.EndsWith(".png") ? "image/png" : "application/json";
            context.Response.OutputStream.Write(answer);
            context.Response.Close();
        }

        private JsonNode Route(HttpListenerRequest request, string path, string body, out int status, out byte[] bytes)
        {
            status = 200;
            bytes = null;
            string method = request.HttpMethod;
            NameValueCollection query = request.QueryString;
            bool signed = path == "/init" || path == "/promos" || path.StartsWith("/leaderboard") || path == "/wallet/sync";
            string token = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("http://" + request.UserHostName + request.RawUrl + body)));
            if (signed && request.Headers["x-fr-authorizer"] != token)
            {
                status = 401;
                return new JsonObject { ["error"] = "Invalid signature" };
            }

            if (method == "GET" && path == "/init")
                return Data["init"].DeepClone();
            if (method == "GET" && path.StartsWith("/config/"))
            {
                if (path == "/config/")
                    status = 404;
                return status == 404 ? null : Data["settings"].DeepClone();
            }
            if (method == "POST" && path == "/events")
                return ReceiveEvents(body, ref status);
            if (method == "GET" && path == "/promos")
            {
                var promos = new JsonArray();
                foreach (JsonNode promo in Data["promos"].AsArray())
                {
                    // A promo may name its image's URL; else the image is served here.
                    JsonObject copy = promo.DeepClone().AsObject();
                    copy["assetUrl"] ??= Url + "/assets/" + promo["promoId"] + ".png";
                    promos.Add(copy);
                }
                return new JsonObject { ["promos"] = promos };
            }
            if (method == "GET" && path.StartsWith("/assets/") && path.EndsWith(".png"))
            {
                bytes = PlaceholderPng;
                return null;
            }
            if (method == "GET" && (path == "/leaderboard/" || path == "/leaderboard"))
                return Data["leaderboards"].DeepClone();
            if (path.StartsWith("/leaderboard/score/"))
            {
                long id = long.Parse(path.Substring("/leaderboard/score/".Length));
                JsonObject config = Data["leaderboards"].AsArray().FirstOrDefault(l => (long)l["id"] == id)?.AsObject();
                if (config == null)
                {
                    status = 404;
                    return new JsonObject { ["error"] = "Unknown leaderboard " + id };
                }
                if (method == "PUT")
                    return SaveScore(config, id, query["fr_user_id"], JsonNode.Parse(body));
                if (method == "GET")
                    return Ranking(config, id, query["fr_user_id"]);
            }
            if (method == "POST" && path == "/wallet/sync")
                return Sync(JsonNode.Parse(body).AsObject(), ref status);
            status = 404;
            return new JsonObject { ["error"] = "Not found" };
        }

        private JsonNode ReceiveEvents(string body, ref int status)
        {
            if (!(JsonNode.Parse(body) is JsonArray records))
            {
                status = 400;
                return new JsonObject { ["error"] = "Expected a JSON array of events" };
            }
            foreach (JsonNode record in records)
            {
                events.Add(record.AsObject());
                Console.WriteLine("  event " + record["event_name"] + " session " + record["session_id"]);
            }
            return new JsonObject { ["received"] = records.Count };
        }

        private List<Score> Ranked(JsonObject config, long id)
        {
            if (!scores.ContainsKey(id))
                scores[id] = new List<Score>();
            bool lowestIsBetter = (string)config["properties"]["type"] == "lowest_is_better";
            return lowestIsBetter ? scores[id].OrderBy(s => s.Total).ToList() : scores[id].OrderByDescending(s => s.Total).ToList();
        }

        private JsonNode SaveScore(JsonObject config, long id, string userId, JsonNode update)
        {
            long score = (long)update["score"];
            List<Score> before = Ranked(config, id);
            Score entry = before.Find(s => s.UserId == userId);
            long previousPosition = before.IndexOf(entry) + 1;
            long previousScore = entry?.Total ?? 0;
            if (entry == null)
            {
                entry = new Score { UserId = userId, Total = score };
                scores[id].Add(entry);
            }
            else
            {
                switch ((string)config["properties"]["mechanism"])
                {
                    case "incremental":
                        entry.Total += score;
                        break;
                    case "high_score":
                        bool lowestIsBetter = (string)config["properties"]["type"] == "lowest_is_better";
                        entry.Total = lowestIsBetter ? Math.Min(entry.Total, score) : Math.Max(entry.Total, score);
                        break;
                    default:
                        entry.Total = score;
                        break;
                }
            }
            entry.User = update["user"]?.DeepClone();
            return new JsonObject
            {
                ["leaderboard_id"] = id,
                ["previous_position"] = previousPosition,
                ["new_position"] = Ranked(config, id).IndexOf(entry) + 1,
                ["previous_score"] = previousScore,
                ["new_score"] = entry.Total,
                ["user"] = entry.User?.DeepClone()
            };
        }

        private JsonNode Ranking(JsonObject config, long id, string userId)
        {
            List<Score> ranking = Ranked(config, id);
            JsonObject properties = config["properties"].AsObject();
            DateTime close = DateTime.ParseExact((string)config["close_date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            DateTime finish = close + Duration((string)properties["keep_closed_during"]);
            JsonObject leaderboard = config.DeepClone().AsObject();
            leaderboard["time_left_to_close"] = (long)Math.Max(0, (close - DateTime.UtcNow).TotalMilliseconds);
            leaderboard["time_left_to_finish"] = (long)Math.Max(0, (finish - DateTime.UtcNow).TotalMilliseconds);

            Func<int, JsonNode> entry = i => new JsonObject
            {
                ["total_score"] = ranking[i].Total,
                ["position"] = i + 1,
                ["user"] = ranking[i].User?.DeepClone(),
                ["leaderboard_id"] = id
            };
            int index = ranking.FindIndex(s => s.UserId == userId);
            var userList = new JsonArray();
            if (index >= 0)
            {
                int first = Math.Max(0, index - (int)properties["user_ranking_previous_count"]);
                int last = Math.Min(ranking.Count - 1, index + (int)properties["user_ranking_next_count"]);
                for (int i = first; i <= last; i++)
                    userList.Add(entry(i));
            }
            var top = new JsonArray();
            for (int i = 0; i < Math.Min(ranking.Count, (int)properties["top_ranking_count"]); i++)
                top.Add(entry(i));
            return new JsonObject
            {
                ["leaderboard"] = leaderboard,
                ["user"] = index >= 0 ? entry(index) : null,
                ["user_list"] = userList,
                ["top"] = top
            };
        }

        /// <summary>Days or weeks, such as "1d" or "2w"; empty is no time.</summary>
        private static TimeSpan Duration(string text)
        {
            if (string.IsNullOrEmpty(text))
                return TimeSpan.Zero;
            int count = int.Parse(text.Substring(0, text.Length - 1));
            return TimeSpan.FromDays(text.EndsWith("w") ? 7 * count : count);
        }

        /// <summary>
        /// A credential that a known player already has restores that player; otherwise the sent
        /// fr_user_id is registered with its credentials. The client's wallet values replace the
        /// stored ones.
        /// </summary>
        private JsonNode Sync(JsonObject sync, ref int status)
        {
            string gameKey = (string)sync["game_key"];
            string userId = (string)sync["fr_user_id"];
            if (string.IsNullOrEmpty(gameKey) || string.IsNullOrEmpty(userId))
            {
                status = 400;
                return new JsonObject { ["error"] = "game_key and fr_user_id are required" };
            }
            var credentials = sync["user_credentials"] as JsonObject ?? new JsonObject();
            var sent = credentials.Select(c => (string)c.Value).ToList();
            string known = players.FirstOrDefault(p => p.Value.Credentials.Any(c => sent.Contains((string)c.Value))).Key ?? userId;
            if (!players.ContainsKey(known))
                players[known] = new Player();
            Player player = players[known];
            foreach (var credential in credentials)
                player.Credentials[credential.Key] = credential.Value?.DeepClone();
            foreach (var value in sync["client_wallet"] as JsonObject ?? new JsonObject())
                player.Wallet[value.Key] = value.Value?.DeepClone();
            return new JsonObject { ["fr_user_id"] = known, ["wallet"] = player.Wallet.DeepClone() };
        }
    }
}
