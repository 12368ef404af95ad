/*
 * Base MonoBehaviour that gives each subclass a lifetime cancellation token and a container of
 * disposables tied to that lifetime. Awake runs InnerInitialize, which creates both and then calls
 * OnInitialized. Start runs OnStarted through InnerStart. OnDestroy runs InnerDestroy, which
 * cancels the token, disposes everything added, and clears both fields. Subclasses driven by a DI
 * container override the three Unity methods as empty and call the Inner methods from container
 * callbacks instead, so one sequence serves both paths.
 */
using System;
using System.Threading;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;

namespace Telbenix.Core
{
    public abstract class ObjectBase : SerializedMonoBehaviour
    {
        private SafeCompositeDisposable? _safeCompositeDisposable;
        private CancellationTokenSource? _runCTS;
        
        /// <summary>
        /// Before InnerInitialize or after InnerDestroy this returns CancellationToken.None, which
        /// never cancels, so work started then is not tied to the object's lifetime.
        /// </summary>
        protected CancellationToken RunCT => _runCTS?.Token ?? CancellationToken.None;

        // Lifecycle
        
        protected void InnerInitialize()
        {
            _safeCompositeDisposable = new SafeCompositeDisposable();
            _runCTS = new CancellationTokenSource();
            
            OnInitialized();
        }

        protected void InnerStart()
        {
            OnStarted();
        }

        /// <summary>
        /// Cancel runs before _runCTS.Dispose because cancelling a disposed source throws; nulling
        /// both fields makes a second call a no-op.
        /// </summary>
        protected void InnerDestroy()
        {
            // Run 취소 및 해제
            _runCTS?.Cancel();

            // 모든 Disposable 해제
            _safeCompositeDisposable?.Dispose();
            _safeCompositeDisposable = null;

            _runCTS?.Dispose();
            _runCTS = null;
        }
        
        /// <summary>
        /// If the container does not exist yet or was already disposed, the disposable is disposed
        /// at once rather than held, so late additions after destroy are not kept.
        /// </summary>
        protected void AddToFirstDisposable(IDisposable disposable)
        {
            if (_safeCompositeDisposable == null || _safeCompositeDisposable.IsDisposed)
            {
                disposable.Dispose();
                return;
            }
            
            _safeCompositeDisposable.AddFirst(disposable);
        }
        
        protected void AddToLastDisposable(IDisposable disposable)
        {
            if (_safeCompositeDisposable == null || _safeCompositeDisposable.IsDisposed)
            {
                disposable.Dispose();
                return;
            }
            
            _safeCompositeDisposable.AddLast(disposable);
        }

        // Do Override
        
        protected virtual void OnInitialized() { }
        protected virtual void OnStarted() { }
        
        // Unity Lifecycle
        
        protected virtual void Awake()
        {
            InnerInitialize();
        }
        
        protected virtual void Start()
        {
            InnerStart();
        }

        protected virtual void OnDestroy()
        {
            InnerDestroy();
        }
    }
}
