// Stand-in for Unity's object lifecycle: the registry of live GameObjects and scripts, Awake/OnEnable/
// OnDisable/OnDestroy as objects become active, inactive or destroyed (hierarchy order, then
// [DefaultExecutionOrder]), deferred Destroy at the end of the frame, and the per-frame phases
// (Start, Update, Invoke, coroutines, LateUpdate, end of frame) that Engine.Frame runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Component> s_scripts = new List<Component>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly List<ScriptableObject> s_scriptables = new List<ScriptableObject>();
        private static List<Component> s_sorted;

        internal static MainThreadContext Context;
        internal static int LoopThreadId = -1;
        internal static bool IsLoopThread => Thread.CurrentThread.ManagedThreadId == LoopThreadId;

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static GameObject[] SceneObjectsSnapshot() => s_objects.ToArray();

        internal static void AddQuietly(Component c) { s_scripts.Add(c); s_sorted = null; }

        internal static void ComponentAdded(Component c)
        {
            s_scripts.Add(c);
            s_sorted = null;
            Reconcile(c);
        }

        // ---- activation ----
        private static bool ShouldBeAwake(Component c)
            => Object.IsAlive(c) && Object.IsAlive(c._gameObject) && c._gameObject._scene != null && c._gameObject._scene.woken
               && c._gameObject.activeInHierarchy;
        private static bool ShouldBeEnabled(Component c) => ShouldBeAwake(c) && c.IsEnabledSelf;

        internal static void Reconcile(Component c) => Process(new List<Component> { c });
        internal static void Reconcile(GameObject go)
        {
            var list = new List<Component>();
            CollectHierarchy(go, list);
            Process(list);
        }
        internal static void CollectHierarchy(GameObject go, List<Component> into)
        {
            into.AddRange(go._components);
            foreach (var child in go.transform._children) CollectHierarchy(child.gameObject, into);
        }

        internal static void Process(List<Component> comps)
        {
            foreach (var c in comps)
            {
                if (c._enableCalled && !ShouldBeEnabled(c))
                {
                    c._enableCalled = false;
                    Messages.Call(c, "OnDisable");
                }
                if (c is MonoBehaviour mb && mb._coroutines.Count > 0 && !(Object.IsAlive(c._gameObject) && c._gameObject.activeInHierarchy))
                    mb.StopAllCoroutines();
            }
            var wake = new List<Component>();
            foreach (var c in comps)
                if ((!c._awoken && ShouldBeAwake(c)) || (!c._enableCalled && ShouldBeEnabled(c))) wake.Add(c);
            if (wake.Count == 0) return;
            StableSortByOrder(wake);
            foreach (var c in wake)
            {
                if (!c._awoken && ShouldBeAwake(c)) { c._awoken = true; Messages.Call(c, "Awake"); }
                if (!c._enableCalled && ShouldBeEnabled(c)) { c._enableCalled = true; Messages.Call(c, "OnEnable"); }
            }
        }

        private static void StableSortByOrder(List<Component> list)
        {
            var keyed = new List<(int order, int index, Component c)>(list.Count);
            for (int i = 0; i < list.Count; i++) keyed.Add((Messages.Order(list[i].GetType()), i, list[i]));
            // Ties keep their list order, so scripts with the same [DefaultExecutionOrder] value
            // always run in hierarchy or registration order. Unity promises no order between such
            // scripts. This stub also reads only the attribute, through Messages.Order, and
            // ignores any order set in the project's Script Execution Order settings, which Unity
            // applies.
            keyed.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.index.CompareTo(b.index));
            for (int i = 0; i < list.Count; i++) list[i] = keyed[i].c;
        }

        internal static void TrackScriptable(ScriptableObject so) => s_scriptables.Add(so);

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            foreach (var p in s_pendingDestroy) if (ReferenceEquals(p.obj, obj)) return;
            s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));
            if (obj is Component c) c._destroyPending = true;
        }

        internal static void ProcessPendingDestroys()
        {
            if (s_pendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
                if (s_pendingDestroy[i].due <= Time.time) { due.Insert(0, s_pendingDestroy[i].obj); s_pendingDestroy.RemoveAt(i); }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                // In this stub, a Transform that reaches DestroyNow destroys its whole GameObject.
                // Unity refuses to destroy a Transform and logs an error instead, as
                // ScheduleDestroy above does for the delayed path.
                case Transform t: DestroyGameObject(t.gameObject); break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    Messages.Call(so, "OnDisable");
                    Messages.Call(so, "OnDestroy");
                    so._destroyed = true;
                    s_scriptables.Remove(so);
                    break;
                default: obj._destroyed = true; break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c._enableCalled) { c._enableCalled = false; Messages.Call(c, "OnDisable"); }
            Silence(c);
            if (c._awoken) Messages.Call(c, "OnDestroy");
            c._destroyed = true;
            c._gameObject?._components.Remove(c);
            s_scripts.Remove(c);
            s_sorted = null;
        }

        private static void Silence(Component c)
        {
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
        }

        private static void DestroyGameObject(GameObject go)
        {
            var gos = new List<GameObject>();
            CollectObjects(go, gos);
            var comps = new List<Component>();
            foreach (var g in gos) comps.AddRange(g._components);
            foreach (var c in comps)
                if (c._enableCalled) { c._enableCalled = false; Messages.Call(c, "OnDisable"); }
            foreach (var c in comps) Silence(c);
            foreach (var c in comps)
                if (c._awoken && !c._destroyed) Messages.Call(c, "OnDestroy");
            go.transform._parent?._children.Remove(go.transform);
            foreach (var c in comps) { c._destroyed = true; s_scripts.Remove(c); }
            foreach (var g in gos) { g._destroyed = true; s_objects.Remove(g); }
            s_sorted = null;
        }
        private static void CollectObjects(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform._children) CollectObjects(child.gameObject, into);
        }

        // ---- frame phases ----
        private static List<Component> Sorted()
        {
            if (s_sorted != null) return s_sorted;
            var l = new List<Component>(s_scripts);
            StableSortByOrder(l);
            return s_sorted = l;
        }

        private static bool Runs(Component c) => c._enableCalled && !c._destroyed;

        internal static void RunStarts()
        {
            foreach (var c in Sorted().ToArray())
            {
                if (c._started || !Runs(c)) continue;
                c._started = true;
                var r = Messages.Call(c, "Start");
                if (r is IEnumerator e && c is MonoBehaviour mb && Runs(mb)) mb.StartCoroutine(e);
            }
        }

        internal static void RunMessage(string name)
        {
            foreach (var c in Sorted().ToArray())
                if (c._started && Runs(c) && Messages.Has(c, name)) Messages.Call(c, name);
        }

        internal static bool AnyDeclares(string name)
        {
            foreach (var c in s_scripts) if (Runs(c) && Messages.Has(c, name)) return true;
            return false;
        }

        internal static void Broadcast(string name, object arg = null)
        {
            foreach (var c in Sorted().ToArray())
                if (Runs(c) && Messages.Has(c, name)) Messages.Call(c, name, arg);
        }

        internal static void RunInvokes()
        {
            foreach (var c in Sorted().ToArray())
            {
                if (c is not MonoBehaviour mb || mb._invokes.Count == 0 || mb._destroyed) continue;
                foreach (var inv in mb._invokes.ToArray())
                {
                    if (inv.due > Time.time || !mb._invokes.Contains(inv)) continue;
                    if (inv.rate < 0f) mb._invokes.Remove(inv);
                    else inv.due += Math.Max(inv.rate, 0f);
                    if (!Object.IsAlive(mb)) break;
                    if (!Messages.InvokeByName(mb, inv.method, null))
                        Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{inv.method} couldn't be called.");
                }
            }
        }

        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.done) continue;
                if (endOfFrame ? co.WaitsForEndOfFrame : co.Ready()) co.Step();
            }
        }

        internal static void Clear()
        {
            foreach (var go in s_objects.ToArray())
                if (Object.IsAlive(go) && go.transform._parent == null)
                {
                    try { DestroyGameObject(go); } catch (Exception e) { Debug.LogException(e); }
                }
            foreach (var so in s_scriptables.ToArray()) DestroyNow(so);
            s_objects.Clear(); s_scripts.Clear(); s_coroutines.Clear(); s_pendingDestroy.Clear(); s_scriptables.Clear();
            s_sorted = null;
        }
    }
}
