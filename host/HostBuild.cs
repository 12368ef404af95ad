// Helpers for the scene builders in host/: what the editor does when a scene file is loaded -
// objects in a hierarchy, and serialized fields (private [SerializeField] ones included) set by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class HostBuild
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A new object under parent (or a root); with ui it gets a RectTransform.</summary>
    public static GameObject Child(Transform parent, string name, bool ui = false)
    {
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>Sets a field by name on target or its base types; arrays and lists are filled from any sequence.</summary>
    public static T Set<T>(this T target, string field, object value)
    {
        FieldInfo f = null;
        for (var t = target.GetType(); t != null && f == null; t = t.BaseType)
            f = t.GetField(field, Flags | BindingFlags.DeclaredOnly);
        if (f == null) throw new ArgumentException($"{target.GetType().Name} has no field '{field}'");
        f.SetValue(target, Convert(value, f.FieldType));
        return target;
    }

    private static object Convert(object value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        if (value is Component c && typeof(GameObject) == type) return c.gameObject;
        if (value is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
        if (value is IEnumerable seq && (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))))
        {
            var et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
            foreach (var e in seq) list.Add(Convert(e, et));
            if (!type.IsArray) return list;
            var arr = Array.CreateInstance(et, list.Count);
            list.CopyTo(arr, 0);
            return arr;
        }
        if (type.IsEnum && value is string s) return Enum.Parse(type, s);
        return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}
