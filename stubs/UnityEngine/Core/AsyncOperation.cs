// Stand-in for the engine: work that finishes in the background; a coroutine yielding it waits for isDone.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _done;

        public bool isDone => _done;

        /// <summary>Set by whoever does the work, from any thread, once its results are in place.</summary>
        internal void Finish() => _done = true;
    }
}
