// Stand-in for UnityEngine's Microphone: fixed stand-in devices (StandInDevices, which the host may change);
// a recording is a clip whose write position advances with the audio clock, once a frame, and which is filled
// as it goes (looping or ending when full) with what the devices hear: a 440 Hz tone of amplitude InputLevel
// (0, silence, unless the host sets it).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Microphone
    {
        private static readonly string[] k_Devices = { "Stand-in Microphone", "Stand-in Headset Microphone" };

        /// <summary>Stand-in only: the devices plugged in (reset to the two stand-in devices with the engine).</summary>
        public static List<string> StandInDevices { get; } = new List<string>(k_Devices);
        /// <summary>Stand-in only: the amplitude (0..1) of the tone every device hears.</summary>
        public static float InputLevel { get; set; }

        private sealed class Recording
        {
            public AudioClip clip;
            public bool loop;
            public double start;
            public long written;
        }

        private static readonly Dictionary<string, Recording> s_Recordings = new Dictionary<string, Recording>();

        static Microphone()
        {
            Engine.Resetting += () =>
            {
                s_Recordings.Clear();
                StandInDevices.Clear();
                StandInDevices.AddRange(k_Devices);
                InputLevel = 0f;
            };
            Engine.FrameStarted += () =>
            {
                foreach (var device in new List<string>(s_Recordings.Keys)) Update(device);
            };
        }

        public static string[] devices => StandInDevices.ToArray();

        private static string Resolve(string deviceName) =>
            string.IsNullOrEmpty(deviceName) ? (StandInDevices.Count > 0 ? StandInDevices[0] : "") : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (!StandInDevices.Contains(device)) { Debug.LogError($"Microphone: no device named '{deviceName}'."); return null; }
            if (lengthSec <= 0 || lengthSec > 3600) { Debug.LogError("Microphone: length of the recording must be 1 to 3600 seconds."); return null; }
            if (frequency <= 0) { Debug.LogError("Microphone: frequency must be greater than 0."); return null; }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_Recordings[device] = new Recording { clip = clip, loop = loop, start = AudioSettings.dspTime };
            return clip;
        }

        public static void End(string deviceName) => s_Recordings.Remove(Resolve(deviceName));

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            bool known = StandInDevices.Contains(Resolve(deviceName));
            minFreq = known ? 16000 : 0;
            maxFreq = known ? 48000 : 0;
        }

        private static Recording Update(string device)
        {
            if (!s_Recordings.TryGetValue(device, out var recording)) return null;
            if (!StandInDevices.Contains(device))
            {
                s_Recordings.Remove(device);
                return null;
            }
            var clip = recording.clip;
            long now = (long)((AudioSettings.dspTime - recording.start) * clip.frequency);
            if (!recording.loop && now >= clip.samples)
            {
                s_Recordings.Remove(device);
                return null;
            }
            long from = System.Math.Max(recording.written, now - clip.samples);
            for (long s = from; s < now; s++)
                clip.m_Data[s % clip.samples] = InputLevel * (float)System.Math.Sin(2 * System.Math.PI * 440 * s / clip.frequency);
            recording.written = now;
            return recording;
        }
    }
}
