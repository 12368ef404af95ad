// Stand-in for UnityEngine.Application: data paths in a folder the host chooses, the platform the host
// sets (Engine.Platform), version and product name, log events, Quit (raises quitting and
// OnApplicationQuit at the end of the frame, then the host exits), OpenURL printed, reachability.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        internal static string s_dataRoot = Path.Combine(Path.GetTempPath(), "engine-data");
        internal static RuntimePlatform s_platform = RuntimePlatform.LinuxPlayer;
        internal static NetworkReachability s_reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        internal static bool s_quitPending, s_quitDone;

        public static string persistentDataPath => Dir("persistent");
        private static string Dir(string sub) { var p = Path.Combine(s_dataRoot, sub); Directory.CreateDirectory(p); return p; }

        public static RuntimePlatform platform => s_platform;
        public static bool isMobilePlatform => s_platform == RuntimePlatform.Android || s_platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// Fixed to true in this stub, whereas Unity gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed to true in this stub, whereas Unity reports whether the player window really has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Product";
        public static string identifier { get; set; } = "com.company.product";
        public static int targetFrameRate { get; set; } = -1;
        public static NetworkReachability internetReachability => s_reachability;

        public static void Quit() => s_quitPending = true;
        /// <summary>
        /// The exit code is ignored in this stub, whereas Unity hands it on as the process exit
        /// code where the platform supports it.
        /// </summary>
        public static void Quit(int exitCode) => s_quitPending = true;
        /// <summary>
        /// Only prints the URL in this stub, whereas Unity opens it with the system's browser or
        /// handler.
        /// </summary>
        public static void OpenURL(string url) => Console.Out.WriteLine($"[OpenURL] {url}");

        internal static bool RaiseWantsToQuit()
        {
            var h = wantsToQuit;
            if (h == null) return true;
            foreach (Func<bool> f in h.GetInvocationList()) if (!f()) return false;
            return true;
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void RaiseFocus(bool focus) => focusChanged?.Invoke(focus);

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(message, stackTrace, type); } catch (Exception e) { Console.Out.WriteLine($"[Exception] in log handler: {e.Message}"); }
            var handler = logMessageReceived;
            if (handler == null) return;
            if (Lifecycle.IsLoopThread) Invoke(handler, message, stackTrace, type);
            else Lifecycle.Context?.Post(_ => Invoke(logMessageReceived, message, stackTrace, type), null);
        }
        private static void Invoke(LogCallback h, string m, string s, LogType t)
        {
            try { h?.Invoke(m, s, t); } catch (Exception e) { Console.Out.WriteLine($"[Exception] in log handler: {e.Message}"); }
        }

        internal static void ResetStatics()
        {
            logMessageReceived = null; logMessageReceivedThreaded = null; quitting = null; wantsToQuit = null; focusChanged = null;
            s_quitPending = false; s_quitDone = false; targetFrameRate = -1;
        }
    }
}
