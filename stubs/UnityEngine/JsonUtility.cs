// Stand-in for UnityEngine.JsonUtility on Newtonsoft.Json, with Unity's field rules: public fields and
// [SerializeField] non-public fields (never properties, never [NonSerialized]); nested values only of
// serializable kinds ([Serializable] classes/structs, primitives, enums as numbers, strings, arrays and
// List<T>; no dictionaries); a null string is written as "" and a null nested class as its defaults;
// engine objects as {"instanceID":n}. Reading fills the same fields and leaves the others untouched.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj.GetType().IsPrimitive || obj is string || obj is IList) return "{}";
            // prettyPrint uses Newtonsoft's Indented formatting, which indents by two spaces,
            // while Unity's pretty-printed output indents by four, so the text differs even when
            // the fields match.
            return WriteObject(obj, 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            // Malformed text makes JToken.Parse throw Newtonsoft's JsonReaderException, which is
            // not an ArgumentException, whereas Unity reports a JSON parse error as an
            // ArgumentException; a catch written for Unity's exception does not catch this one.
            var root = ParseObject(json);
            return Read(root, Create(type));
        }

        /// <summary>The top-level JSON object; anything else (an array, a number ...) is refused as Unity refuses it.</summary>
        private static JObject ParseObject(string json)
            => JToken.Parse(json) as JObject ?? throw new ArgumentException("JSON must represent an object type.");

        private static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour)
                 && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    yield return f;
                }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && ElementOk(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return ElementOk(t.GetGenericArguments()[0]);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
        private static bool ElementOk(Type e) => !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && Serializable(e);

        private static JObject WriteObject(object obj, int depth)
        {
            var o = new JObject();
            foreach (var f in Fields(obj.GetType())) o[f.Name] = WriteValue(f.GetValue(obj), f.FieldType, depth + 1);
            return o;
        }

        private static JToken WriteValue(object v, Type t, int depth)
        {
            if (t == typeof(string)) return new JValue((string)v ?? "");
            if (t.IsEnum) return new JValue(Convert.ToInt64(v));
            if (t.IsPrimitive) return new JValue(v);
            if (typeof(Object).IsAssignableFrom(t)) return new JObject { ["instanceID"] = v is Object uo && uo ? uo.GetInstanceID() : 0 };
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var a = new JArray();
                if (v != null) foreach (var e in (IEnumerable)v) a.Add(WriteValue(e, et, depth));
                return a;
            }
            if (depth > 10) return new JObject();
            return WriteObject(v ?? Create(t), depth);
        }

        private static object Read(JObject json, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!json.TryGetValue(f.Name, out var token)) continue;
                f.SetValue(target, ReadValue(token, f.FieldType, f.GetValue(target)));
            }
            return target;
        }

        private static object ReadValue(JToken token, Type t, object existing)
        {
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            if (t == typeof(string)) return token.Type == JTokenType.Null ? existing : token.Type is JTokenType.Object or JTokenType.Array ? existing : (string)token;
            if (t.IsEnum) return token.Type is JTokenType.Integer or JTokenType.Float ? Enum.ToObject(t, token.ToObject<long>()) : existing;
            if (t.IsPrimitive)
            {
                try { return token.ToObject(t); } catch (Exception) { return existing; }
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (token is not JArray arr) return existing;
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var e in arr) list.Add(ReadValue(e, et, et.IsValueType ? Activator.CreateInstance(et) : (et == typeof(string) ? "" : null)));
                if (!t.IsArray) return list;
                var result = Array.CreateInstance(et, list.Count);
                list.CopyTo(result, 0);
                return result;
            }
            if (token is not JObject jo) return existing;
            return Read(jo, existing ?? Create(t));
        }
    }
}
