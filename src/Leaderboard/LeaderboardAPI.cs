/*
 * Wraps leaderboard HTTP calls as coroutines that report results through typed callbacks, and
 * resends failed score submissions. Each public method first runs SendScoresBatch to flush queued
 * scores. It then sends its request through APIManager with the MD5 authorizer, waits until the
 * APITask finishes and turns the string response into a typed success or error. Failed score
 * submissions go into a shared file-backed queue that later calls resend in order. The static
 * SendingScores flag keeps batches from overlapping.
 */
using System.Collections;
using DRAVETIA.API;
using DRAVETIA.API.Authorizer;
using DRAVETIA.Core;
using UnityEngine;

namespace DRAVETIA.Leaderboard
{
    public static class LeaderboardAPI
    {
        public delegate void APIResponseCallback<T>(APIResponse<T, string> response = null);

        /// <summary>
        /// Read once from the CytaTo singleton when the class is first used, so later changes to
        /// that key are not seen.
        /// </summary>
        static readonly private string GameKey = CytaTo.Instance.GameKey;

        /// <summary>
        /// Shared by all callers and loaded from disk when the class is first used.
        /// </summary>
        static readonly private FileQueue<LeaderboardScoreUpdate> queueScore = new FileQueue<LeaderboardScoreUpdate>("leaderboardScore");

        /// <summary>
        /// Starting value of each apiResponse local; if the handler never sees a done response, the
        /// method reports an error with code 0.
        /// </summary>
        static readonly private APIResponse<string, string> defaultErrorResponse = APIResponse<string, string>.CreateError(0, "Unknown error");
        static readonly IAuthorizer authorizer = new MD5Authorizer();

        /// <summary>
        /// Set while a batch runs, so nested or concurrent calls to SendScoresBatch return at once
        /// instead of resending the same head item.
        /// </summary>
        static private bool SendingScores = false;

        public static IEnumerator GetAvailableLeaderboards(APIResponseCallback<LeaderboardConfigList> callback)
        {
            // Yielding the batch enumerator makes Unity's scheduler finish flushing queued scores
            // before this request starts.
            yield return SendScoresBatch();

            // Send request and wait for response or timeout.
            APIResponse<string, string> apiResponse = defaultErrorResponse;
            // The handler keeps only the final response and ignores the active and progress
            // updates.
            APITask task = APIManager.Get(
                "leaderboard/",
                new System.Collections.Generic.Dictionary<string, string> { { "game_key", GameKey } },
                response =>
                {
                    if (response.IsDone)
                    {
                        apiResponse = response;
                    }
                },
                authorizer
            );
            // Waits on the task rather than the handler, because the handler may never set
            // apiResponse.
            yield return new WaitUntil(() => task.Finished);

            if (apiResponse.IsError)
            {
                callback(APIResponse<LeaderboardConfigList, string>.CreateError(apiResponse.Code, apiResponse.Error));
                yield break;
            }

            // A non-error response with a code other than 200, such as 204, is still reported to
            // the callback as an error.
            switch (apiResponse.Code)
            {
                case 200:
                    // Each branch waits one more frame before calling back.
                    yield return null;
                    callback(APIResponse<LeaderboardConfigList, string>.CreateSuccess(apiResponse.Code, LeaderboardConfigList.FromJson(apiResponse.Data)));
                    break;

                default:
                    yield return null;
                    callback(APIResponse<LeaderboardConfigList, string>.CreateError(apiResponse.Code, $"Request completed with error {apiResponse.Error}"));
                    break;
            }
        }

        public static IEnumerator GetLeaderboard(long leaderboardId, string cytaToUserId, APIResponseCallback<LeaderboardScoreResult> callback)
        {
            yield return SendScoresBatch();

            // Send request and wait for response or timeout.
            APIResponse<string, string> apiResponse = defaultErrorResponse;
            // The leaderboard id goes in the path, for example "leaderboard/score/7" for id 7,
            // while the user id and game key go in the query string.
            APITask task = APIManager.Get(
                $"leaderboard/score/{leaderboardId}",
                new System.Collections.Generic.Dictionary<string, string> { { "fr_user_id", cytaToUserId }, { "game_key", GameKey } },
                response =>
                {
                    if (response.IsDone)
                    {
                        apiResponse = response;
                    }
                },
                authorizer
            );
            yield return new WaitUntil(() => task.Finished);

            if (apiResponse.IsError)
            {
                callback(APIResponse<LeaderboardScoreResult, string>.CreateError(apiResponse.Code, apiResponse.Error));
                yield break;
            }

            switch (apiResponse.Code)
            {
                case 200:
                    yield return null;
                    callback(APIResponse<LeaderboardScoreResult, string>.CreateSuccess(apiResponse.Code, new LeaderboardScoreResult().FromJson(apiResponse.Data)));
                    break;

                default:
                    yield return null;
                    callback(APIResponse<LeaderboardScoreResult, string>.CreateError(apiResponse.Code, $"Request completed with error {apiResponse.Error}"));
                    break;
            }
        }

