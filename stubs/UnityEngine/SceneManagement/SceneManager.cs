// Stand-in for UnityEngine.SceneManagement.SceneManager: scene loads and unloads queued and run by the
// frame loop (a load builds the scene, then activates it once allowSceneActivation is true; later loads
// wait behind one held back, as Unity's do), the active scene, and the sceneLoaded/sceneUnloaded/
// activeSceneChanged events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void RaiseLoaded(Scene s, LoadSceneMode m) { try { sceneLoaded?.Invoke(s, m); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseUnloaded(Scene s) { try { sceneUnloaded?.Invoke(s); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseActiveChanged(Scene a, Scene b) { try { activeSceneChanged?.Invoke(a, b); } catch (Exception e) { Debug.LogException(e); } }

        public static int sceneCount { get { int n = 0; foreach (var _ in SceneRegistry.Loaded()) n++; return n; } }
        public static Scene GetActiveScene() => SceneRegistry.s_active != null ? new Scene(SceneRegistry.s_active.handle) : default;
        public static Scene GetSceneAt(int index)
        {
            int i = 0;
            foreach (var s in SceneRegistry.Loaded()) if (i++ == index) return new Scene(s.handle);
            throw new ArgumentException("Invalid index");
        }

        // ---- loading ----
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);

        private static AsyncOperation Queue(string key, LoadSceneMode mode)
        {
            if (!SceneRegistry.HasBuilder(key))
            {
                Debug.LogError($"Scene '{key}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new SceneOp { key = key, mode = mode, operation = new AsyncOperation() };
            SceneOps.Enqueue(op);
            return op.operation;
        }

        internal static void ResetStatics() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }
    }

    /// <summary>A queued load or unload; Addressables' scene loads use the same queue.</summary>
    internal sealed class SceneOp
    {
        internal string key;
        internal LoadSceneMode mode;
        internal SceneData unload;
        internal AsyncOperation operation;
        internal SceneData built;
        internal Action<SceneData> onBuilt; // called once the scene is built, before activation
        internal Action<SceneData> onActivated;
    }

    internal static class SceneOps
    {
        private static readonly List<SceneOp> s_queue = new List<SceneOp>();

        internal static void Enqueue(SceneOp op) => s_queue.Add(op);
        internal static void Reset() => s_queue.Clear();

        /// <summary>Advances the queue by one frame: finishes what it can, stops at a load held back.</summary>
        internal static void Tick()
        {
            bool held = false;
            for (int i = 0; i < s_queue.Count; i++)
            {
                var op = s_queue[i];
                if (op.unload != null)
                {
                    s_queue.RemoveAt(i);
                    s_queue.RemoveAll(o => o.built == op.unload);
                    SceneRegistry.Unload(op.unload);
                    op.operation.MarkDone();
                    i = -1; held = false;
                    continue;
                }
                if (held) continue;
                if (op.built == null)
                {
                    op.built = SceneRegistry.Build(op.key);
                    op.operation.SetProgress(0.9f);
                    op.onBuilt?.Invoke(op.built);
                }
                if (!op.operation.allowSceneActivation) { held = true; continue; }
                s_queue.Remove(op); i--;
                SceneRegistry.Activate(op.built, op.mode);
                op.onActivated?.Invoke(op.built);
                op.operation.MarkDone();
            }
        }
    }
}
