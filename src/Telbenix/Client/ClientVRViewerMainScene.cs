/*
 * Runs the VR viewer's main scene. It points the canvas at the view camera and shows the
 * transition overlay at once. It then checks at each end of frame: it loads the splash sub-scene
 * when none is loaded, and when the loaded one is marked finished, it unloads it and loads the
 * path that sub-scene named.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのメインシーン（VRビューワー）
    /// </summary>
    public sealed class ClientVRViewerMainScene : ClientMainSceneBase
    {
        static readonly string NEXT_SCENE = "local/scenes/sub/vr_viewer_splash_screen_sub_scene.unity";

        [Inject] readonly ClientViewCameraObject _clientViewCameraObject;
        [Inject] readonly ClientMainSceneViewService _clientMainSceneViewService;
        [Inject] readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;

        protected override async UniTask Sequence(CancellationToken cancellationToken = default)
        {
            _clientMainSceneViewService.Canvas.worldCamera = _clientViewCameraObject.CurrentCamera;
            // The overlay starts visible so the first sub-scene loads behind it; the splash
            // sub-scene hides it.
            _clientSceneTransitionMainSceneViewObject.ShowImmediately();

            while (true)
            {
                if (_loadedSubSceneInfo == null)
                {
                    await LoadSubScene(NEXT_SCENE, cancellationToken);
                    // Re-checks the newly set info at once instead of waiting a frame.
                    continue;
                }

                if (_loadedSubSceneInfo.isFinished)
                {
                    // Read before UnloadSubScene, which sets the info to null.
                    var nextSubScene = _loadedSubSceneInfo.nextSubSceneAddressablePath;

                    await UnloadSubScene();

                    await LoadSubScene(nextSubScene, cancellationToken);
                }

                await UniTask.WaitForEndOfFrame(cancellationToken);
            }
        }
    }
}
