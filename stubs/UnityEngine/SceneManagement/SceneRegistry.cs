// Stand-in for Unity's scene loading: the registry of loaded scenes, the builders the host registers per
// scene name or Addressables key (a builder creates the scene's objects in code), loading (run the
// builder with new objects landing in the scene), activation (wake the scene's objects: Awake/OnEnable
// in hierarchy order honouring [DefaultExecutionOrder]) and unloading (destroy them).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    internal static class SceneRegistry
    {
        private static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        private static readonly List<string> s_buildOrder = new List<string>();
        internal static readonly List<SceneData> s_scenes = new List<SceneData>();
        private static readonly Dictionary<int, SceneData> s_byHandle = new Dictionary<int, SceneData>();
        private static int s_nextHandle;
        internal static SceneData s_active;
        private static SceneData s_dontDestroy;
        private static SceneData s_building, s_untitled;
        private static readonly SceneData s_assets = new SceneData { handle = 0, name = null };

        internal static SceneData Get(int handle) => handle != 0 && s_byHandle.TryGetValue(handle, out var d) ? d : null;

        internal static void Reset()
        {
            s_builders.Clear(); s_buildOrder.Clear(); s_scenes.Clear(); s_byHandle.Clear();
            s_building = null; s_dontDestroy = null;
            s_active = s_untitled = Create("Untitled", null);
            s_active.isLoaded = true; s_active.woken = true;
        }

        internal static void Register(string key, Action builder)
        {
            if (!s_builders.ContainsKey(key)) s_buildOrder.Add(key);
            s_builders[key] = builder;
        }

        internal static bool HasBuilder(string key) => key != null && Resolve(key) != null;
        private static string Resolve(string key)
        {
            if (key == null) return null;
            if (s_builders.ContainsKey(key)) return key;
            foreach (var k in s_buildOrder)
                if (Path.GetFileNameWithoutExtension(k) == key || Path.GetFileNameWithoutExtension(key) == k) return k;
            return null;
        }

        private static SceneData Create(string name, string key)
        {
            var d = new SceneData { handle = ++s_nextHandle, name = name, key = key };
            // For a key that is not a .unity path the path is made from the scene name, where
            // Unity reports each scene's own asset path.
            d.path = key != null && key.EndsWith(".unity") ? key : $"Assets/Scenes/{name}.unity";
            // The build index is the key's place in registration order here, where Unity takes it
            // from the scenes listed in the build settings.
            d.buildIndex = key != null ? s_buildOrder.IndexOf(key) : -1;
            s_scenes.Add(d); s_byHandle[d.handle] = d;
            return d;
        }

        /// <summary>The scene a new GameObject lands in: the one being built, else the active one.</summary>
        internal static SceneData SceneForNewObject() => s_building ?? s_active;

        /// <summary>Builds the scene registered under key: its objects exist but sleep until Activate.</summary>
        internal static SceneData Build(string key)
        {
            var resolved = Resolve(key);
            if (resolved == null) return null;
            Engine.BeforeFirstScene();
            var d = Create(Path.GetFileNameWithoutExtension(resolved), resolved);
            var previous = s_building;
            s_building = d;
            try { s_builders[resolved](); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_building = previous; }
            return d;
        }

        /// <summary>Builds a prefab-like object tree outside every scene: never woken, never found.</summary>
        internal static GameObject BuildAsset(Func<GameObject> build)
        {
            var previous = s_building;
            s_building = s_assets;
            try { return build(); }
            finally { s_building = previous; }
        }

        /// <summary>Marks a built scene loaded and wakes it; Single mode first unloads the other scenes.</summary>
        internal static void Activate(SceneData d, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var other in s_scenes.ToArray())
                    if (other != d && other != s_dontDestroy && other.isLoaded) Unload(other);
            }
            d.isLoaded = true;
            d.woken = true;
            var comps = new List<Component>();
            foreach (var root in d.Roots()) Lifecycle.CollectHierarchy(root, comps);
            Lifecycle.Process(comps);
            if (mode == LoadSceneMode.Single || s_active == null || !s_active.isLoaded)
            {
                Time.s_levelLoadTime = Time.time;
                SetActive(d);
            }
            SceneManager.RaiseLoaded(new Scene(d.handle), mode);
            Engine.AfterFirstScene();
        }

        internal static void SetActive(SceneData d)
        {
            var old = s_active;
            s_active = d;
            if (old != d) SceneManager.RaiseActiveChanged(old != null ? new Scene(old.handle) : default, new Scene(d.handle));
        }

        internal static void Unload(SceneData d)
        {
            if (d == null || !s_byHandle.ContainsKey(d.handle)) return;
            foreach (var root in d.Roots()) Lifecycle.DestroyNow(root);
            bool raise = d.isLoaded && d != s_untitled;
            d.isLoaded = false;
            s_scenes.Remove(d);
            if (s_active == d)
            {
                SceneData next = null;
                foreach (var s in s_scenes) if (s.isLoaded && s != s_dontDestroy) { next = s; break; }
                // Unloading the last loaded scene leaves no active scene here, whereas Unity
                // refuses to unload the last loaded scene.
                if (next != null) SetActive(next); else s_active = null;
            }
            if (raise) SceneManager.RaiseUnloaded(new Scene(d.handle));
            s_byHandle.Remove(d.handle);
        }

        internal static IEnumerable<SceneData> Loaded()
        {
            foreach (var s in s_scenes) if (s.isLoaded && s != s_dontDestroy) yield return s;
        }

        internal static void MoveToDontDestroy(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Object.IsAlive(go)) return;
            if (go.transform._parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            if (s_dontDestroy == null)
            {
                s_dontDestroy = new SceneData { handle = ++s_nextHandle, name = "DontDestroyOnLoad", isLoaded = true, woken = true };
                s_scenes.Add(s_dontDestroy); s_byHandle[s_dontDestroy.handle] = s_dontDestroy;
            }
            MoveHierarchy(go, s_dontDestroy);
        }

        internal static void MoveHierarchy(GameObject go, SceneData scene)
        {
            if (go._scene == scene) return;
            go._scene = scene;
            foreach (var c in go.transform._children) MoveHierarchy(c.gameObject, scene);
        }

        internal static int RootIndex(GameObject go) => go._scene?.Roots().IndexOf(go) ?? 0;
    }
}
