// Stand-in for UniTask's PlayerLoop side: PlayerLoopTiming and the per-frame runner that polls waiting
// operations (delays, predicates, async operations) once a frame at their timing.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Update,
        /// <summary>The end of the frame, after rendering.</summary>
        LastPostLateUpdate
    }

    internal static partial class PlayerLoopHelper
    {
        private static readonly object _lock = new();
        private static readonly List<Func<bool>>[] _waiting = { new(), new() };
        private static readonly List<Func<bool>>[] _running = { new(), new() };

        static PlayerLoopHelper()
        {
            // Update-timing items are polled as each frame starts (before the scripts' Update), end-of-frame
            // items once the frame's work is done; a fresh engine drops them all.
            UnityEngine.Engine.FrameStarted += () => Run(PlayerLoopTiming.Update);
            UnityEngine.Engine.FrameEnded += () => Run(PlayerLoopTiming.LastPostLateUpdate);
            UnityEngine.Engine.Resetting += Clear;
        }

        /// <summary>
        /// Adds an item polled at each run of <paramref name="timing"/> until it returns false; an item added
        /// during a run of its own timing is first polled at the next one.
        /// </summary>
        internal static void AddAction(PlayerLoopTiming timing, Func<bool> moveNext)
        {
            lock (_lock)
            {
                _waiting[(int)timing].Add(moveNext);
            }
        }

        private static void Run(PlayerLoopTiming timing)
        {
            var running = _running[(int)timing];
            lock (_lock)
            {
                running.AddRange(_waiting[(int)timing]);
                _waiting[(int)timing].Clear();
            }

            var kept = 0;
            for (var index = 0; index < running.Count; index++)
            {
                var item = running[index];
                bool keep;
                try
                {
                    keep = item();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                    keep = false;
                }

                if (keep)
                {
                    running[kept++] = item;
                }
            }
            running.RemoveRange(kept, running.Count - kept);
        }

        private static void Clear()
        {
            lock (_lock)
            {
                foreach (var list in _waiting) list.Clear();
                foreach (var list in _running) list.Clear();
            }
        }

        /// <summary>
        /// A task finished by polling <paramref name="isDone"/> at <paramref name="timing"/>; cancelled at the next
        /// poll after the token fires, or at once with <paramref name="cancelImmediately"/>.
        /// </summary>
        internal static Task<T> Poll<T>(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately, Func<bool> isDone, Func<T> getResult)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }

            var source = new TaskCompletionSource<T>();
            var registration = cancelImmediately && cancellationToken.CanBeCanceled
                ? cancellationToken.Register(() => source.TrySetCanceled(cancellationToken))
                : default;

            AddAction(timing, () =>
            {
                if (!source.Task.IsCompleted)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        source.TrySetCanceled(cancellationToken);
                    }
                    else
                    {
                        try
                        {
                            if (!isDone())
                            {
                                return true;
                            }
                            var result = getResult();
                            registration.Dispose();
                            source.TrySetResult(result);
                            return false;
                        }
                        catch (Exception exception)
                        {
                            source.TrySetException(exception);
                        }
                    }
                }

                registration.Dispose();
                return false;
            });

            return source.Task;
        }

        internal static UniTask Poll(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately, Func<bool> isDone)
        {
            return new UniTask(Poll(timing, cancellationToken, cancelImmediately, isDone, () => true));
        }
    }
}
