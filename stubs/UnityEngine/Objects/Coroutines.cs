// Stand-in for the engine: coroutines and what they can yield.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>A coroutine that yields this waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    /// <summary>Waits on the unscaled clock, so it runs out while the game is paused.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double _until;

        public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartupAsDouble + time;

        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < _until;
    }

    /// <summary>
    /// A running coroutine: a stack of IEnumerators (a yielded IEnumerator runs to its end before its
    /// caller goes on) and what the top one waits for: null (the next frame), a CustomYieldInstruction,
    /// an AsyncOperation (until isDone) or another Coroutine (until it ends).
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitFor;
        private int _yieldFrame;
        private bool _done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        /// <summary>Runs the routine up to its first yield at once, as the engine does.</summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Advance();
            return c;
        }

        /// <summary>The host calls this once a frame, after Update: each routine whose wait is over goes on.</summary>
        internal static void ResumeAll()
        {
            foreach (var c in Running.ToArray())
                if (!c._done && c._yieldFrame != Time.frameCount && !Waiting(c._waitFor)) c.Advance();
            Running.RemoveAll(c => c._done);
        }

        /// <summary>A destroyed or deactivated owner ends its routines.</summary>
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Running)
                if (c._owner == (object)owner) c._done = true;
        }

        internal static void Clear() => Running.Clear();

        /// <summary>Whether a routine waits on an AsyncOperation (a web request) that is not done yet.</summary>
        internal static bool AnyAwaitingOperation()
        {
            foreach (var c in Running)
                if (!c._done && c._waitFor is AsyncOperation op && !op.isDone) return true;
            return false;
        }

        private static bool Waiting(object y)
        {
            switch (y)
            {
                case CustomYieldInstruction custom: return custom.keepWaiting;
                case AsyncOperation op: return !op.isDone;
                case Coroutine other: return !other._done;
                default: return false;
            }
        }

        private void Advance()
        {
            _waitFor = null;
            while (!_done && _stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitFor = y;
                _yieldFrame = Time.frameCount;
                return;
            }
            _done = true;
        }
    }
}
