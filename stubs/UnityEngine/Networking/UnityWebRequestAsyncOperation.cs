// Stand-in for UnityEngine.Networking's UnityWebRequestAsyncOperation: the AsyncOperation that
// UnityWebRequest.SendWebRequest returns; done (on the loop thread) once the response or the failure has
// been applied to the request. Awaitable directly, as Unity's operations are.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest)
        {
            this.webRequest = webRequest;
        }

        internal void Complete() => MarkDone();

        public Awaiter GetAwaiter() => new Awaiter(this);

        /// <summary>Resumes the awaiting code on the loop thread, where the operation completes.</summary>
        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly UnityWebRequestAsyncOperation operation;

            public Awaiter(UnityWebRequestAsyncOperation operation) { this.operation = operation; }

            public bool IsCompleted => operation.isDone;

            public void OnCompleted(Action continuation) => operation.completed += _ => continuation();

            public void GetResult() { }
        }
    }
}
