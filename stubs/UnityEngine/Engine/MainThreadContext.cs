// Stand-in for Unity's main-thread SynchronizationContext: continuations posted from any thread are
// queued and run on the loop thread when the engine drains the queue (before Update and at the end of
// each frame), so every await in the scripts resumes on the loop thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal volatile bool dead;

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!dead) _queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Lifecycle.IsLoopThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait(TimeSpan.FromSeconds(30));
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was queued when the drain began; later posts wait for the next drain.</summary>
        internal void Drain()
        {
            int n = _queue.Count;
            while (n-- > 0 && _queue.TryDequeue(out var item))
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
