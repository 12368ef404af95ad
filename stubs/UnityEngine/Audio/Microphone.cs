// Stand-in for UnityEngine's Microphone: one fixed stand-in device; a recording is a clip whose write position
// advances with the audio clock and which is filled with silence as it goes (looping or ending when full).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Microphone
    {
        private const string k_Device = "Stand-in Microphone";

        private sealed class Recording
        {
            public AudioClip clip;
            public bool loop;
            public double start;
            public long written;
        }

        private static readonly Dictionary<string, Recording> s_Recordings = new Dictionary<string, Recording>();

        static Microphone() => Engine.Resetting += () => s_Recordings.Clear();

        public static string[] devices => new[] { k_Device };

        private static string Resolve(string deviceName) => string.IsNullOrEmpty(deviceName) ? k_Device : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device != k_Device) { Debug.LogError($"Microphone: no device named '{deviceName}'."); return null; }
            if (lengthSec <= 0 || lengthSec > 3600) { Debug.LogError("Microphone: length of the recording must be 1 to 3600 seconds."); return null; }
            if (frequency <= 0) { Debug.LogError("Microphone: frequency must be greater than 0."); return null; }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_Recordings[device] = new Recording { clip = clip, loop = loop, start = AudioSettings.dspTime };
            return clip;
        }

        public static void End(string deviceName) => s_Recordings.Remove(Resolve(deviceName));

        public static bool IsRecording(string deviceName) => Update(Resolve(deviceName)) != null;

        /// <summary>The sample the recording will write next.</summary>
        public static int GetPosition(string deviceName)
        {
            var recording = Update(Resolve(deviceName));
            return recording == null ? 0 : (int)(recording.written % recording.clip.samples);
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            bool known = Resolve(deviceName) == k_Device;
            minFreq = known ? 16000 : 0;
            maxFreq = known ? 48000 : 0;
        }

        private static Recording Update(string device)
        {
            if (!s_Recordings.TryGetValue(device, out var recording)) return null;
            var clip = recording.clip;
            long now = (long)((AudioSettings.dspTime - recording.start) * clip.frequency);
            if (!recording.loop && now >= clip.samples)
            {
                s_Recordings.Remove(device);
                return null;
            }
            long from = System.Math.Max(recording.written, now - clip.samples);
            for (long s = from; s < now; s++) clip.m_Data[s % clip.samples] = 0f;
            recording.written = now;
            return recording;
        }
    }
}
