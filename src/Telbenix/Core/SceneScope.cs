/*
 * Scene-level VContainer LifetimeScope. FindParent uses a parent scope registered for this
 * GameObject's scene in SceneScopeHierarchyManager and removes that entry while reading it,
 * returning null if there is none. Configure has every ISceneScopeInstaller on this GameObject and
 * its active descendants (such as SceneBase, ServiceBase and ObjectBaseWithSceneScopeInstaller
 * subclasses) add bindings, then registers their dispose callbacks from last to first. A final
 * callback clears the auto-inject list when the container is disposed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// MinValue + 100 runs this Awake before ChildScope (MinValue + 200) and before ordinary
    /// scripts.
    /// </summary>
    [DefaultExecutionOrder(int.MinValue + 100)]
    public sealed class SceneScope : LifetimeScope
    {
        protected override LifetimeScope? FindParent()
        {
            return SceneScopeHierarchyManager.UnregisterParentScope(gameObject.scene, out var parentScope) ? parentScope : null;
        }
        
        protected override void Configure(IContainerBuilder sceneScopeContainerBuilder)
        {
            // Auto Inject
            autoInjectGameObjects.Add(gameObject);
            
            using (CollectionPool<List<ISceneScopeInstaller>, ISceneScopeInstaller>.Get(out var sceneScopeInstallerList))
            {
                // Install Bindings In Scene Scope
                GetComponentsInChildren(sceneScopeInstallerList);
                
                for (var index = 0; index < sceneScopeInstallerList.Count; index++)
                {
                    var sceneScopeInstaller = sceneScopeInstallerList[index];
                    sceneScopeInstaller.InstallBindingsInSceneScope(sceneScopeContainerBuilder);
                }
                
                // Register Dispose Callback In Scene Scope
                for (var index = sceneScopeInstallerList.Count - 1; index >= 0; index--)
                {
                    var sceneScopeInstaller = sceneScopeInstallerList[index];
                    sceneScopeInstaller.RegisterDisposeCallbackInSceneScope(sceneScopeContainerBuilder);
                }
                
                // Dispose
                sceneScopeContainerBuilder.RegisterDisposeCallback(_ =>
                {
                    // Auto Inject
                    autoInjectGameObjects.Clear();
                });
            }
        }
    }
}
