// Stand-in for UnityEngine's AudioClip: sample data (interleaved floats) of a given length, channel count and
// rate. A streamed clip is filled by its reader callback as an AudioSource plays it.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        internal float[] m_Data;
        internal bool m_Stream;
        internal PCMReaderCallback m_Reader;
        internal PCMSetPositionCallback m_SetPosition;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException("An AudioClip needs a name.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels],
                m_Stream = stream && pcmreadercallback != null,
                m_Reader = pcmreadercallback,
                m_SetPosition = pcmsetpositioncallback,
            };
            // A non-streamed clip is filled by its reader in a single call with the whole buffer,
            // whereas Unity may call the reader several times with smaller blocks.
            if (!clip.m_Stream && pcmreadercallback != null) pcmreadercallback(clip.m_Data);
            return clip;
        }

        /// <summary>Copies data.Length values from offsetSamples on, wrapping at the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Stream) { Debug.LogError("Cannot get data from a streamed AudioClip."); return false; }
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

    }
}
