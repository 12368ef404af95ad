// Stand-in only (no Unity counterpart): the engine's driver, used by the host and the tests.
//
//   Engine.Reset(string dataRoot)        fresh engine: destroys all objects, forgets scenes, builders and
//                                        resources, zeroes Time, clears static engine events, input and the
//                                        quit flag, puts persistentDataPath under dataRoot, reloads
//                                        PlayerPrefs, installs the loop's SynchronizationContext on the
//                                        calling thread (which becomes the loop thread).
//   Engine.SpeedFactor                   game seconds per real second (1 = real time; tests use ~100).
//   Engine.MaxFrameStep                  the most game time one frame may advance (default 0.1 s).
//   Engine.FrameSleepMs                  real milliseconds each Frame() sleeps first (default 1), so I/O
//                                        on other threads progresses in real time.
//   Engine.Frame()                       one frame: time, input, posted continuations, scene loads, Start,
//                                        FixedUpdate, Update, Invoke, coroutines, LateUpdate, OnGUI, end of
//                                        frame, deferred destroys, quit handling.
//   Engine.RunFor(float gameSeconds)     frames until that much game time has passed.
//   Engine.RunUntil(Func<bool>, float timeoutGameSeconds = 30, float minRealSeconds = 5) -> bool
//                                        frames until the condition holds; gives up only when both the game
//                                        timeout and the real minimum have passed (real I/O gets its time).
//   Engine.RegisterScene(string key, Action builder)
//                                        a scene by name or Addressables key; the builder creates its objects
//                                        (they land in the scene, asleep until activation).
//   Engine.LoadFirstScene(string key)    builds and activates a registered scene at once (Single mode).
//   Engine.Prefab(Func<GameObject>)      builds an object tree outside all scenes (never woken or found),
//                                        for Instantiate and serialized prefab fields.
//   Engine.RegisterResource(string path, Object asset) / Engine.ResourcesFolder
//                                        what Resources.Load finds (registered objects, then files).
//   Engine.Find(string path)             "Root/Child/Leaf", root name first, across loaded scenes, inactive
//                                        included; null when absent.
//   Engine.Platform                      Application.platform.
//   Engine.QuitRequested                 true once Application.Quit has taken effect.
//   Engine.FrameStarted / FrameEnded     hooks for other stand-ins (kept across Reset).
//   Engine.Resetting                     hook for other stand-ins' static state (kept across Reset).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Engine
    {
        public static double SpeedFactor { get; set; } = 1.0;
        public static float MaxFrameStep { get; set; } = 0.1f;
        public static int FrameSleepMs { get; set; } = 1;
        public static bool QuitRequested => Application.s_quitDone;
        public static RuntimePlatform Platform { get => Application.s_platform; set => Application.s_platform = value; }
        public static NetworkReachability Reachability { get => Application.s_reachability; set => Application.s_reachability = value; }
        public static string DataRoot => Application.s_dataRoot;

        public static event Action FrameStarted;
        public static event Action FrameEnded;
        public static event Action Resetting;

        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_lastReal;
        private static bool s_inFrame;

        public static void Reset(string dataRoot)
        {
            // the old session's objects go first, still on the old context, which then drops what they posted
            Lifecycle.LoopThreadId = Thread.CurrentThread.ManagedThreadId;
            Lifecycle.Clear();
            if (Lifecycle.Context != null) Lifecycle.Context.dead = true;
            var ctx = new MainThreadContext();
            Lifecycle.Context = ctx;
            SynchronizationContext.SetSynchronizationContext(ctx);
            SceneOps.Reset();
            Application.ResetStatics();
            SceneManager.ResetStatics();
            Time.ResetStatics();
            SceneRegistry.Reset();
            Application.s_dataRoot = Path.GetFullPath(dataRoot);
            Directory.CreateDirectory(Application.s_dataRoot);
            Application.s_platform = RuntimePlatform.LinuxPlayer;
            Application.s_reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            SpeedFactor = 1.0;
            s_lastReal = s_clock.Elapsed.TotalSeconds;
            s_inFrame = false;
            SessionReset();
            ResetPartial();
            Resetting?.Invoke();
        }

        static partial void ResetPartial();
        static partial void BeginFramePartial();
        static partial void AfterUpdatePartial();
        static partial void EndFramePartial();

        public static void RegisterScene(string key, Action builder) => SceneRegistry.Register(key, builder);

        public static void LoadFirstScene(string key)
        {
            var d = SceneRegistry.Build(key) ?? throw new ArgumentException($"no scene registered under '{key}'");
            SceneRegistry.Activate(d, LoadSceneMode.Single);
        }

        public static GameObject Prefab(Func<GameObject> build) => SceneRegistry.BuildAsset(build);

        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var parts = path.Trim('/').Split('/', 2);
            foreach (var s in SceneRegistry.s_scenes)
            {
                if (!s.isLoaded) continue;
                foreach (var root in s.Roots())
                {
                    if (root.name != parts[0]) continue;
                    if (parts.Length == 1) return root;
                    var t = root.transform.Find(parts[1]);
                    if (t != null) return t.gameObject;
                }
            }
            return null;
        }

        public static void Frame()
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.Frame called from inside a frame");
            s_inFrame = true;
            try { RunFrame(); }
            finally { s_inFrame = false; }
        }

        private static void RunFrame()
        {
            var ctx = Lifecycle.Context;
            if (ctx == null) throw new InvalidOperationException("Engine.Reset was not called");
            if (SynchronizationContext.Current != ctx) SynchronizationContext.SetSynchronizationContext(ctx);
            Lifecycle.LoopThreadId = Thread.CurrentThread.ManagedThreadId;
            if (FrameSleepMs > 0) Thread.Sleep(FrameSleepMs);

            double now = s_clock.Elapsed.TotalSeconds;
            float step = (float)Math.Min((now - s_lastReal) * SpeedFactor, MaxFrameStep);
            s_lastReal = now;
            Time.s_unscaledDeltaTime = step;
            Time.s_unscaledTime += step;
            Time.s_deltaTime = step * Time.timeScale;
            Time.s_time += Time.s_deltaTime;
            Time.s_frameCount++;

            BeginFramePartial();
            FrameStarted?.Invoke();
            ctx.Drain();
            SceneOps.Tick();
            Lifecycle.RunStarts();
            if (Lifecycle.AnyDeclares("FixedUpdate"))
            {
                int n = 0;
                while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time && n++ < 10)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    Lifecycle.RunMessage("FixedUpdate");
                }
            }
            Time.s_fixedTime = Math.Max(Time.s_fixedTime, Time.s_time - Time.fixedDeltaTime);
            Lifecycle.RunMessage("Update");
            AfterUpdatePartial();
            Lifecycle.RunInvokes();
            Lifecycle.RunCoroutines(false);
            Lifecycle.RunMessage("LateUpdate");
            EndFramePartial();
            Lifecycle.RunCoroutines(true);
            Lifecycle.ProcessPendingDestroys();
            FrameEnded?.Invoke();
            if (Application.s_quitPending && !Application.s_quitDone) DoQuit();
            ctx.Drain();
        }

        private static void DoQuit()
        {
            Application.s_quitPending = false;
            if (!Application.RaiseWantsToQuit()) return;
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            Lifecycle.Broadcast("OnApplicationQuit");
            try { PlayerPrefs.Save(); } catch (Exception e) { Debug.LogException(e); }
            Lifecycle.Clear();
            Application.s_quitDone = true;
        }

        public static void RunFor(float gameSeconds)
        {
            float end = Time.time + gameSeconds;
            do Frame(); while (Time.time < end && !QuitRequested);
        }

        public static bool RunUntil(Func<bool> condition, float timeoutGameSeconds = 30f, float minRealSeconds = 5f)
        {
            float end = Time.time + timeoutGameSeconds;
            double realEnd = s_clock.Elapsed.TotalSeconds + minRealSeconds;
            while (true)
            {
                if (condition()) return true;
                if (QuitRequested || (Time.time >= end && s_clock.Elapsed.TotalSeconds >= realEnd)) return condition();
                Frame();
            }
        }
    }
}
