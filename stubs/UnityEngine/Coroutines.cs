// Stand-in for UnityEngine's yield instructions and coroutines: YieldInstruction, Coroutine,
// WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, WaitForEndOfFrame, WaitForFixedUpdate,
// CustomYieldInstruction and AsyncOperation. A coroutine runs its first step inside StartCoroutine;
// the engine loop resumes it after Update (or at the end of the frame for WaitForEndOfFrame).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal string methodName;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private int _yieldFrame;
        private float _until;
        internal bool done;
        internal bool WaitsForEndOfFrame => _wait is WaitForEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner; root = routine; this.methodName = methodName;
            _stack.Push(routine);
            Lifecycle.s_coroutines.Add(this);
        }

        internal void Stop()
        {
            done = true;
            _stack.Clear();
            Lifecycle.s_coroutines.Remove(this);
        }

        /// <summary>True when what the coroutine last yielded lets it go on (checked after Update).</summary>
        internal bool Ready()
        {
            if (done || Time.frameCount <= _yieldFrame) return false;
            switch (_wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= _until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine co: return co.done;
                case AsyncOperation op: return op.isDone;
                case WaitForEndOfFrame _: return false;
                // WaitForFixedUpdate falls to this case, so in this stub the coroutine goes on
                // after the next Update; Unity resumes it after the next FixedUpdate.
                default: return true;
            }
        }

        internal void Step()
        {
            while (!done)
            {
                if (_stack.Count == 0) { Finish(); return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (done) return;
                if (!moved) { _stack.Pop(); continue; }
                var y = top.Current;
                _yieldFrame = Time.frameCount;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSeconds w) _until = Time.time + w.seconds;
                return;
            }
        }

        private void Finish()
        {
            Stop();
            owner?._coroutines.Remove(this);
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
        public override void Reset() => _until = -1f;
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;
        private bool _isDone;
        private float _progress;

        public bool isDone => _isDone;
        public float progress => _isDone ? 1f : _progress;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised once on the loop thread when done; a handler added afterwards runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (_isDone) value?.Invoke(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void SetProgress(float p) => _progress = p;

        /// <summary>Marks the operation done and raises completed (posted to the loop if called elsewhere).</summary>
        internal void MarkDone()
        {
            if (!Lifecycle.IsLoopThread && Lifecycle.Context != null) { Lifecycle.Context.Post(_ => MarkDone(), null); return; }
            if (_isDone) return;
            _isDone = true;
            var handler = _completed; _completed = null;
            try { handler?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
