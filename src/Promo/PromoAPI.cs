/*
 * Fetches remote promotions as a Unity coroutine. It sends a GET to "promos" with a game_key
 * parameter, waits until the request task reports Finished, and calls the callback once with a new
 * success or error response. Only code 200 gives success. A result that was never filled in ends
 * as the code 0 "Unknown error" response.
 */
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.API;
using DRAVETIA.API.Authorizer;
using UnityEngine;

namespace DRAVETIA.Promo
{
    internal static class PromoAPI
    {
        public delegate void APIResponseCallback<T>(APIResponse<T, string> response = null);
        private static readonly IAuthorizer authorizer = new MD5Authorizer();
        private static readonly APIResponse<string, string> defaultErrorResponse = APIResponse<string, string>.CreateError(0, "Unknown error");

        public static IEnumerator GetRemotePromotions(APIResponseCallback<string> callback)
        {
            var apiResponse = defaultErrorResponse;
            var task = APIManager.Get(
                "promos",
                new Dictionary<string, string>(){{"game_key", CytaTo.Instance.GameKey}},
                (APIResponse<string, string> response) =>
                {
                    if (response.IsDone)
                    {
                        apiResponse = response;
                    }
                },
                authorizer
            );

            yield return new WaitUntil(() => { return task.Finished; });

            // This path calls back at once, while the two branches below first wait one frame with
            // yield return null.
            if (apiResponse.IsError)
            {
                callback(APIResponse<string, string>.CreateError(apiResponse.Code, apiResponse.Error));
                yield break;
            }

            switch (apiResponse.Code)
            {
                default:
                    yield return null;
                    callback(APIResponse<string, string>.CreateError(apiResponse.Code, apiResponse.Error));
                    break;

                case 200:
                    yield return null;
                    callback(APIResponse<string, string>.CreateSuccess(apiResponse.Code, apiResponse.Data));
                    break;
            }
        }
    }
}
