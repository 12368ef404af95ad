/*
 * Drives a main scene that holds one additive sub-scene at a time, loaded through Addressables.
 * OnStarted starts the derived Sequence on RunCT without awaiting it, and registers a disposable
 * that unloads the current sub-scene. LoadSubScene sets _loadedSubSceneInfo and registers the
 * parent scope and that info for the new scene before activating it. UnloadSubScene clears the
 * field and releases the scene. Derived sequences read _loadedSubSceneInfo to decide when to swap
 * sub-scenes.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのメインシーンの基底クラス
    /// </summary>
    public abstract class ClientMainSceneBase : SceneBase
    {
        /// <summary>
        /// Registered as the parent scope of each loaded sub-scene.
        /// </summary>
        [Inject] protected readonly SceneScope _currentSceneScope;
        /// <summary>
        /// Null when no sub-scene is loaded; derived sequences poll its isFinished and
        /// nextSubSceneAddressablePath fields.
        /// </summary>
        protected ClientSubSceneInfo _loadedSubSceneInfo;

        protected override void OnStarted()
        {
            base.OnStarted();

            // Disposal cannot await, so the unload runs fire-and-forget; it does nothing if no
            // sub-scene is loaded.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                UnloadSubScene().Forget();
            }));

            Sequence(RunCT).Forget();
        }

        protected abstract UniTask Sequence(CancellationToken cancellationToken = default);

        /// <summary>
        /// サブシーンのロード
        /// </summary>
        /// <param name="subSceneAddressablePath">サブシーンのアドレスパス</param>
        /// <param name="cancellationToken">中断通知を受け取るトークン</param>
        protected async UniTask LoadSubScene(string subSceneAddressablePath, CancellationToken cancellationToken = default)
        {
            AsyncOperationHandle<SceneInstance> addressableLoadAsyncOperationHandle = default;

            try
            {
                // Loaded without activation so the parent scope and the sub-scene info are
                // registered before any object in the scene wakes.
                addressableLoadAsyncOperationHandle = Addressables.LoadSceneAsync(subSceneAddressablePath, new LoadSceneParameters(LoadSceneMode.Additive),
                    releaseMode: SceneReleaseMode.ReleaseSceneWhenSceneUnloaded,activateOnLoad: false);
                // Awaiting with the token lets cancellation end the wait, and the catch below then
                // releases the handle.
                var sceneInstance = await addressableLoadAsyncOperationHandle.ToUniTask(cancellationToken: cancellationToken);

                SceneScopeHierarchyManager.RegisterParentScope(sceneInstance.Scene, _currentSceneScope);

                _loadedSubSceneInfo = new ClientSubSceneInfo
                {
                    currentSubSceneAddressablePath = subSceneAddressablePath,
                    sceneInstance = sceneInstance,
                    isFinished = false,
                    nextSubSceneAddressablePath = string.Empty
                };
                // ClientSubSceneBase reads this back by scene in InstallBindingsInSceneScope.
                ClientSubSceneDataInstaller.RegisterInstallData(sceneInstance.Scene, _loadedSubSceneInfo);

                await sceneInstance.ActivateAsync().ToUniTask(cancellationToken: cancellationToken);
            }
            catch (Exception exception)
            {
                // On failure or cancellation, a handle that was obtained is unloaded so no
                // half-loaded additive scene remains, and the info is dropped so disposal does not
                // unload it again.
                if (addressableLoadAsyncOperationHandle.IsValid())
                {
                    _loadedSubSceneInfo = null;
                    await Addressables.UnloadSceneAsync(addressableLoadAsyncOperationHandle, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
                    await Resources.UnloadUnusedAssets();
                }

                // Cancellation is rethrown unchanged so callers can tell it apart; other errors
                // are wrapped with the failing path.
                if (exception is not OperationCanceledException)
                {
                    throw new Exception($"failed to load scene.\n" +
                                        $"sub scene addressable path : {subSceneAddressablePath}\n", exception);
                }

                throw;
            }
        }

        /// <summary>
        /// サブシーンのアンロード
        /// </summary>
        protected async UniTask UnloadSubScene()
        {
            if (_loadedSubSceneInfo == null)
            {
                return;
            }

            // The field is cleared before the first await, so a second call made while this unload
            // is running returns at the null check instead of unloading the same scene twice.
            var sceneInstance = _loadedSubSceneInfo.sceneInstance;
            _loadedSubSceneInfo = null;

            await Addressables.UnloadSceneAsync(sceneInstance, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
            // Run after the scene unload so assets that only the removed scene referenced can be
            // freed.
            await Resources.UnloadUnusedAssets();
        }
    }
}
