// Stand-in for Unity's script messaging: finds a message method (Awake, Update, ...) on the most-derived
// declaration of a script type, private or not, caches it per type and calls it, logging any exception
// as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        /// <summary>The message method with the given name and no parameters (or one bool for pause/focus).</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    foreach (var mi in t.GetMethods(Flags))
                    {
                        if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                        var ps = mi.GetParameters();
                        if (ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType == typeof(bool))) { m = mi; break; }
                    }
                    if (m != null) break;
                }
                s_cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the message if the type declares it; exceptions are logged, not thrown.</summary>
        internal static object Call(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 1 ? new object[] { arg ?? false } : null, null);
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>Calls a method by name with no or one argument (Invoke, SendMessage, StartCoroutine(string)).</summary>
        internal static object CallByName(Object target, string name, object arg, out bool found)
        {
            found = false;
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(Flags))
                {
                    if (mi.Name != name) continue;
                    var ps = mi.GetParameters();
                    if (ps.Length == 0 && arg == null)
                    { found = true; return mi.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
                    if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg)))
                    { found = true; return mi.Invoke(target, BindingFlags.DoNotWrapExceptions, null, new[] { arg }, null); }
                }
            }
            return null;
        }

        internal static bool InvokeByName(Object target, string name, object arg)
        {
            try { CallByName(target, name, arg, out bool found); return found; }
            catch (Exception e) { Debug.LogException(e); return true; }
        }

        /// <summary>[DefaultExecutionOrder] of a script type (0 when absent).</summary>
        internal static int Order(Type type)
        {
            lock (s_order)
            {
                if (s_order.TryGetValue(type, out var o)) return o;
                var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                return s_order[type] = a?.order ?? 0;
            }
        }
    }
}
