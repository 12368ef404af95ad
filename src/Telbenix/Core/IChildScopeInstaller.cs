using VContainer;

namespace Telbenix.Core
{
    /// <summary>
    /// What ChildScope calls on every installer under it: register bindings, then hook teardown.
    /// </summary>
    public interface IChildScopeInstaller
    {
        void InstallBindingsInChildScope(IContainerBuilder childScopeContainerBuilder);

        void RegisterDisposeCallbackInChildScope(IContainerBuilder childScopeContainerBuilder);
    }
}
