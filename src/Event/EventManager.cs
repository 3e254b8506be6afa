using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using DRAVETIA.Event.Internal;
using DRAVETIA.Helper;
using DRAVETIA.MiniJSON;
using UnityEngine;

namespace DRAVETIA.Event
{
    /// <summary>
    /// Buffers one JSON record per event and uploads them in batches to the collector. A batch
    /// whose upload fails is kept and sent again before any other.
    /// </summary>
    internal class EventManager : IDisposable
    {
        /// <summary>
        /// Static like EventBuffer's read position: a new EventManager in the same process sends it
        /// first, while a new process reads it again from the buffer's recovery offset.
        /// </summary>
        private static List<string> pendingBatch;
        /// <summary>
        /// Static for the same reason: a stopped EventManager's upload still in flight ends before
        /// a new one starts.
        /// </summary>
        private static bool uploading = false;

        private readonly EventBuffer buffer;
        private readonly List<ScheduleMethod> schedules = new List<ScheduleMethod>();
        private bool disposed = false;

        internal EventManager()
        {
            string dir = null;
            if (CytaTo.Instance.Settings.EventBufferEnabled)
            {
                dir = Settings.EVENT_BUFFER_PATH.Replace("{persistent_path}", Application.persistentDataPath);
            }
            buffer = new EventBuffer(dir);
        }

        internal string CollectorURL { get; set; }

        /// <summary>
        /// Starts the background uploads after their start delay, and the session beacon.
        /// </summary>
        internal void Init()
        {
            if (CytaTo.Instance.Settings.BackgroundEventUpload)
            {
                CytaTo.Instance.StartCoroutine(StartUploads());
            }
            Subscribe(() => CytaTo.Instance.RecordEvent(new EventBeacon()), () => CytaTo.Instance.Settings.SessionBeaconSendSeconds);
        }

        internal void RecordEvent<T>(T eventEntity) where T : EventEntity<T>
        {
            CytaTo sdk = CytaTo.Instance;
            Dictionary<string, object> record = new Dictionary<string, object>()
            {
                {"event_name", eventEntity.Name},
                {"event_version", eventEntity.GetVersion()},
                {"event_ts", Utils.Now().ToString(Settings.TIMESTAMP_FORMAT, CultureInfo.InvariantCulture)},
                {"session_id", sdk.SessionManager.SessionID},
                {"fr_user_id", sdk.UserManager.UserEntity.UserId},
                {"game_key", sdk.GameKey},
                {"platform", sdk.Platform.ToLowercase()},
                {"environment", sdk.Environment.ToLowercase()},
                {"sdk_version", Settings.SDK_VERSION},
                {"parameters", eventEntity.AsDictionary()}
            };
            if (!buffer.Push(Json.Serialize(record)))
            {
                Logger.LogError("EventManager: the event " + eventEntity.Name + " could not be buffered");
            }
        }

        private IEnumerator StartUploads()
        {
            for (float waited = 0f; waited < CytaTo.Instance.Settings.BackgroundEventUploadStartDelaySeconds; waited += Time.deltaTime)
            {
                yield return null;
            }
            if (!disposed)
            {
                Subscribe(Upload, () => CytaTo.Instance.Settings.BackgroundEventUploadRepeatRateSeconds);
            }
        }

        private void Subscribe(Action method, Func<int> seconds)
        {
            ScheduleMethod schedule = new ScheduleMethod();
            schedule.method = method;
            schedule.refToSchedulesSeconds = new Ref<int>(seconds, null);
            schedules.Add(schedule);
            CytaTo.Instance.Scheduler.SubscribeMethodToScheduler(schedule);
        }

        private void Upload()
        {
            if (!uploading)
            {
                CytaTo.Instance.StartCoroutine(UploadBatch());
            }
        }

        /// <summary>
        /// Sends the kept batch, then the buffer's batches one by one until it is drained or an
        /// upload fails. Reading on after a success is what acknowledges the sent batch in the
        /// buffer, so it is not read again after a restart.
        /// </summary>
        private IEnumerator UploadBatch()
        {
            uploading = true;
            bool sent = true;
            try
            {
                while (sent && !disposed)
                {
                    List<string> batch = pendingBatch ?? NextBatch();
                    if (batch == null || batch.Count == 0)
                    {
                        break;
                    }
                    pendingBatch = batch;
                    sent = false;
                    HttpRequest request = new HttpRequest(Utils.FormatURI(Settings.COLLECTOR_URI_PATTERN, CollectorURL));
                    request.HTTPMethod = HttpRequest.HTTPMethodType.POST;
                    request.Body = "[" + string.Join(",", batch) + "]";
                    request.Timeout = CytaTo.Instance.Settings.HttpRequestCollectTimeoutSeconds;
                    yield return CytaTo.Instance.StartCoroutine(Network.SendRequest(request, (int statusCode, string data, string error) =>
                    {
                        sent = statusCode >= 200 && statusCode < 300;
                        if (sent)
                        {
                            pendingBatch = null;
                        }
                        else
                        {
                            Logger.LogError("EventManager: upload of " + batch.Count + " events failed with " + statusCode + ": " + error + ". They are sent again at the next upload");
                        }
                    }));
                }
            }
            finally
            {
                uploading = false;
            }
        }

        /// <summary>
        /// The out file's next batch; once it is drained, the out file is cleared so that the
        /// buffer swaps in the new events.
        /// </summary>
        private List<string> NextBatch()
        {
            List<string> batch = buffer.ReadBatch();
            if (batch != null && batch.Count == 0)
            {
                buffer.ClearOut();
                buffer.Swap();
                batch = buffer.ReadBatch();
            }
            return batch;
        }

        public void Dispose()
        {
            disposed = true;
            foreach (ScheduleMethod schedule in schedules)
            {
                schedule.Dispose();
            }
            buffer.Dispose();
        }
    }
}
