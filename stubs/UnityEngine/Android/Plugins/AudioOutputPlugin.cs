// Stand-in for the Java audio-output plug-in com.example.audiooutputplugin.AudioOutputPluginInstance (all
// static): the phone's output devices as objects with the public fields id, name and type (AudioDeviceInfo TYPE_*
// codes; the host changes them with SetDevices), the preferred device the app chose, and device-change messages
// to the callback object while listening. Below API 23 (Build$VERSION.SDK_INT) the list is a single status entry.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Android.Plugins
{
    /// <summary>One output device as the plug-in hands it over (Java public fields).</summary>
    public sealed class OutputDeviceInfo
    {
        public int id;
        public string name;
        public int type;
        public OutputDeviceInfo(int id, string name, int type) { this.id = id; this.name = name; this.type = type; }
    }

    [AndroidJavaStandIn("com.example.audiooutputplugin.AudioOutputPluginInstance")]
    public static class AudioOutputPluginInstance
    {
        private static readonly OutputDeviceInfo[] k_Default =
        {
            new OutputDeviceInfo(2, "Stand-in Phone", 2),   // built-in speaker
            new OutputDeviceInfo(3, "Stand-in Phone", 1),   // earpiece
            new OutputDeviceInfo(21, "Wired Headphones", 4),
        };
        private static readonly List<OutputDeviceInfo> s_devices = new List<OutputDeviceInfo>(k_Default);
        private static StandInActivity s_activity;
        private static string s_callbackObject, s_callbackMethod;
        private static bool s_listening;

        static AudioOutputPluginInstance() => Engine.Resetting += () =>
        {
            s_devices.Clear();
            s_devices.AddRange(k_Default);
            s_activity = null;
            s_callbackObject = s_callbackMethod = null;
            s_listening = false;
            PreferredDeviceId = 0;
        };

        /// <summary>Stand-in only: the device audio is routed to (0 = the system's choice).</summary>
        public static int PreferredDeviceId { get; private set; }

        /// <summary>Stand-in only: the output devices the phone now has; a listening app is told of the change.</summary>
        public static void SetDevices(params OutputDeviceInfo[] devices)
        {
            s_devices.Clear();
            s_devices.AddRange(devices);
            string message = "OutputDevicesChanged";
            if (PreferredDeviceId != 0 && !s_devices.Any(d => d.id == PreferredDeviceId))
            {
                PreferredDeviceId = 0;
                message = "OutputDevicesChanged:PreferredLost";
            }
            Notify(message);
        }

        public static IReadOnlyList<OutputDeviceInfo> Devices => s_devices;

        public static void receiveUnityActivity(object activity) => s_activity = activity as StandInActivity;
        public static void SetDeviceChangeCallback(string gameObjectName, string methodName) { s_callbackObject = gameObjectName; s_callbackMethod = methodName; }
        public static void StartDeviceChangeListening() => s_listening = true;
        public static void StopDeviceChangeListening() => s_listening = false;
        public static void OnPluginCleanup() { s_listening = false; s_callbackObject = s_callbackMethod = null; }

        public static object[] GetOutputDeviceList()
        {
            if (s_activity == null) return new object[] { new OutputDeviceInfo(-1, "Error: no activity (receiveUnityActivity was not called)", 0) };
            if (BuildVersion.SDK_INT < 23) return new object[] { new OutputDeviceInfo(-1, $"Legacy API {BuildVersion.SDK_INT}: output selection needs API 23", 0) };
            return s_devices.Select(d => (object)new OutputDeviceInfo(d.id, d.name, d.type)).ToArray();
        }

        public static bool SetPreferredOutputDevice(int id)
        {
            if (s_activity == null || BuildVersion.SDK_INT < 23) return false;
            if (id == 0)
            {
                PreferredDeviceId = 0;
                Notify("OutputDevicePreferenceCleared");
                return true;
            }
            if (!s_devices.Any(d => d.id == id)) return false;
            PreferredDeviceId = id;
            Notify("OutputDeviceSet:" + id);
            return true;
        }

        private static void Notify(string message)
        {
            if (s_listening && s_callbackObject != null) UnityPlayer.UnitySendMessage(s_callbackObject, s_callbackMethod, message);
        }
    }
}
