// Stand-in only: the start of a play session and application-level messages (see Engine.cs).
//
//   [RuntimeInitializeOnLoadMethod] static methods run once per session (after each Engine.Reset):
//   SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad ones before the
//   first scene is built, AfterSceneLoad ones once it is awake.
//   Engine.Pause(bool paused)            OnApplicationPause(paused) to every active script.
//   Engine.Focus(bool focused)           OnApplicationFocus(focused) and Application.focusChanged.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        private static bool s_beforeDone, s_afterDone;
        private static List<(MethodInfo method, RuntimeInitializeLoadType when)> s_initializers;

        public static void Pause(bool paused) => Lifecycle.Broadcast("OnApplicationPause", paused);
        public static void Focus(bool focused)
        {
            Lifecycle.Broadcast("OnApplicationFocus", focused);
            Application.RaiseFocus(focused);
        }

        internal static void SessionReset() { s_beforeDone = false; s_afterDone = false; }

        internal static void BeforeFirstScene()
        {
            if (s_beforeDone) return;
            s_beforeDone = true;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        internal static void AfterFirstScene()
        {
            if (s_afterDone) return;
            s_afterDone = true;
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            s_initializers ??= FindInitializers();
            foreach (var (m, w) in s_initializers)
            {
                if (w != when) continue;
                try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Static methods marked [RuntimeInitializeOnLoadMethod] in every script assembly (those built on the engine).</summary>
        private static List<(MethodInfo, RuntimeInitializeLoadType)> FindInitializers()
        {
            var engineName = typeof(Object).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var scripts = new List<Assembly>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (a.IsDynamic || !seen.Add(a.FullName)) continue;
                bool usesEngine = false;
                foreach (var r in a.GetReferencedAssemblies())
                {
                    if (r.Name == engineName) usesEngine = true;
                    if (r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard" || r.Name == "mscorlib") continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
                if (usesEngine) scripts.Add(a);
            }
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var a in scripts)
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attr && m.GetParameters().Length == 0)
                            found.Add((m, attr.loadType));
                }
            }
            return found;
        }
    }
}
