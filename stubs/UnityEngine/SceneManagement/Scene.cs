// Stand-in for UnityEngine.SceneManagement's Scene, LoadSceneMode, LoadSceneParameters and
// UnloadSceneOptions. A Scene is a handle into the engine's scene registry (SceneRegistry).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    [Flags] public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    [Serializable]
    public partial struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        internal SceneData Data => SceneRegistry.Get(_handle);

        public int handle => _handle;
        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.isLoaded;
        public bool IsValid() => Data != null;
        /// <summary>
        /// An invalid scene gives an empty array here and an empty list in the overload below,
        /// whereas Unity throws an ArgumentException when the scene is not loaded. In this stub, a
        /// valid but unloaded scene still lists its roots.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Data?.Roots().ToArray() ?? Array.Empty<GameObject>();
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (Data != null) rootGameObjects.AddRange(Data.Roots());
        }

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object other) => other is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    /// <summary>Engine-side record of a scene: its name, whether it is loaded and whether its objects are awake.</summary>
    internal sealed class SceneData
    {
        internal int handle;
        internal string name, path, key;
        internal int buildIndex = -1;
        internal bool isLoaded;
        internal bool woken;
        internal List<GameObject> Roots()
        {
            var l = new List<GameObject>();
            foreach (var go in Lifecycle.s_objects)
                if (go._scene == this && go.transform._parent == null && Object.IsAlive(go)) l.Add(go);
            return l;
        }
    }
}
