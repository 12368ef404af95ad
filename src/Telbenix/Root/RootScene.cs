/*
 * Root scene that, once started, starts the scene-scope hierarchy manager and the sub-scene data
 * installer. It then applies the frame rate and vSync settings from the serialized config and
 * additively loads the main VR viewer scene through Addressables. The loaded scene's scope is
 * given this scene's scope as its parent before the scene is activated. Only scenes that activate
 * successfully are recorded, and disposal stops both managers and unloads every recorded scene.
 */
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using Telbenix.Client;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using VContainer;

namespace Telbenix.Root {
  public sealed class RootScene : SceneBase {
    [OdinSerialize] private readonly VRViewerConfig _config;
    [Inject] private readonly SceneScope _sceneScope;

    private readonly string VR_VIEWER_MAIN_SCENE_NAME = "local/scenes/main/vr_viewer_main_scene.unity";
    private readonly System.Collections.Generic.List<SceneInstance> _loadedSceneInstances = new();

    public override void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder) {
      base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);

      // Registers the serialized config so that objects resolved in this scene's scope can inject
      // it.
      sceneScopeContainerBuilder.RegisterInstance(_config);
    }

    protected override void OnStarted() {
      base.OnStarted();

      // Unloading runs fire-and-forget when this object is disposed. UnloadScene logs a failed
      // unload for each scene instead of throwing.
      AddToFirstDisposable(Disposable.Create(() => UnloadScene().Forget()));

      SceneScopeHierarchyManager.Start();
      ClientSubSceneDataInstaller.Start();
      AddToFirstDisposable(Disposable.Create(() => {
        SceneScopeHierarchyManager.Stop();
        ClientSubSceneDataInstaller.Stop();
      }));

      Application.targetFrameRate = _config.targetFrameRate;
      QualitySettings.vSyncCount = _config.vSyncCount;

      // RunCT lets the load be cancelled, which goes through the cancellation path in LoadScene.
      LoadScene(RunCT).Forget();
    }

    private async UniTask LoadScene(System.Threading.CancellationToken cancellationToken = default) {
      AsyncOperationHandle<SceneInstance> handle = default;

      try {
        // Loading with activateOnLoad set to false lets the parent scope be registered before
        // ActivateAsync runs.
        handle = Addressables.LoadSceneAsync(VR_VIEWER_MAIN_SCENE_NAME, new LoadSceneParameters(LoadSceneMode.Additive),
          activateOnLoad: false);
        SceneInstance sceneInstance =
          await handle.ToUniTask(timing: PlayerLoopTiming.Update, cancellationToken: cancellationToken);

        // 2つ目以降のシーン(SceneScope)の親をRootSceneにする
        SceneScopeHierarchyManager.RegisterParentScope(sceneInstance.Scene, _sceneScope);

        await sceneInstance.ActivateAsync()
          .ToUniTask(timing: PlayerLoopTiming.Update, cancellationToken: cancellationToken);

        // A scene is recorded only after activation succeeds. A failed or cancelled load is
        // released in the catch block instead.
        _loadedSceneInstances.Add(sceneInstance);
      } catch (System.Exception exception) {
        // Addressableメモリ解放
        if (handle.IsValid()) {
          // A failed unload is logged rather than thrown, so the original load exception is still
          // reported below.
          try {
            await Addressables.UnloadSceneAsync(handle, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
          } catch (System.Exception tryException) {
            Debug.LogWarning(
              $"failed to unload scene.\naddressable path: {VR_VIEWER_MAIN_SCENE_NAME}\nexception: {tryException}");
          }

          await Resources.UnloadUnusedAssets();
        }

        // Cancellation is rethrown unchanged so callers can recognise it. Any other error is
        // wrapped with the scene path.
        if (exception is not System.OperationCanceledException) {
          throw new System.Exception($"failed to load scene.\naddressable path: {VR_VIEWER_MAIN_SCENE_NAME}", exception);
        }

        throw;
      }
    }

    private async UniTask UnloadScene() {
      // Scenes are unloaded one at a time in load order. A failing unload is logged and the loop
      // moves on to the next scene.
      foreach (SceneInstance item in _loadedSceneInstances) {
        try {
          await Addressables.UnloadSceneAsync(item, UnloadSceneOptions.UnloadAllEmbeddedSceneObjects);
        } catch (System.Exception exception) {
          Debug.LogWarning($"failed to unload scene.\nexception: {exception}");
        }
      }

      // Clearing the list prevents a second call from unloading the same instances again.
      _loadedSceneInstances.Clear();

      // Frees assets left unreferenced once the scenes are gone.
      await Resources.UnloadUnusedAssets();
    }
  }
}
