// Stand-in for UniTask's extension methods: Forget, ContinueWith, AttachExternalCancellation, Timeout.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public static partial class UniTaskExtensions
    {
        /// <summary>Runs on without a waiter; a failure is logged through Debug.LogException, a cancellation is not.</summary>
        public static void Forget(this UniTask task) => Forget(task.AsTask());

        public static void Forget<T>(this UniTask<T> task) => Forget(task.AsTask());

        private static void Forget(Task task)
        {
            if (task.IsCompleted)
            {
                Report(task);
            }
            else
            {
                task.ContinueWith(Report, TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        private static void Report(Task task)
        {
            if (task.IsFaulted)
            {
                UniTaskScheduler.PublishUnobservedTaskException(task.Exception);
            }
        }

        public static async UniTask ContinueWith(this UniTask task, Action continuationFunction)
        {
            await task;
            continuationFunction();
        }

        /// <summary>Throws OperationCanceledException as soon as the token fires, leaving the task running.</summary>
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            var inner = task.AsTask();
            // A finished task is returned unchanged here even when the token has already fired,
            // whereas UniTask checks the token first and returns a canceled task.
            if (!cancellationToken.CanBeCanceled || inner.IsCompleted)
            {
                return task;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return new UniTask<T>(Task.FromCanceled<T>(cancellationToken));
            }

            var source = new TaskCompletionSource<T>();
            var registration = cancellationToken.Register(() => source.TrySetCanceled(cancellationToken));
            inner.ContinueWith(finished =>
            {
                registration.Dispose();
                if (finished.IsCanceled)
                {
                    source.TrySetCanceled();
                }
                else if (finished.IsFaulted)
                {
                    source.TrySetException(finished.Exception.InnerExceptions);
                }
                else
                {
                    source.TrySetResult(finished.Result);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
            return new UniTask<T>(source.Task);
        }

        /// <summary>Throws TimeoutException when the task has not finished after <paramref name="timeout"/> of game time.</summary>
        public static async UniTask Timeout(this UniTask task, TimeSpan timeout)
        {
            await Timeout(task.AsTask(), timeout);
        }

        public static async UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout)
        {
            var inner = task.AsTask();
            await Timeout(inner, timeout);
            return await inner;
        }

        /// <summary>
        /// UniTask's Timeout also takes a DelayType, a check timing and a CancellationTokenSource
        /// that it cancels on timeout, while this stub takes only the span.
        /// </summary>
        private static async Task Timeout(Task task, TimeSpan timeout)
        {
            using var delayCancellation = new CancellationTokenSource();
            var delay = UniTask.Delay(timeout, cancellationToken: delayCancellation.Token).AsTask();
            var first = await Task.WhenAny(task, delay);
            if (first == delay)
            {
                throw new TimeoutException("Exceed Timeout:" + timeout);
            }

            delayCancellation.Cancel();
            await task;
        }
    }
}
