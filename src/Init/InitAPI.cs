/*
 * Runs the init request as a Unity coroutine. It sends a GET to "init", waits until the request
 * task reports Finished, and then calls the callback once with a newly built success or error
 * response. A lambda stores the finished response in a local variable that starts as the code 0
 * "Unknown error" response. Code 0 is not 200, so a result that was never filled in still ends as
 * an error.
 */
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.API;
using DRAVETIA.API.Authorizer;
using UnityEngine;

namespace DRAVETIA.Init
{
    public static class InitAPI
    {

        public delegate void APIResponseCallback<T>(APIResponse<T, string> response = null);
        private static readonly IAuthorizer authorizer = new MD5Authorizer();
        private static readonly APIResponse<string, string> defaultErrorResponse = APIResponse<string, string>.CreateError(0, "Unknown error");

        public static IEnumerator InitService(APIResponseCallback<string> callback)
        {
            var apiResponse = defaultErrorResponse;
            var task = APIManager.Get(
                "init",
                (APIResponse<string, string> response) =>
                {
                    // Only a response marked IsDone replaces the default. Any other callback
                    // leaves apiResponse as it was.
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

            // Only code 200 counts as success. Any other code not flagged IsError, such as 204,
            // becomes an error that carries that code. Both branches wait one frame first, which
            // the IsError path above does not.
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
