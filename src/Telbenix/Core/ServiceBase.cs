/*
 * Base for scene services that get their lifecycle from the SceneScope container rather than Unity
 * messages. InstallBindingsInSceneScope registers this instance with VContainer as IInitializable
 * and IStartable. Initialize then creates a fresh cancellation source and disposable container
 * before OnInitialized, and Start calls OnStarted. The dispose callback cancels the token,
 * disposes everything added and clears both fields. AddToFirstDisposable and AddToLastDisposable
 * hand disposables to the container; outside the live window they log a warning and dispose the
 * item at once.
 */
using System;
using System.Threading;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;
using Object = UnityEngine.Object;

namespace Telbenix.Core
{
    public abstract class ServiceBase : SerializedMonoBehaviour, ISceneScopeInstaller, IInitializable, IStartable
    {
        private SafeCompositeDisposable? _safeCompositeDisposable;
        private CancellationTokenSource? _runCTS;

        /// <summary>
        /// CancellationToken.None before Initialize and after disposal, so callers never see a
        /// disposed token source.
        /// </summary>
        protected CancellationToken RunCT => _runCTS?.Token ?? CancellationToken.None;

        // Lifecycle

        public virtual void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Virtual so services can add their own registrations; RootRepositoryService calls
            // this first and then registers its repositories.
            sceneScopeContainerBuilder.RegisterInstance(this, GetType()).As<IInitializable>().As<IStartable>();
        }

        void ISceneScopeInstaller.RegisterDisposeCallbackInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Cancel comes before _runCTS.Dispose, because cancelling a disposed source throws.
            sceneScopeContainerBuilder.RegisterDisposeCallback(_ =>
            {
                // Run 취소 및 해제
                _runCTS?.Cancel();

                // 모든 Disposable 해제
                _safeCompositeDisposable?.Dispose();
                _safeCompositeDisposable = null;

                _runCTS?.Dispose();
                _runCTS = null;
            });
        }

        void IInitializable.Initialize()
        {
            _safeCompositeDisposable = new SafeCompositeDisposable();
            _runCTS = new CancellationTokenSource();
            
            OnInitialized();
        }
        
        void IStartable.Start()
        {
            OnStarted();
        }
        
        protected void AddToFirstDisposable(IDisposable disposable)
        {
            // Null means Initialize has not run or disposal already cleared the field; either way
            // the disposable is not stored.
            if (_safeCompositeDisposable == null || _safeCompositeDisposable.IsDisposed)
            {
                Debug.LogWarning("SafeCompositeDisposable is disposed.");
                disposable.Dispose();
                return;
            }
            
            _safeCompositeDisposable.AddFirst(disposable);
        }
        
        protected void AddToLastDisposable(IDisposable disposable)
        {
            if (_safeCompositeDisposable == null || _safeCompositeDisposable.IsDisposed)
            {
                Debug.LogWarning("SafeCompositeDisposable is disposed.");
                disposable.Dispose();
                return;
            }
            
            _safeCompositeDisposable.AddLast(disposable);
        }
        
        // Do Override
        
        protected virtual void OnInitialized() { }
        protected virtual void OnStarted() { }
    }
}
