// Stand-in for Unity's Instantiate: copies an object tree (GameObjects, their components, children) or a
// single component/ScriptableObject. Script fields are copied by Unity's serialization rules (public or
// [SerializeField], serializable types, or [OdinSerialize] of any type; references into the copied tree
// point at the copies); stand-in components copy all their own fields. The copy wakes at once if it lands active in a running scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? place)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                var m = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CopyFields(so, copy, m);
                copy.name = so.name + "(Clone)";
                Lifecycle.TrackScriptable(copy);
                Messages.Call(copy, "Awake");
                Messages.Call(copy, "OnEnable");
                return copy;
            }
            GameObject srcGo = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var target = parent != null ? parent.gameObject._scene : SceneRegistry.SceneForNewObject();
            var clone = CloneTree(srcGo, target, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component sc && pair.Value is Component dc && sc is not Transform) CopyFields(sc, dc, map);
            var t = clone.transform;
            if (parent != null)
            {
                t._parent = parent; parent._children.Add(t);
                if (worldSpace) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
            }
            if (place.HasValue) { t.position = place.Value.pos; t.rotation = place.Value.rot; }
            Lifecycle.Reconcile(clone);
            return original is GameObject ? clone : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, SceneData scene, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            go._scene = scene;
            go._activeSelf = src._activeSelf;
            go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
            map[src] = go;
            if (src.transform is RectTransform) go.ReplaceTransform(new RectTransform());
            var t = go.transform;
            CopyTransform(src.transform, t);
            map[src.transform] = t;
            foreach (var c in src._components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                go._components.Add(copy);
                Lifecycle.AddQuietly(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                var cc = CloneTree(child.gameObject, scene, map);
                cc.transform._parent = t; t._children.Add(cc.transform);
            }
            return go;
        }

        private static void CopyTransform(Transform s, Transform d)
        {
            if (s is RectTransform sr && d is RectTransform dr)
            {
                dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot;
                dr.sizeDelta = sr.sizeDelta; dr.anchoredPosition3D = sr.anchoredPosition3D;
            }
            else d._localPosition = s._localPosition;
            d._localRotation = s._localRotation; d._localScale = s._localScale;
        }

        private static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
                 && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool standIn = IsStandIn(t);
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsLiteral) continue;
                    bool odin = IsOdinSerialized(f);
                    if (f.IsInitOnly && !odin) continue;
                    if (!odin && (standIn ? !IsStandInCopyable(f) : !IsSerialized(f))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, standIn || odin, 0));
                }
            }
        }

        /// <summary>Fields (or auto-properties) marked [OdinSerialize]: Odin serializes them whatever their type or access.</summary>
        private static bool IsOdinSerialized(FieldInfo f)
        {
            foreach (var a in f.GetCustomAttributes(true)) if (a.GetType().Name == "OdinSerializeAttribute") return true;
            if (f.Name.StartsWith("<") && f.Name.Contains(">k__BackingField"))
            {
                var p = f.DeclaringType.GetProperty(f.Name.Substring(1, f.Name.IndexOf('>') - 1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) foreach (var a in p.GetCustomAttributes(true)) if (a.GetType().Name == "OdinSerializeAttribute") return true;
            }
            return false;
        }

        private static bool IsStandInCopyable(FieldInfo f)
            => !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.IsDefined(typeof(NonSerializedAttribute));

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (f.IsDefined(typeof(CompilerGeneratedAttribute)) && !f.IsDefined(typeof(SerializeField))) return false;
            // A [SerializeReference] field still has to pass IsSerializableType here, so one typed
            // as an interface or abstract class is skipped, and each field gets its own copy;
            // Unity serializes such fields for any non-Object reference type and keeps a value
            // shared by several of them shared in the clone.
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) && !f.IsDefined(typeof(SerializeReference))) return false;
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || IsStandIn(t);
        }

        private static object CopyValue(object v, Dictionary<object, object> map, bool standIn, int depth)
        {
            // A null held in a plain serialized field of a [Serializable] class type stays null
            // here; Unity's serializer keeps no null for such fields, so in Unity the clone gets a
            // new default instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Delegate) return null;
            if (depth > 10) return null;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, standIn, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(CopyValue(e, map, standIn, depth + 1));
                return list;
            }
            if (v is IDictionary dict && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) && standIn)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, map, standIn, depth + 1)] = CopyValue(e.Value, map, standIn, depth + 1);
                return copy;
            }
            // A struct is returned as it is, without walking its fields, so an Object reference
            // inside it is not redirected into the copied tree and a class it holds stays shared;
            // Unity's copy remaps and deep-copies the serialized fields of [Serializable] structs
            // too.
            if (t.IsValueType) return v;
            if (t.Assembly == typeof(object).Assembly) return standIn ? v : null;
            if (t.IsDefined(typeof(SerializableAttribute), false) || IsStandIn(t))
            {
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { copy = RuntimeHelpers.GetUninitializedObject(t); }
                for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(Flags))
                    {
                        if (f.IsLiteral) continue;
                        bool si = IsStandIn(bt);
                        if (si ? !IsStandInCopyable(f) : !IsSerialized(f)) continue;
                        f.SetValue(copy, CopyValue(f.GetValue(v), map, si, depth + 1));
                    }
                return copy;
            }
            return standIn ? v : null;
        }
    }
}
