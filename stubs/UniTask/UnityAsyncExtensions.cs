// Stand-in for UniTask's Unity and Addressables integration: awaiting and ToUniTask for AsyncOperation,
// AsyncOperationHandle<T> and UnityWebRequestAsyncOperation (a failed request throws UnityWebRequestException).
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public static partial class UnityAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => asyncOperation.ToUniTask().GetAwaiter();

        /// <summary>Completes at the first poll of <paramref name="timing"/> that finds the operation done.</summary>
        public static UniTask ToUniTask(this AsyncOperation asyncOperation, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            // None of these ToUniTask overloads takes the IProgress<float> argument that UniTask
            // puts before timing, so positional arguments line up differently and no progress is
            // reported.
            if (cancellationToken.IsCancellationRequested)
            {
                return new UniTask(Task.FromCanceled(cancellationToken));
            }
            if (asyncOperation.isDone)
            {
                return default;
            }
            return PlayerLoopHelper.Poll(timing, cancellationToken, cancelImmediately, () => asyncOperation.isDone);
        }

        public static UniTask<T>.Awaiter GetAwaiter<T>(this AsyncOperationHandle<T> handle) => handle.ToUniTask().GetAwaiter();

        /// <summary>
        /// The handle's result once done; a failed handle throws its OperationException. An invalid (released)
        /// handle counts as done with no result.
        /// </summary>
        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (!handle.IsValid())
            {
                return default;
            }

            Func<T> getResult = () =>
            {
                if (handle.Status == AsyncOperationStatus.Failed)
                {
                    throw handle.OperationException;
                }
                return handle.Result;
            };

            if (cancellationToken.IsCancellationRequested)
            {
                return new UniTask<T>(Task.FromCanceled<T>(cancellationToken));
            }
            if (handle.IsDone)
            {
                return FromResultOf(getResult);
            }
            return new UniTask<T>(PlayerLoopHelper.Poll(timing, cancellationToken, cancelImmediately, () => handle.IsDone, getResult));
        }

        /// <summary>
        /// The request once done; a connection, protocol or data-processing error throws UnityWebRequestException.
        /// Cancelling aborts the request.
        /// </summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var request = asyncOperation.webRequest;
            Func<UnityWebRequest> getResult = () =>
            {
                if (request.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.ProtocolError or UnityWebRequest.Result.DataProcessingError)
                {
                    throw new UnityWebRequestException(request);
                }
                return request;
            };

            if (cancellationToken.IsCancellationRequested)
            {
                return new UniTask<UnityWebRequest>(Task.FromCanceled<UnityWebRequest>(cancellationToken));
            }
            if (asyncOperation.isDone)
            {
                return FromResultOf(getResult);
            }

            var task = PlayerLoopHelper.Poll(timing, cancellationToken, cancelImmediately, () => asyncOperation.isDone, getResult);
            task.ContinueWith(_ => request.Abort(), CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return new UniTask<UnityWebRequest>(task);
        }

        private static UniTask<T> FromResultOf<T>(Func<T> getResult)
        {
            try
            {
                return new UniTask<T>(Task.FromResult(getResult()));
            }
            catch (Exception exception)
            {
                return new UniTask<T>(Task.FromException<T>(exception));
            }
        }
    }

    public partial class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
        {
            UnityWebRequest = unityWebRequest;
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            ResponseCode = unityWebRequest.responseCode;
            Text = unityWebRequest.downloadHandler is DownloadHandlerBuffer buffer ? buffer.text : null;
        }

        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }

        public override string Message => string.IsNullOrEmpty(Text) ? Error : Error + Environment.NewLine + Text;
    }
}
