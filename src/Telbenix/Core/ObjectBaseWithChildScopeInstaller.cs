/*
 * Runs the ObjectBase lifecycle from a child VContainer scope instead of Unity messages.
 * ChildScope calls InstallBindingsInChildScope, which registers this instance as IInitializable
 * and IStartable, so the container calls Initialize and Start, and these forward to
 * InnerInitialize and InnerStart. The dispose callback calls InnerDestroy. The Unity Awake, Start
 * and OnDestroy overrides are empty, so the sequence does not run twice.
 */
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    public abstract class ObjectBaseWithChildScopeInstaller : ObjectBase, IChildScopeInstaller, IInitializable, IStartable
    {
        // Lifecycle
        
        public void InstallBindingsInChildScope(IContainerBuilder childScopeContainerBuilder)
        {
            childScopeContainerBuilder.RegisterInstance(this, GetType()).As<IInitializable>().As<IStartable>();
        }

        void IChildScopeInstaller.RegisterDisposeCallbackInChildScope(IContainerBuilder childScopeContainerBuilder)
        {
            childScopeContainerBuilder.RegisterDisposeCallback(_ =>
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
