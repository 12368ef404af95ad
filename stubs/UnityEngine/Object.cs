// Stand-in for UnityEngine.Object: the base of every engine object, with Unity's null rules
// (a destroyed object compares equal to null and converts to false), names, instance ids,
// Instantiate (deep copy of a built object tree), Destroy/DestroyImmediate and the FindObject* family.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        private static int s_nextId;
        private readonly int _instanceId = System.Threading.Interlocked.Decrement(ref s_nextId);
        private string _name = "";
        internal bool _destroyed;

        /// <summary>
        /// A destroyed object still gives and takes a name here, where Unity throws
        /// MissingReferenceException.
        /// </summary>
        public string name
        {
            get => this is Component c && c._gameObject != null ? c._gameObject.name : _name;
            set { if (this is Component c && c._gameObject != null) c._gameObject.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null), bNull = ReferenceEquals(b, null);
            if (aNull && bNull) return true;
            if (bNull) return a._destroyed;
            if (aNull) return b._destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && _destroyed;
        }
        public override int GetHashCode() => _instanceId;
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, (position, rotation));

        // ---- Destroy ----
        public static void Destroy(Object obj) => Lifecycle.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Lifecycle.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => SceneManagement.SceneRegistry.MoveToDontDestroy(target);

        // ---- Find ----
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in Lifecycle.SceneObjectsSnapshot())
            {
                if (!IsAlive(go) || !go.IsInLiveScene) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (var c in go.ComponentsSnapshot())
                    if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }
        private static Object First(Type type, bool includeInactive) { foreach (var o in FindAll(type, includeInactive)) return o; return null; }
        private static T[] AllOf<T>(bool includeInactive) where T : Object { var r = new List<T>(); foreach (var o in FindAll(typeof(T), includeInactive)) r.Add((T)o); return r.ToArray(); }

        public static T FindAnyObjectByType<T>() where T : Object => (T)First(typeof(T), false);
        public static T FindFirstObjectByType<T>() where T : Object => (T)First(typeof(T), false);
        public static T[] FindObjectsOfType<T>() where T : Object => AllOf<T>(false);
    }
}
