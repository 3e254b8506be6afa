/*
 * Carries the state, payload or error and the HTTP status code of an API call, extending
 * TaskEnumeratorStatus with that code. Instances come from the Create factories or from the shared
 * static Active, Success and Canceled values. SetProgress changes the instance in place and
 * returns it, so calls can be chained.
 */
using DRAVETIA.Core;
using DRAVETIA.Core.Generic;
using UnityEngine.Networking;

namespace DRAVETIA.API
{
    public class APIResponse<T, V> : TaskEnumeratorStatus<T, V>
    {
        /// <summary>
        /// Shared by all callers and created with code -1; progress set on it would be seen
        /// everywhere, hence the warning in SetProgress.
        /// </summary>
        public static readonly APIResponse<T, V> Active = new APIResponse<T, V>(TaskEnumeratorState.Active);

        public static readonly APIResponse<T, V> Success = new APIResponse<T, V>(TaskEnumeratorState.Success);
        public static readonly APIResponse<T, V> Canceled = new APIResponse<T, V>(TaskEnumeratorState.Canceled);

        private readonly long _code;

        /// <summary>
        /// Code defaults to -1, which the static instances keep; CreateActive passes 0 instead.
        /// </summary>
        private APIResponse(TaskEnumeratorState state, long code = -1, T payload = default(T), V error = default(V)) : base(state, payload, error)
        {
            _code = code;
        }

        public long Code
        {
            get { return this._code; }
        }

        public APIResponse<T, V> SetProgress(float progress)
        {
            if (ReferenceEquals(this, Active))
            {
                Logger.LogWarning("Setting progression on static Active instance is highly discouraged !");
            }
            _progress = progress;

            return this;
        }

        public static APIResponse<T, V> CreateActive()
        {
            return new APIResponse<T, V>(TaskEnumeratorState.Active, 0);
        }

        public static APIResponse<T, V> CreateSuccess(long code, T payload)
        {
            return new APIResponse<T, V>(TaskEnumeratorState.Success, code, payload);
        }

        public static APIResponse<T, V> CreateError(long code, V error)
        {
            return new APIResponse<T, V>(TaskEnumeratorState.Error, code, error: error);
        }
    }
}
