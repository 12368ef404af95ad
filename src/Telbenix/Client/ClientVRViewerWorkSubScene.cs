/*
 * Runs the VR viewer's work sub-scene. It reads saved data to show either the lobby or the title
 * view, lifts the transition overlay, and waits until the sub-scene info is marked finished. On
 * exit it covers the screen with the overlay, hides both views, and names the splash sub-scene as
 * next, so the main scene cycles back to the splash.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Telbenix.Root;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのサブシーン（VRビューワー用作業）
    /// </summary>
    public sealed class ClientVRViewerWorkSubScene : ClientSubSceneBase
    {
        static readonly string NEXT_SCENE = "local/scenes/sub/vr_viewer_splash_screen_sub_scene.unity";

        [Inject] readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] readonly ClientViewCameraObject _clientViewCameraObject;
        [Inject] readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;
        [Inject] readonly ClientVRViewerWorkSubSceneViewService _clientVRViewerWorkSubSceneViewService;

        [Inject] readonly ClientTitleVRViewerWorkSubSceneViewObject _clientTitleVRViewerWorkSubSceneViewObject;
        [Inject] readonly ClientLobbyVRViewerWorkSubSceneViewObject _clientLobbyVRViewerWorkSubSceneViewObject;

        public override async UniTask Sequence(CancellationToken cancellationToken = default)
        {
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);

            try
            {
                _clientVRViewerWorkSubSceneViewService.Canvas.worldCamera = _clientViewCameraObject.CurrentCamera;
                var savedData = _rootSavedDataRepository.GetSavedData();

                // Both connection modes behave the same: autoEnter true shows the lobby view,
                // false shows the title view, and any other mode value falls to the OFFLINE
                // branch.
                switch (savedData.connectionMode)
                {
                    case ConnectionMode.ONLINE:
                        if (savedData.autoEnter)
                        {
                            await _clientLobbyVRViewerWorkSubSceneViewObject.Show(linkedCTS.Token);
                        }
                        else
                        {
                            await _clientTitleVRViewerWorkSubSceneViewObject.Show(linkedCTS.Token);
                        }
                        break;
                    case ConnectionMode.OFFLINE:
                    default:
                        if (savedData.autoEnter)
                        {
                            await _clientLobbyVRViewerWorkSubSceneViewObject.Show(linkedCTS.Token);
                        }
                        else
                        {
                            await _clientTitleVRViewerWorkSubSceneViewObject.Show(linkedCTS.Token);
                        }
                        break;
                }

                await _clientSceneTransitionMainSceneViewObject.Hide(linkedCTS.Token);
                // Nothing in this method sets isFinished before this wait; it becomes true through
                // ChangeNextSubScene, which is public, and WaitUntil re-checks it every frame.
                await UniTask.WaitUntil(() => ClientSubSceneInfo.isFinished, cancellationToken: linkedCTS.Token);
                Finish();
            }
            catch (SubSceneFinishedException)
            {
                // Shown before the views are hidden so the switch happens under the overlay.
                await _clientSceneTransitionMainSceneViewObject.Show(linkedCTS.Token);

                _clientTitleVRViewerWorkSubSceneViewObject.HideImmediately();
                _clientLobbyVRViewerWorkSubSceneViewObject.HideImmediately();

                // Overwrites nextSubSceneAddressablePath with the splash path, whatever value it
                // held when the wait ended.
                ChangeNextSubScene(NEXT_SCENE);
            }
        }
    }
}
