/*
 * A VContainer LifetimeScope that builds a child container from the IChildScopeInstaller
 * components on its GameObject and active descendants. FindParent takes the parent scope
 * registered for this GameObject in SceneScopeHierarchyManager and removes that entry in the same
 * step, so each registration is used once; with no entry it returns null. Configure has every
 * installer add bindings in order, then registers their dispose callbacks from last to first. A
 * final callback empties the auto-inject list when the container is disposed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// A lower execution order runs earlier, so this Awake follows SceneScope's (MinValue + 100)
    /// and precedes ordinary scripts.
    /// </summary>
    [DefaultExecutionOrder(int.MinValue + 200)]
    public sealed class ChildScope : LifetimeScope
    {
        protected override LifetimeScope? FindParent()
        {
            return SceneScopeHierarchyManager.UnregisterParentScope(gameObject, out var parentScope) ? parentScope : null;
        }
        
        protected override void Configure(IContainerBuilder childScopeContainerBuilder)
        {
            // Auto Inject
            autoInjectGameObjects.Add(gameObject);
            
            // The pooled list goes back to the pool when the using block ends; both loops finish
            // inside it, so nothing keeps the list afterwards.
            using (CollectionPool<List<IChildScopeInstaller>, IChildScopeInstaller>.Get(out var childScopeInstallerList))
            {
                // Install Bindings In Child Scope
                GetComponentsInChildren(childScopeInstallerList);
                
                for (var index = 0; index < childScopeInstallerList.Count; index++)
                {
                    var childScopeInstaller = childScopeInstallerList[index];
                    childScopeInstaller.InstallBindingsInChildScope(childScopeContainerBuilder);
                }

                // Register Dispose Callback In Child Scope
                for (var index = childScopeInstallerList.Count - 1; index >= 0; index--)
                {
                    var childScopeInstaller = childScopeInstallerList[index];
                    childScopeInstaller.RegisterDisposeCallbackInChildScope(childScopeContainerBuilder);
                }
                
                // Dispose
                childScopeContainerBuilder.RegisterDisposeCallback(_ =>
                {
                    // Auto Inject
                    autoInjectGameObjects.Clear();
                });
            }
        }
    }
}
