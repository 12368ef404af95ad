// Stand-in for UnityEngine.GameObject: components, active state (self and in hierarchy), tag, layer,
// the scene it lives in, GetComponent(s)[InChildren|InParent] with Unity's inactive rules, Find by name
// and by tag.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal SceneData _scene;
        private Transform _transform;
        private string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneRegistry.SceneForNewObject();
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Attach(this);
            _components.Add(_transform);
            Lifecycle.Register(this);
            if (components != null)
                foreach (var t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted, and null or empty becomes "Untagged". Unity rejects tags that
        /// are not defined.
        /// </summary>
        public string tag { get => _tag; set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// Any int is stored, while Unity only accepts layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => _scene != null ? new Scene(_scene.handle) : default;
        /// <summary>
        /// Plain string comparison, while Unity logs an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        internal bool IsInLiveScene => _scene != null && _scene.isLoaded && _scene.woken;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Lifecycle.Reconcile(this);
        }

        internal void ReplaceTransform(Transform replacement)
        {
            var old = _transform;
            replacement.Attach(this);
            replacement.CopyFrom(old);
            _components[_components.IndexOf(old)] = replacement;
            _transform = replacement;
            old._destroyed = true;
        }

        internal List<Component> ComponentsSnapshot() => new List<Component>(_components);

        // ---- AddComponent ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (_transform is RectTransform existing) return existing;
                ReplaceTransform(new RectTransform());
                return _transform;
            }
            if (componentType == typeof(Transform)) return _transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            _components.Add(c);
            Lifecycle.ComponentAdded(c);
            return c;
        }

        // ---- GetComponent on this object ----
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(this, typeof(T), results); }

        private static void Collect<T>(GameObject go, Type type, List<T> into)
        {
            foreach (var c in go._components) if (IsAlive(c) && type.IsInstanceOfType(c)) into.Add((T)(object)c);
        }

        // ---- children ----
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>(); WalkChildren(this, type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); WalkChildren(this, typeof(T), includeInactive, results, false); }

        private static bool WalkChildren<T>(GameObject go, Type type, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go._components)
                if (IsAlive(c) && type.IsInstanceOfType(c)) { into.Add((T)(object)c); if (firstOnly) return true; }
            foreach (var child in go._transform.ChildrenSnapshot())
                if (IsAlive(child) && WalkChildren(child.gameObject, type, includeInactive, into, firstOnly)) return true;
            return false;
        }

        // ---- parents ----
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            var l = new List<Component>(); WalkParents(type, includeInactive, l, true); return l.Count > 0 ? l[0] : null;
        }

        private void WalkParents<T>(Type type, bool includeInactive, List<T> into, bool firstOnly)
        {
            for (var t = _transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (IsAlive(c) && type.IsInstanceOfType(c)) { into.Add((T)(object)c); if (firstOnly) return; }
            }
        }

        // ---- messages ----
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool found = false;
            foreach (var c in ComponentsSnapshot())
                if (c is MonoBehaviour mb && IsAlive(mb)) found |= Messages.InvokeByName(mb, methodName, value);
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool path = name.Contains('/');
            foreach (var go in Lifecycle.SceneObjectsSnapshot())
            {
                if (!IsAlive(go) || !go.IsInLiveScene || !go.activeInHierarchy) continue;
                if (!path) { if (go.name == name) return go; continue; }
                var p = name.StartsWith("/") ? name.Substring(1) : name;
                if (name.StartsWith("/") && go._transform.parent != null) continue;
                if (Transform.PathEndsAt(go._transform, p)) return go;
            }
            return null;
        }
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var go in Lifecycle.SceneObjectsSnapshot())
                if (IsAlive(go) && go.IsInLiveScene && go.activeInHierarchy && go._tag == tag) return go;
            return null;
        }
        /// <summary>
        /// A tag that is not defined gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (var go in Lifecycle.SceneObjectsSnapshot())
                if (IsAlive(go) && go.IsInLiveScene && go.activeInHierarchy && go._tag == tag) l.Add(go);
            return l.ToArray();
        }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
}
