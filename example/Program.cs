// Example: this program does the host's part that the engine does for a game, and no more.
// Usage: dotnet run --project example -- [server URL]   (default http://127.0.0.1:5080)
using System;
using System.Collections.Generic;
using System.IO;
using DRAVETIA;
using UnityEngine;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
// One folder per server: at start the SDK restores its saved settings, server URLs included,
// over the ones set below.
Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "dravetia-example", new Uri(url).Port.ToString());

CytaTo sdk = CytaTo.Instance;
sdk.SetLogHandler(Debug.unityLogger);
sdk.SetLogLevel(DRAVETIA.Logger.Level.INFO);
sdk.Settings.APIServerURL = url;
sdk.Settings.SettingsServerURL = url;

bool sessionStarted = false;
SDKEvents.OnSessionStart += sessionId => { sessionStarted = true; Console.WriteLine("OnSessionStart: " + sessionId); };
SDKEvents.OnInit += init => Console.WriteLine("OnInit: lastUpdate " + init.LastUpdate.ToUniversalTime().ToString("u") + ", updatedTerms " + init.UpdatedTerms.ToUniversalTime().ToString("u") + ", enforcement " + init.Enforcement);
SDKEvents.OnSettingsLoad += () => Console.WriteLine("OnSettingsLoad: SessionBeaconSendSeconds " + sdk.Settings.SessionBeaconSendSeconds + ", Game " + (sdk.Settings.Game == null ? "none" : DRAVETIA.MiniJSON.Json.Serialize(sdk.Settings.Game)));

sdk.StartSDK("example-game", DRAVETIA.Environment.SANDBOX, url);
Host.RunUntil(() => sessionStarted, 10);

sdk.RecordEvent("level_completed", new Dictionary<string, object> { { "level", 1 }, { "stars", 3 } });
Console.WriteLine("User id: " + sdk.GetCytaToUserId());
Console.WriteLine("Device: " + sdk.GetDeviceInformation());

Host.RunFor(3);
Application.Quit();
