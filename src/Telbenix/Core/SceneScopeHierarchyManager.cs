/*
 * Static handoff table that records a parent LifetimeScope for a Scene or a GameObject before that
 * target builds its own scope; SceneScope and ChildScope read it in FindParent. Registering the
 * same key again overwrites the earlier scope. Unregister removes the entry as it returns it, so
 * each entry is used once. Start hooks sceneUnloaded to drop scene entries that were never used,
 * and Stop clears both tables and unhooks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VContainer.Unity;

namespace Telbenix.Core
{
    public static class SceneScopeHierarchyManager
    {
        private static readonly Dictionary<Scene, LifetimeScope> _sceneToParentScope = new();
        /// <summary>
        /// Unloading a scene does not remove GameObject entries; only Unregister or Stop removes
        /// them.
        /// </summary>
        private static readonly Dictionary<GameObject, LifetimeScope> _gameObjectToParentScope = new();

        public static void Start()
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        public static void Stop()
        {
            _gameObjectToParentScope.Clear();
            _sceneToParentScope.Clear();
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        public static void RegisterParentScope(Scene scene, LifetimeScope parentScope)
        {
            _sceneToParentScope[scene] = parentScope;
        }

        /// <summary>
        /// Returns false with parentScope set to null when no entry exists for the scene.
        /// </summary>
        public static bool UnregisterParentScope(Scene scene, out LifetimeScope parentScope)
        {
            return _sceneToParentScope.Remove(scene, out parentScope);
        }

        public static void RegisterParentScope(GameObject gameObject, LifetimeScope parentScope)
        {
            _gameObjectToParentScope[gameObject] = parentScope;
        }

        public static bool UnregisterParentScope(GameObject gameObject, out LifetimeScope parentScope)
        {
            return _gameObjectToParentScope.Remove(gameObject, out parentScope);
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            _sceneToParentScope.Remove(scene);
        }
    }
}
