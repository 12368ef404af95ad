// Stand-in for the uLipSync package: the analyser component with its update event, its profile asset,
// and the blend-shape receiver. Audio output is silence here, so the analysis is a plain loudness measure (no phonemes).
using System;
using UnityEngine;
using UnityEngine.Events;

namespace uLipSync
{
    public partial struct LipSyncInfo
    {
        public float volume;
        public float rawVolume;
    }

    [Serializable]
    public partial class LipSyncUpdateEvent : UnityEvent<LipSyncInfo>
    {
    }

    public partial class Profile : ScriptableObject
    {
    }

    /// <summary>Each frame reports the loudness of the samples the audio filter handed it since the last frame.</summary>
    public partial class uLipSync : MonoBehaviour
    {
        public Profile profile;
        public LipSyncUpdateEvent onLipSyncUpdate = new();

        private readonly object _lock = new();
        private double _sumOfSquares;
        private int _sampleCount;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            lock (_lock)
            {
                foreach (var sample in data)
                {
                    _sumOfSquares += sample * sample;
                }
                _sampleCount += data.Length;
            }
        }

        private void Update()
        {
            float rawVolume;
            lock (_lock)
            {
                rawVolume = _sampleCount > 0 ? (float)Math.Sqrt(_sumOfSquares / _sampleCount) : 0f;
                _sumOfSquares = 0;
                _sampleCount = 0;
            }

            onLipSyncUpdate.Invoke(new LipSyncInfo
            {
                volume = Math.Clamp(rawVolume, 0f, 1f),
                rawVolume = rawVolume
            });
        }
    }

    /// <summary>Receives the analyser's updates and keeps the last one as the mouth's state.</summary>
    public partial class uLipSyncBlendShape : MonoBehaviour
    {
        public LipSyncInfo lastInfo;

        public void OnLipSyncUpdate(LipSyncInfo info)
        {
            lastInfo = info;
        }
    }
}
