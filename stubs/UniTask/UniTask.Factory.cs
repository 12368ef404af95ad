// Stand-in for UniTask's static factories: Delay counted in engine game time, WaitUntil, WaitForEndOfFrame, WhenAll.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        /// <summary>
        /// Completes once the frames' delta times (unscaled with <paramref name="ignoreTimeScale"/>) add up to the
        /// delay; the frame it is called in does not count.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var delay = (float)delayTimeSpan.TotalSeconds;
            var initialFrame = Time.frameCount;
            var elapsed = 0f;
            return PlayerLoopHelper.Poll(delayTiming, cancellationToken, cancelImmediately, () =>
            {
                if (elapsed == 0f && Time.frameCount == initialFrame)
                {
                    return false;
                }
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                return elapsed >= delay;
            });
        }

        /// <summary>Completes at the first poll (from the next run of the timing) where the predicate is true.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return PlayerLoopHelper.Poll(timing, cancellationToken, cancelImmediately, predicate);
        }

        /// <summary>Completes at the end of the current frame (the next one when called at the end of a frame).</summary>
        public static UniTask WaitForEndOfFrame(CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            return PlayerLoopHelper.Poll(PlayerLoopTiming.LastPostLateUpdate, cancellationToken, cancelImmediately, () => true);
        }

        /// <summary>Completes when all complete; the first failure or cancellation is rethrown.</summary>
        public static UniTask WhenAll(params UniTask[] tasks)
        {
            return new UniTask(Task.WhenAll(tasks.Select(task => task.AsTask())));
        }
    }
}
