using System;
using System.Collections;
using DRAVETIA.Core;
using DictionaryExtensions = DRAVETIA.Core.Extensions.DictionaryExtensions;

namespace DRAVETIA.Init
{
    /// <summary>
    /// Manage the init of the CytaTo SDK
    /// </summary>
    internal class InitManager
    {
        public InitManager() {}

        internal void Init()
        {
            // Requires the CytaTo singleton to exist, because it runs the coroutine.
            CytaTo.Instance.StartCoroutine(InitRoutine());
        }

        /// <summary>
        /// Flow of events for the SDK start
        /// </summary>
        private IEnumerator InitRoutine()
        {
            yield return InitAPI.InitService((apiResponse) =>
            {
                if (apiResponse.IsSuccess)
                {
                    try
                    {
                        // Parsed once to check that the body is an object. FromJson then parses
                        // the same text again.
                        var data = MiniJSON.Json.Deserialize(apiResponse.Data) as System.Collections.Generic.Dictionary<string, object>;
                        if (data != null)
                        {
                            SDKEvents.TriggerOnInit(new InitEntity().FromJson(apiResponse.Data));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e.Message);
                    }
                }
                else
                {
                    Logger.LogError(String.Format("Server return an error code: {0} - {1}", apiResponse.Code, apiResponse.Error));
                }
            });
        }
    }
}