        public static IEnumerator SaveScore(long leaderboardId, long score, LeaderboardUser user, APIResponseCallback<LeaderboardScoreUpdateResponse> callback)
        {
            yield return SendScoresBatch();

            // Built before sending, so the same object can be queued if the request fails.
            var scoreSubmitted = new LeaderboardScoreUpdate
            {
                LeaderboardId = leaderboardId,
                CurrentUser = user,
                Score = score
            };

            // Send request and wait for response or timeout.
            APIResponse<string, string> apiResponse = defaultErrorResponse;
            // Sent as a PUT with the score as the JSON body; the authorizer signs both the URL and
            // this body.
            APITask task = APIManager.Put(
                $"leaderboard/score/{scoreSubmitted.LeaderboardId}",
                scoreSubmitted.ToJson(),
                new System.Collections.Generic.Dictionary<string, string> { { "fr_user_id", user.CytaToUserId }, { "game_key", GameKey } },
                response =>
                {
                    if (response.IsDone)
                    {
                        apiResponse = response;
                    }
                },
                authorizer
            );
            yield return new WaitUntil(() => task.Finished);

            if (apiResponse.IsError)
            {
                // Saving right after enqueueing keeps the failed score on disk even if the app
                // closes before the next batch.
                queueScore.Enqueue(scoreSubmitted);
                queueScore.Save();
                yield return null;
                callback(APIResponse<LeaderboardScoreUpdateResponse, string>.CreateError(apiResponse.Code, apiResponse.Error));
                yield break;
            }

            switch (apiResponse.Code)
            {
                case 200:
                    yield return null;
                    callback(APIResponse<LeaderboardScoreUpdateResponse, string>.CreateSuccess(apiResponse.Code, new LeaderboardScoreUpdateResponse().FromJson(apiResponse.Data)));
                    break;
                case 500:
                    yield return null;
                    // Enqueue the failed score update.
                    queueScore.Enqueue(scoreSubmitted);
                    queueScore.Save();
                    yield return null;
                    callback(APIResponse<LeaderboardScoreUpdateResponse, string>.CreateError(apiResponse.Code, $"Request completed with error {apiResponse.Code}"));
                    break;
                default:
                    yield return null;
                    // Other codes report an error and do not queue the score.
                    callback(APIResponse<LeaderboardScoreUpdateResponse, string>.CreateError(apiResponse.Code, $"Request completed with error {apiResponse.Error}"));
                    break;
            }
        }

        static private IEnumerator SendScoresBatch()
        {
            // An empty queue or a batch already running ends the coroutine at once.
            if(SendingScores == true || queueScore.Count == 0)
            {
                yield break;
            }
            SendingScores = true;

            // The count is fixed before the loop, so scores queued while the batch runs wait for
            // the next one; with 3 queued scores there are at most 3 sends.
            int countScoresToSubmit = queueScore.Count;
            for (long i = 0; i < countScoresToSubmit; i++)
            {
                // Send request and wait for response or timeout.
                APIResponse<string, string> apiResponse = defaultErrorResponse;
                // Peek rather than Dequeue: the item leaves the queue only after the server
                // answers, so a failed send leaves it at the head.
                var scoreSubmitted = queueScore.Peek();
                APITask task = APIManager.Put(
                    $"leaderboard/score/{scoreSubmitted.LeaderboardId}",
                    scoreSubmitted.ToJson(),
                    new System.Collections.Generic.Dictionary<string, string> { { "fr_user_id", scoreSubmitted.CurrentUser.CytaToUserId }, { "game_key", GameKey } },
                    response =>
                    {
                        if (response.IsDone)
                        {
                            apiResponse = response;
                        }
                    },
                    authorizer
                );
                yield return new WaitUntil(() => task.Finished);

                // On failure the batch stops and leaves the item queued; the queue is saved, so
                // items already sent are not sent again after a restart.
                if (apiResponse.IsError)
                {
                    SendingScores = false;
                    queueScore.Save();
                    yield break;
                }

                // Only a 200 counts as delivered and removes the item.
                if (apiResponse.Code == 200)
                {
                    queueScore.Dequeue();
                    yield return null;
                }
                else if (apiResponse.Code == 500)
                {
                    // A 500 stops the batch the same way a transport error does, keeping the head
                    // item for a later retry.
                    SendingScores = false;
                    queueScore.Save();
                    yield break;
                }
                // Consider the request invalid.
                else
                {
                    // Discarding the score here keeps one rejected item from blocking the rest of
                    // the queue.
                    queueScore.Dequeue();
                    yield return null;
                }
            }
            // Clearing the flag and then saving stores the queue without the items that were
            // removed.
            SendingScores = false;
            queueScore.Save();
        }
    }
}
