/*
 * Plays the VR viewer splash: it shows the background, lifts the transition overlay, shows the
 * logo, holds for one second, then finishes. Its exit handler raises the overlay again and hides
 * the logo and background behind it. It then names the work sub-scene as next, which the main
 * scene loads.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのサブシーン（VRビューワー用スプラッシュスクリーン）
    /// </summary>
    public sealed class ClientVRViewerSplashScreenSubScene : ClientSubSceneBase
    {
        static readonly string NEXT_SCENE = "local/scenes/sub/vr_viewer_work_sub_scene.unity";

        [Inject] readonly ClientViewCameraObject _clientViewCameraObject;

        [Inject] readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;
        [Inject] readonly ClientSplashScreenSubSceneViewService _clientSplashScreenSubSceneViewService;
        [Inject] readonly ClientBackgroundSplashScreenSubSceneViewObject _clientBackgroundSplashScreenSubSceneViewObject;
        [Inject] readonly ClientLogoSplashScreenSubSceneViewObject _clientLogoSplashScreenSubSceneViewObject;

        public override async UniTask Sequence(CancellationToken cancellationToken = default)
        {
            // Cancels if either RunCT or the caller's token is cancelled; OnStarted passes RunCT
            // itself.
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);

            try
            {
                _clientSplashScreenSubSceneViewService.Canvas.worldCamera = _clientViewCameraObject.CurrentCamera;
                await _clientBackgroundSplashScreenSubSceneViewObject.Show(linkedCTS.Token);
                await _clientSceneTransitionMainSceneViewObject.Hide(linkedCTS.Token);
                await _clientLogoSplashScreenSubSceneViewObject.Show(linkedCTS.Token);
                await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: linkedCTS.Token);
                // Throws SubSceneFinishedException, which the handler just below catches.
                Finish();
            }
            catch (SubSceneFinishedException)
            {
                // Awaited first so the instant hides happen while the overlay covers the screen; a
                // cancellation here escapes the handler, and no next scene is set.
                await _clientSceneTransitionMainSceneViewObject.Show(linkedCTS.Token);
                _clientLogoSplashScreenSubSceneViewObject.HideImmediately();
                _clientBackgroundSplashScreenSubSceneViewObject.HideImmediately();
                ChangeNextSubScene(NEXT_SCENE);
            }
        }
    }
}
