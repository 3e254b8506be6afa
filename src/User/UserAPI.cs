/*
 * Sends a user profile to the wallet sync path as a Unity coroutine and reports the outcome
 * through a callback. The profile dictionary is serialized to JSON and posted, and the coroutine
 * waits until the request task reports Finished. A success response is built only for code 200.
 * Every other outcome, including a result that was never filled in, is passed on as an error with
 * the received code and message.
 */
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.API;
using DRAVETIA.API.Authorizer;
using DRAVETIA.Core.Extensions;
using UnityEngine;

namespace DRAVETIA.User
{
    public static class UserAPI
    {
        public delegate void APIResponseCallback<T>(APIResponse<T, string> response = null);
        private static readonly IAuthorizer authorizer = new MD5Authorizer();
        private static readonly APIResponse<string, string> defaultErrorResponse = APIResponse<string, string>.CreateError(0, "Unknown error");


        public static IEnumerator Restore(IDictionary<string, object> profile, APIResponseCallback<string> callback)
        {
            var apiResponse = defaultErrorResponse;
            var task = APIManager.Post(
                UserManager.WALLET_SYNC_URI_PATH,
                profile.ToJson(),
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
