// Stand-in for the uLipSync package: the analyser component with its update event, its profile asset,
// and the blend-shape receiver. The analysis is a plain loudness measure (no phonemes) of the samples handed to
// the audio filter, or, when none are, of what the AudioSource beside it just played; the receiver opens the
// mouth blend shapes it lists by that loudness.
using System;
using System.Collections.Generic;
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

    /// <summary>Each frame reports the loudness of the samples the audio filter handed it since the last frame, else of what its AudioSource just played.</summary>
    public partial class uLipSync : MonoBehaviour
    {
        public Profile profile;
        public LipSyncUpdateEvent onLipSyncUpdate = new();

        private readonly object _lock = new();
        private double _sumOfSquares;
        private int _sampleCount;
        private readonly float[] _output = new float[1024];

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
                var played = _sampleCount == 0 ? GetComponent<AudioSource>() : null;
                if (played != null && played.isPlaying)
                {
                    played.GetOutputData(_output, 0);
                    foreach (var sample in _output) _sumOfSquares += sample * sample;
                    _sampleCount = _output.Length;
                }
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

    /// <summary>Receives the analyser's updates, keeps the last one and sets its blend shapes to loudness × maxWeight × maxBlendShapeValue.</summary>
    public partial class uLipSyncBlendShape : MonoBehaviour
    {
        [Serializable]
        public partial class BlendShapeInfo
        {
            public string phoneme;
            public int index = -1;
            public float maxWeight = 1f;
        }

        public SkinnedMeshRenderer skinnedMeshRenderer;
        public List<BlendShapeInfo> blendShapes = new();
        public float maxBlendShapeValue = 100f;
        public LipSyncInfo lastInfo;

        public void OnLipSyncUpdate(LipSyncInfo info)
        {
            lastInfo = info;
            if (skinnedMeshRenderer == null) return;
            foreach (var shape in blendShapes)
                skinnedMeshRenderer.SetBlendShapeWeight(shape.index, info.volume * shape.maxWeight * maxBlendShapeValue);
        }
    }
}
