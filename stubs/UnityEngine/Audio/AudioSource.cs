// Stand-in for UnityEngine's AudioSource and AudioSettings: nothing is heard, but playback advances with the
// audio clock (AudioSettings.dspTime): a clip ends (or loops) after its length, a streamed clip's reader is
// called for the samples played, and GetOutputData gives the samples just played (silence when muted/stopped).
using System;

namespace UnityEngine
{
    public static partial class AudioSettings
    {
        /// <summary>
        /// The rate is fixed at 48000 in this stub, unlike Unity, which reports the rate the audio
        /// output actually runs at.
        /// </summary>
        public static int outputSampleRate => 48000;

        /// <summary>Seconds of audio played since start; follows the engine's clock (and its speed factor).</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }

    public partial class AudioSource : Behaviour
    {
        private const int k_ReadChunk = 4096;

        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private bool m_Mute;
        [SerializeField] private bool m_Loop;
        [SerializeField] private float m_SpatialBlend;
        private bool m_Playing;
        private long m_Position;
        private double m_Carry;
        private double m_LastDsp;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (m_Clip == value) return;
                Stop();
                m_Clip = value;
            }
        }

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }

        public bool isPlaying { get { Advance(); return m_Playing; } }
        public float time { get { Advance(); return m_Clip != null ? (float)m_Position / m_Clip.frequency : 0f; } }

        public void Play()
        {
            if (m_Clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Position = 0;
            m_Carry = 0;
            m_LastDsp = AudioSettings.dspTime;
            m_Playing = true;
            m_Clip.m_SetPosition?.Invoke(0);
        }

        public void Pause()
        {
            Advance();
            m_Playing = false;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0;
            m_Carry = 0;
        }

        /// <summary>The last samples.Length samples played on one channel, scaled by volume.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Advance();
            Array.Clear(samples, 0, samples.Length);
            if (!m_Playing || m_Mute || m_Clip == null || channel < 0 || channel >= m_Clip.channels) return;
            int frames = m_Clip.samples;
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = m_Position - samples.Length + i;
                if (frame < 0 && !m_Loop) continue;
                frame = ((frame % frames) + frames) % frames;
                samples[i] = m_Clip.m_Data[frame * m_Clip.channels + channel] * m_Volume;
            }
        }

        private void Update() => Advance();

        /// <summary>Moves the play position by the audio time passed since the last step.</summary>
        internal void Advance()
        {
            double now = AudioSettings.dspTime;
            double passed = now - m_LastDsp;
            m_LastDsp = now;
            if (!m_Playing || m_Clip == null || passed <= 0) return;
            double exact = passed * m_Clip.frequency + m_Carry;
            long frames = (long)exact;
            m_Carry = exact - frames;
            if (m_Clip.m_Stream) Read(Math.Min(frames, m_Clip.samples));
            m_Position += frames;
            if (m_Position >= m_Clip.samples)
            {
                if (m_Loop) m_Position %= m_Clip.samples;
                else Stop();
            }
        }

        private void Read(long frames)
        {
            int channels = m_Clip.channels;
            long at = m_Position;
            while (frames > 0)
            {
                int n = (int)Math.Min(frames, k_ReadChunk);
                var chunk = new float[n * channels];
                m_Clip.m_Reader(chunk);
                for (int i = 0; i < chunk.Length; i++)
                    m_Clip.m_Data[(int)((at * channels + i) % m_Clip.m_Data.Length)] = chunk[i];
                at += n;
                frames -= n;
            }
        }
    }
}
