// Stand-in for the Android side every Unity app has: com.unity3d.player.UnityPlayer (its currentActivity and
// UnitySendMessage, by which Java plug-ins call a script by GameObject name) and android.os.Build$VERSION
// (SDK_INT, settable by the host). A message is delivered on the loop's next frame to the active object of that
// name, as Unity's UnitySendMessage does; one that finds no object is logged and dropped.
using System.Collections.Generic;

namespace UnityEngine.Android.Plugins
{
    /// <summary>The app's activity as the plug-ins receive it (no Android context behind it).</summary>
    public sealed class StandInActivity
    {
        public string packageName { get; } = Application.identifier;
        public override string ToString() => "Activity(" + packageName + ")";
    }

    [AndroidJavaStandIn("com.unity3d.player.UnityPlayer")]
    public static class UnityPlayer
    {
        private static readonly Queue<(string gameObject, string method, string message)> s_messages = new Queue<(string, string, string)>();

        static UnityPlayer()
        {
            Engine.Resetting += () => { s_messages.Clear(); currentActivity = new StandInActivity(); };
            Engine.FrameStarted += Deliver;
        }

        public static StandInActivity currentActivity { get; private set; } = new StandInActivity();

        public static void UnitySendMessage(string gameObjectName, string methodName, string message)
        {
            lock (s_messages) s_messages.Enqueue((gameObjectName, methodName, message ?? ""));
        }

        private static void Deliver()
        {
            (string gameObject, string method, string message)[] due;
            lock (s_messages) { due = s_messages.ToArray(); s_messages.Clear(); }
            foreach (var m in due)
            {
                var target = GameObject.Find(m.gameObject);
                if (target == null) Debug.LogWarning($"UnitySendMessage: no active GameObject named '{m.gameObject}' for {m.method}");
                else target.SendMessage(m.method, m.message);
            }
        }
    }

    [AndroidJavaStandIn("android.os.Build$VERSION")]
    public static class BuildVersion
    {
        static BuildVersion() => Engine.Resetting += () => SDK_INT = 33;

        /// <summary>The device's API level; the host may set an older one.</summary>
        public static int SDK_INT = 33;
    }
}
