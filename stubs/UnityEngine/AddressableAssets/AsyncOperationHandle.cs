// Stand-in for Addressables' UnityEngine.ResourceManagement: AsyncOperationHandle / AsyncOperationHandle<T>
// (Status, Result, IsDone, IsValid, Completed, Task, OperationException), AsyncOperationStatus, and
// ResourceProviders.SceneInstance / SceneReleaseMode.
using System;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    /// <summary>The shared state behind a handle.</summary>
    internal sealed class HandleState
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal bool done, released;
        internal float progress;
        internal string debugName;
        internal Action<HandleState> completed;
        internal readonly TaskCompletionSource<object> tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal void Succeed(object value) => Finish(value, null);
        internal void Fail(Exception e) => Finish(null, e);
        private void Finish(object value, Exception e)
        {
            if (done) return;
            result = value; exception = e; done = true; progress = 1f;
            status = e == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            var handler = completed; completed = null;
            try { handler?.Invoke(this); } catch (Exception ex) { Debug.LogException(ex); }
            if (e == null) tcs.TrySetResult(value); else tcs.TrySetResult(default);
        }
    }

    public partial struct AsyncOperationHandle<TObject> : IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly HandleState state;
        internal AsyncOperationHandle(HandleState state) { this.state = state; }

        public bool IsValid() => state != null && !state.released;
        private HandleState Valid => IsValid() ? state : throw new Exception("Attempting to use an invalid operation handle");
        public AsyncOperationStatus Status => Valid.status;
        public TObject Result => Valid.result is TObject t ? t : default;
        public bool IsDone => !IsValid() || state.done;
        public Exception OperationException => Valid.exception;
        public Task<TObject> Task
        {
            get { var s = Valid; return s.tcs.Task.ContinueWith(t => t.Result is TObject r ? r : default, TaskScheduler.Default); }
        }
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                var s = Valid;
                var self = this;
                if (s.done) value(self); else s.completed += _ => value(self);
            }
            // Removing a Completed handler does nothing in this stub, in both handle types, so the
            // handler still runs; Addressables takes the handler off.
            remove { }
        }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.state);
        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(state, other.state);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => state?.GetHashCode() ?? 0;
    }

    public partial struct AsyncOperationHandle : IEquatable<AsyncOperationHandle>
    {
        internal readonly HandleState state;
        internal AsyncOperationHandle(HandleState state) { this.state = state; }

        public bool IsValid() => state != null && !state.released;
        private HandleState Valid => IsValid() ? state : throw new Exception("Attempting to use an invalid operation handle");
        public AsyncOperationStatus Status => Valid.status;
        public object Result => Valid.result;
        public bool IsDone => !IsValid() || state.done;
        public Exception OperationException => Valid.exception;
        public Task<object> Task => Valid.tcs.Task;
        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                var s = Valid;
                var self = this;
                if (s.done) value(self); else s.completed += _ => value(self);
            }
            remove { }
        }
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(state);
        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(state, other.state);
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => state?.GetHashCode() ?? 0;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public enum SceneReleaseMode { ReleaseSceneWhenSceneUnloaded = 0, OnlyReleaseSceneOnHandleRelease = 1 }

    public partial struct SceneInstance : IEquatable<SceneInstance>
    {
        internal SceneOp op;
        internal SceneData data;
        internal AsyncOperations.HandleState loadState;
        internal SceneInstance(SceneOp op, SceneData data, AsyncOperations.HandleState loadState) { this.op = op; this.data = data; this.loadState = loadState; }

        public Scene Scene => data != null ? new Scene(data.handle) : default;

        /// <summary>Lets a scene loaded with activateOnLoad:false wake; done once its objects are awake.</summary>
        public AsyncOperation ActivateAsync()
        {
            if (op == null) return null;
            op.operation.allowSceneActivation = true;
            return op.operation;
        }

        public bool Equals(SceneInstance other) => data == other.data;
        public override bool Equals(object obj) => obj is SceneInstance s && Equals(s);
        public override int GetHashCode() => data?.handle ?? 0;
    }
}
