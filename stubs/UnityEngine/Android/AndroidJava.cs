// Stand-in for UnityEngine's AndroidJavaObject, AndroidJavaClass, AndroidJNIHelper and AndroidJavaException:
// no Java VM here, so each Java class name is dispatched to a C# stand-in plug-in type marked
// [AndroidJavaStandIn("java.class.Name")] (any loaded assembly) or registered with AndroidJavaStandIn.Register.
// Call/Get reach the stand-in object's public methods/fields/properties by name (and argument count),
// CallStatic/GetStatic the type's static ones; `new AndroidJavaObject(name, args)` constructs the type.
// Results that are not primitives, strings or arrays of them come back wrapped in an AndroidJavaObject;
// GetRawObject gives a handle that AndroidJNIHelper.ConvertFromJNIArray turns back into an array.
// An unknown class or member throws AndroidJavaException, as a missing Java class or method does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class AndroidJavaStandInAttribute : Attribute
    {
        public string ClassName { get; }
        public AndroidJavaStandInAttribute(string className) { ClassName = className; }

        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        private static bool s_scanned;

        /// <summary>Makes type the stand-in for the Java class className (replacing any other).</summary>
        public static void Register(string className, Type type)
        {
            lock (s_types) { Scan(); s_types[className] = type; }
        }

        internal static Type Find(string className)
        {
            lock (s_types)
            {
                Scan();
                return className != null && s_types.TryGetValue(className, out var t) ? t : null;
            }
        }

        private static void Scan()
        {
            if (s_scanned) return;
            s_scanned = true;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var attr in t.GetCustomAttributes<AndroidJavaStandInAttribute>(false))
                        s_types.TryAdd(attr.ClassName, t);
            }
        }
    }

    public partial class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public partial class AndroidJavaObject : IDisposable
    {
        private const BindingFlags Public = BindingFlags.Public;
        private static readonly Dictionary<IntPtr, object> s_raw = new Dictionary<IntPtr, object>();
        private static long s_nextRaw;

        private readonly Type _type;
        private readonly object _instance;
        private IntPtr _raw;

        public AndroidJavaObject(string className, params object[] args)
        {
            _type = Require(className);
            try { _instance = Activator.CreateInstance(_type, Unwrap(args ?? Array.Empty<object>())); }
            catch (MissingMethodException) { throw new AndroidJavaException($"java.lang.NoSuchMethodError: no constructor of {className} takes {args?.Length ?? 0} arguments"); }
            catch (TargetInvocationException e) { throw new AndroidJavaException(e.InnerException?.Message ?? e.Message); }
        }

        /// <summary>A class reference: only static members reachable.</summary>
        protected AndroidJavaObject(Type type) { _type = type; }

        /// <summary>Wraps an object a stand-in plug-in returned.</summary>
        internal AndroidJavaObject(object instance)
        {
            _instance = instance;
            _type = instance.GetType();
        }

        internal static Type Require(string className) =>
            AndroidJavaStandInAttribute.Find(className)
            ?? throw new AndroidJavaException($"java.lang.ClassNotFoundException: {className}");

        public void Call(string methodName, params object[] args) => Invoke(false, methodName, args);
        public ReturnType Call<ReturnType>(string methodName, params object[] args) => Convert<ReturnType>(Invoke(false, methodName, args));
        public void CallStatic(string methodName, params object[] args) => Invoke(true, methodName, args);
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) => Convert<ReturnType>(Invoke(true, methodName, args));
        public FieldType Get<FieldType>(string fieldName) => Convert<FieldType>(Read(false, fieldName));
        public FieldType GetStatic<FieldType>(string fieldName) => Convert<FieldType>(Read(true, fieldName));

        /// <summary>
        /// The raw reference is a counter value handed out on first request, not a JNI global
        /// reference, and it is resolved through the table that FromRaw reads.
        /// </summary>
        public IntPtr GetRawObject()
        {
            if (_raw != IntPtr.Zero) return _raw;
            lock (s_raw)
            {
                _raw = new IntPtr(++s_nextRaw);
                s_raw[_raw] = _instance;
            }
            return _raw;
        }

        internal static object FromRaw(IntPtr raw)
        {
            lock (s_raw) return s_raw.TryGetValue(raw, out var o) ? o : throw new AndroidJavaException("invalid JNI reference");
        }

        public void Dispose()
        {
            // Dispose only drops the raw reference from the table, so the wrapped object stays
            // callable and a later GetRawObject hands out a new number, whereas Unity's Dispose
            // deletes the Java reference.
            if (_raw == IntPtr.Zero) return;
            lock (s_raw) s_raw.Remove(_raw);
            _raw = IntPtr.Zero;
        }

        private object Invoke(bool isStatic, string name, object[] args)
        {
            args = Unwrap(args ?? Array.Empty<object>());
            // Unity finds the Java method by a signature built from the argument types, while this
            // stub takes the first public method with that name whose parameters accept the
            // arguments, and fills missing trailing arguments from parameter defaults.
            var method = (isStatic || _instance != null ? _type.GetMethods(Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance)) : Array.Empty<MethodInfo>())
                         .FirstOrDefault(m => m.Name == name && Fits(m.GetParameters(), args))
                         ?? throw new AndroidJavaException($"java.lang.NoSuchMethodError: no {(isStatic ? "static " : "")}method {name} with {args.Length} arguments in {_type.Name}");
            try { return method.Invoke(isStatic ? null : _instance, Fill(method.GetParameters(), args)); }
            catch (TargetInvocationException e) { throw new AndroidJavaException(e.InnerException?.Message ?? e.Message); }
        }

        private object Read(bool isStatic, string name)
        {
            var flags = Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            var field = isStatic || _instance != null ? _type.GetField(name, flags) : null;
            if (field != null) return field.GetValue(isStatic ? null : _instance);
            var property = isStatic || _instance != null ? _type.GetProperty(name, flags) : null;
            if (property != null) return property.GetValue(isStatic ? null : _instance);
            throw new AndroidJavaException($"java.lang.NoSuchFieldError: no {(isStatic ? "static " : "")}field {name} in {_type.Name}");
        }

        private static object[] Unwrap(object[] args) => args.Select(a => a is AndroidJavaObject o ? (object)o._instance ?? o._type : a).ToArray();

        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            if (args.Length > ps.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= args.Length) { if (!ps[i].HasDefaultValue) return false; continue; }
                var a = args[i];
                var pt = ps[i].ParameterType;
                // Any primitive argument fits any primitive parameter and is converted in Fill, so
                // an int passed where a long is declared works here, whereas the JNI signature
                // mismatch would fail in Unity.
                if (a == null ? pt.IsValueType : !(pt.IsInstanceOfType(a) || (pt.IsPrimitive && a.GetType().IsPrimitive))) return false;
            }
            return true;
        }

        private static object[] Fill(ParameterInfo[] ps, object[] args)
        {
            var filled = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                filled[i] = i < args.Length
                    ? (args[i] != null && ps[i].ParameterType.IsPrimitive ? System.Convert.ChangeType(args[i], ps[i].ParameterType) : args[i])
                    : ps[i].DefaultValue;
            return filled;
        }

        private static T Convert<T>(object value)
        {
            if (value == null) return default;
            if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)(value as AndroidJavaObject ?? new AndroidJavaObject(value));
            if (value is T t) return t;
            // Any primitive result also converts to any primitive ReturnType, whereas Unity builds
            // the return type into the method signature it looks up.
            if (typeof(T).IsPrimitive && value.GetType().IsPrimitive) return (T)System.Convert.ChangeType(value, typeof(T));
            throw new AndroidJavaException($"java.lang.ClassCastException: {value.GetType().Name} is not {typeof(T).Name}");
        }

        internal static AndroidJavaObject Wrap(object value) => value == null ? null : value as AndroidJavaObject ?? new AndroidJavaObject(value);
    }

    public partial class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(Require(className)) { }
    }

    public static partial class AndroidJNIHelper
    {
        /// <summary>The Java array behind a raw reference as a C# array (string[], int[], AndroidJavaObject[] ...).</summary>
        public static ArrayType ConvertFromJNIArray<ArrayType>(IntPtr array)
        {
            if (array == IntPtr.Zero) return default;
            var value = AndroidJavaObject.FromRaw(array);
            if (value is ArrayType same) return same;
            if (value is Array items && typeof(ArrayType) == typeof(AndroidJavaObject[]))
                return (ArrayType)(object)items.Cast<object>().Select(AndroidJavaObject.Wrap).ToArray();
            throw new AndroidJavaException($"java.lang.ClassCastException: {value?.GetType().Name} is not {typeof(ArrayType).Name}");
        }
    }
}
