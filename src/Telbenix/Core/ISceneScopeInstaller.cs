using VContainer;

namespace Telbenix.Core
{
    /// <summary>
    /// What SceneScope calls on every installer under it: register bindings, then hook teardown.
    /// </summary>
    public interface ISceneScopeInstaller
    {
        void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder);

        void RegisterDisposeCallbackInSceneScope(IContainerBuilder sceneScopeContainerBuilder);
    }
}
