/*
 * Base for a scene's entry point that keeps ObjectBase's pattern of a lifetime token plus owned
 * disposables, but is driven only by the SceneScope container. InstallBindingsInSceneScope
 * registers this instance as a singleton entry point. VContainer then calls Initialize, which
 * creates the token source and disposable container before OnInitialized, and Start, which calls
 * OnStarted. The dispose callback cancels, disposes and clears both. Unlike ObjectBase, a
 * disposable added too early or too late logs a warning before it is disposed.
 */
using System;
using System.Threading;
using Sirenix.OdinInspector;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// SceneScope gathers installers with GetComponentsInChildren, which also searches its own
    /// GameObject, so requiring it here makes sure this component is found.
    /// </summary>
    [RequireComponent(typeof(SceneScope))]
    public abstract class SceneBase : SerializedMonoBehaviour, ISceneScopeInstaller, IInitializable, IStartable
    {
        private SafeCompositeDisposable? _safeCompositeDisposable;
        private CancellationTokenSource? _runCTS;

        /// <summary>
        /// Returns CancellationToken.None outside the Initialize-to-dispose window, so it never
        /// cancels there.
        /// </summary>
        protected CancellationToken RunCT => _runCTS?.Token ?? CancellationToken.None;

        // Lifecycle

        public virtual void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // The factory returns this instance, so the container calls Initialize and Start on
            // this scene object itself and does not build a new one.
            sceneScopeContainerBuilder.RegisterEntryPoint<SceneBase>(_ => this, Lifetime.Singleton);
        }

        /// <summary>
        /// Cancel must precede _runCTS.Dispose; clearing both fields makes later AddTo calls take
        /// the warn-and-dispose path.
        /// </summary>
        void ISceneScopeInstaller.RegisterDisposeCallbackInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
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
        
        /// <summary>
        /// Taken when called before Initialize or after the scope's dispose callback has run; the
        /// disposable is released at once and not kept.
        /// </summary>
        protected void AddToFirstDisposable(IDisposable disposable)
        {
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
