/*
 * Base for an additive sub-scene whose derived Sequence starts on RunCT once the scene starts.
 * While its scope is built, it takes the ClientSubSceneInfo that the main scene registered for
 * this scene and registers it for injection. Finish ends a sequence by throwing.
 * ChangeNextSubScene marks the info finished and stores the path to load next, which the main
 * scene's loop acts on.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Telbenix.Core;
using VContainer;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのサブシーンの基底クラス
    /// </summary>
    public abstract class ClientSubSceneBase : SceneBase
    {
        ClientSubSceneInfo _clientSubSceneInfo;

        public abstract UniTask Sequence(CancellationToken cancellationToken = default);
        public ClientSubSceneInfo ClientSubSceneInfo => _clientSubSceneInfo;

        public override void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);

            // If nothing was registered for this scene, the info stays null and is not bound.
            if (ClientSubSceneDataInstaller.UnregisterInstallData(gameObject.scene, out var clientSubSceneInfo))
            {
                _clientSubSceneInfo = clientSubSceneInfo;
                sceneScopeContainerBuilder.RegisterInstance(clientSubSceneInfo);
            }
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            Sequence(RunCT).Forget();
        }

        /// <summary>
        /// サブシーンを終了させる
        /// </summary>
        public void Finish()
        {
            // Derived sequences catch SubSceneFinishedException to run their exit steps, so
            // calling this inside their try jumps straight to that handler.
            throw new SubSceneFinishedException();
        }

        /// <summary>
        /// 次のサブシーンに移行する
        /// </summary>
        /// <param name="nextSubSceneAddressablePath">次のサブシーンのアドレスパス</param>
        public void ChangeNextSubScene(string nextSubSceneAddressablePath)
        {
            _clientSubSceneInfo.isFinished = true;
            _clientSubSceneInfo.nextSubSceneAddressablePath = nextSubSceneAddressablePath;
        }
    }
}
