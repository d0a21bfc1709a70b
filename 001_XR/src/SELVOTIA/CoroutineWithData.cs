using System.Collections;
using UnityEngine;

namespace SELVOTIA
{
    /// <summary>
    /// Runs a coroutine and keeps the last value it yielded, so a result can be read once it has finished.
    /// </summary>
    internal class CoroutineWithData
    {
        public object result;
        private readonly IEnumerator target;

        public Coroutine coroutine { get; private set; }

        public CoroutineWithData(MonoBehaviour owner, IEnumerator target)
        {
            this.target = target;
            coroutine = owner.StartCoroutine(Run());
        }

        /// <summary>
        /// Each yielded value overwrites result, so the value read after completion is the last one
        /// the target yielded.
        /// </summary>
        private IEnumerator Run()
        {
            while (target.MoveNext())
            {
                result = target.Current;
                yield return result;
            }
        }
    }
}
