// Stand-in for the Java microphone plug-in com.example.unitymicrophoneplugin.PluginInstance: a list of stand-in
// input devices (the host changes it with SetDevices), and, while streaming, one chunk of 16-bit little-endian
// PCM every bufferMs of audio time (AudioSettings.dspTime), followed by a message to the audio-data callback
// object. The stand-in signal is a 441 Hz square wave of amplitude 0.3 ("speech") for the first 0.6 s of every
// second of the stream and of amplitude 0.003 (room noise) for the rest. Device changes are reported to the device callback while listening; a streaming device
// that goes away falls back to the default (first) device, or stops when none is left.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Android.Plugins
{
    [AndroidJavaStandIn("com.example.unitymicrophoneplugin.PluginInstance")]
    public sealed class MicrophonePluginInstance
    {
        private const int k_MaxQueuedChunks = 50;
        private static readonly string[] k_DefaultDevices = { "Built-in Microphone", "USB Headset: Mic" };
        private static readonly List<string> s_devices = new List<string>(k_DefaultDevices);
        private static readonly List<MicrophonePluginInstance> s_instances = new List<MicrophonePluginInstance>();
        private static StandInActivity s_activity;

        private string _deviceCallbackObject, _deviceCallbackMethod, _audioCallbackObject, _audioCallbackMethod;
        private bool _listening;
        private string _streamingDevice;
        private int _rate, _channels, _bufferMs;
        private long _samplesMade;
        private double _startedAt;
        private readonly Queue<byte[]> _chunks = new Queue<byte[]>();

        static MicrophonePluginInstance()
        {
            Engine.Resetting += () =>
            {
                s_instances.Clear();
                s_devices.Clear();
                s_devices.AddRange(k_DefaultDevices);
                s_activity = null;
            };
            Engine.FrameStarted += () => { foreach (var p in s_instances.ToArray()) p.Produce(); };
        }

        public MicrophonePluginInstance() { s_instances.Add(this); }

        /// <summary>Stand-in only: the input devices the phone now has; listening plug-ins are told of the change.</summary>
        public static void SetDevices(params string[] names)
        {
            var removed = s_devices.Except(names).ToList();
            s_devices.Clear();
            s_devices.AddRange(names);
            foreach (var p in s_instances.ToArray()) p.DevicesChanged(removed);
        }

        public static IReadOnlyList<string> Devices => s_devices;

        /// <summary>Stand-in only: the sample value of the stand-in signal at sample index n of a stream.</summary>
        public static float Signal(long n, int rate)
        {
            float amplitude = n % rate < rate * 6L / 10 ? 0.3f : 0.003f;
            long halfPeriod = Math.Max(1, rate / 882);
            return n / halfPeriod % 2 == 0 ? amplitude : -amplitude;
        }

        public static void receiveUnityActivity(object activity) => s_activity = activity as StandInActivity;

        public void SetDeviceChangeCallback(string gameObjectName, string methodName) { _deviceCallbackObject = gameObjectName; _deviceCallbackMethod = methodName; }
        public void SetAudioDataCallback(string gameObjectName, string methodName) { _audioCallbackObject = gameObjectName; _audioCallbackMethod = methodName; }
        public void StartDeviceChangeListening() => _listening = true;
        public void StopDeviceChangeListening() => _listening = false;

        public string[] GetMicrophoneList()
        {
            if (s_activity == null) return new[] { "Error: no activity (receiveUnityActivity was not called)" };
            return s_devices.ToArray();
        }

        public bool StartStreaming(string deviceName, int sampleRate, int channels, int bufferMs)
        {
            if (s_activity == null) { Debug.LogError("[MicPlugin] StartStreaming: no activity"); return false; }
            if (!Permission.HasUserAuthorizedPermission(Permission.Microphone)) { Debug.LogError("[MicPlugin] SecurityException: RECORD_AUDIO not granted"); return false; }
            if (sampleRate <= 0 || channels < 1 || channels > 2 || bufferMs <= 0) { Debug.LogError("[MicPlugin] StartStreaming: bad stream parameters"); return false; }
            string device = deviceName ?? s_devices.FirstOrDefault();
            if (device == null || !s_devices.Contains(device)) { Debug.LogError($"[MicPlugin] StartStreaming: no input device '{deviceName}'"); return false; }
            _streamingDevice = device;
            _rate = sampleRate; _channels = channels; _bufferMs = bufferMs;
            _samplesMade = 0;
            _startedAt = AudioSettings.dspTime;
            _chunks.Clear();
            Debug.Log($"[MicPlugin] streaming '{device}' at {sampleRate} Hz, {channels} ch, {bufferMs} ms chunks");
            return true;
        }

        public void StopStreaming()
        {
            if (_streamingDevice != null) Debug.Log($"[MicPlugin] stopped streaming '{_streamingDevice}'");
            _streamingDevice = null;
            _chunks.Clear();
        }

        public byte[] GetAudioChunk() => _chunks.Count > 0 ? _chunks.Dequeue() : Array.Empty<byte>();

        public string GetCurrentStreamingDeviceName() => _streamingDevice ?? "None";

        public int Add(int a, int b) => a + b;

        public void Toast(string message) => Debug.Log("[Toast] " + message);

        /// <summary>Makes the chunks whose audio time has passed and tells the audio callback of each.</summary>
        private void Produce()
        {
            if (_streamingDevice == null) return;
            long perChunk = (long)_rate * _bufferMs / 1000;
            if (perChunk <= 0) return;
            long due = (long)((AudioSettings.dspTime - _startedAt) * _rate);
            while (_samplesMade + perChunk <= due)
            {
                var bytes = new byte[perChunk * _channels * 2];
                for (long i = 0; i < perChunk; i++)
                {
                    short s = (short)Math.Round(Signal(_samplesMade + i, _rate) * 32767);
                    for (int c = 0; c < _channels; c++)
                    {
                        long at = (i * _channels + c) * 2;
                        bytes[at] = (byte)(s & 0xFF);
                        bytes[at + 1] = (byte)((s >> 8) & 0xFF);
                    }
                }
                _samplesMade += perChunk;
                _chunks.Enqueue(bytes);
                if (_chunks.Count > k_MaxQueuedChunks) _chunks.Dequeue();
                if (_audioCallbackObject != null) UnityPlayer.UnitySendMessage(_audioCallbackObject, _audioCallbackMethod, "AudioDataReady:" + bytes.Length);
            }
        }

        private void DevicesChanged(List<string> removed)
        {
            string message = "MicrophoneDevicesChanged";
            if (_streamingDevice != null && removed.Contains(_streamingDevice))
            {
                string old = _streamingDevice;
                if (s_devices.Count > 0)
                {
                    _streamingDevice = s_devices[0];
                    message = $"SwitchedToDefaultMicrophone:{Encode(_streamingDevice)}:from:{Encode(old)}";
                }
                else
                {
                    StopStreaming();
                    message = $"FallbackToDefaultFailed:{Encode(old)}";
                }
            }
            if (_listening && _deviceCallbackObject != null) UnityPlayer.UnitySendMessage(_deviceCallbackObject, _deviceCallbackMethod, message);
        }

        private static string Encode(string deviceName) => deviceName.Replace(':', ';');
    }
}
