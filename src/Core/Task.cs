using System.Collections;
using UnityEngine;

namespace DRAVETIA.Core
{
    /// <summary>
    /// Runs a coroutine on its owner. Current is the coroutine's latest yielded value; Finished
    /// turns true when it ends, an exception included.
    /// </summary>
    public class Task<T> where T : MonoBehaviour
    {
        private readonly IEnumerator coroutine;

        public Task(T owner, IEnumerator coroutine, bool autoStart)
        {
            this.coroutine = coroutine;
            if (autoStart)
            {
                owner.StartCoroutine(Run());
            }
        }

        public object Current { get; private set; }

        public bool Finished { get; private set; }

        private IEnumerator Run()
        {
            try
            {
                while (coroutine.MoveNext())
                {
                    Current = coroutine.Current;
                    yield return Current;
                }
            }
            finally
            {
                Finished = true;
            }
        }
    }
}
