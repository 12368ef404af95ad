/*
 * Same container-driven lifecycle as the child-scope variant, but installed by SceneScope.
 * InstallBindingsInSceneScope registers this instance as IInitializable and IStartable so
 * VContainer calls InnerInitialize and InnerStart, and the dispose callback calls InnerDestroy.
 * The installer is virtual; overrides must call it or the lifecycle never starts. The Unity
 * lifecycle methods are emptied, so only the container drives it.
 */
using VContainer;
using VContainer.Unity;
using Object = UnityEngine.Object;

namespace Telbenix.Core
{
    public abstract class ObjectBaseWithSceneScopeInstaller : ObjectBase, ISceneScopeInstaller, IInitializable, IStartable
    {
        // Lifecycle

        public virtual void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            sceneScopeContainerBuilder.RegisterInstance(this, GetType()).As<IInitializable>().As<IStartable>();
        }

        void ISceneScopeInstaller.RegisterDisposeCallbackInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            sceneScopeContainerBuilder.RegisterDisposeCallback(_ =>
            {
                InnerDestroy();
            });
        }

        void IInitializable.Initialize()
        {
            InnerInitialize();
        }

        void IStartable.Start()
        {
            InnerStart();
        }

        protected override void Awake()
        {
        }

        protected override void Start()
        {
        }

        protected override void OnDestroy()
        {
        }
    }
}
