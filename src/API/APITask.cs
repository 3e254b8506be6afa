using System.Collections;
using DRAVETIA.Core;

namespace DRAVETIA.API
{
    /// <summary>
    /// Runs a request coroutine on the CytaTo singleton and can itself be yielded, staying in
    /// progress until the task finishes.
    /// </summary>
    public class APITask : Task<CytaTo>, IEnumerator
    {
        private readonly APIRequest APIRequest;

        /// <summary>
        /// autoStart defaults to true, so creating the task starts the request at once.
        /// </summary>
        private APITask(IEnumerator coroutine, bool autoStart = true) : base(CytaTo.Instance, coroutine, autoStart)
        {
        }

        public APITask(APIRequest apiRequest) : this(apiRequest.Coroutine())
        {
            this.APIRequest = apiRequest;
        }

        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        /// <summary>
        /// Reports progress as long as the task is unfinished, so a caller yielding on it waits
        /// until completion.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            return !this.Finished;
        }

        void IEnumerator.Reset()
        {
            throw new System.NotSupportedException();
        }
    }
}
