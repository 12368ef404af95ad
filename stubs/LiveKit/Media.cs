// Stand-in for the LiveKit Unity SDK's media plumbing: the microphone audio source behind a local
// audio track (Unity's Microphone into an AudioSource), playback of a remote audio track on an
// AudioSource (a tone as loud as the publisher speaks), and video streams that turn a remote video track into a Texture2D of the
// published size with blank frames.
using System;
using System.Collections;
using LiveKit.Proto;
using UnityEngine;

namespace LiveKit
{
    public abstract partial class RtcAudioSource
    {
        public static uint DefaultSampleRate = 48000;
        public static uint DefaultMirophoneSampleRate = 48000;

        /// <summary>Starts capturing; yield on it from a coroutine.</summary>
        public abstract IEnumerator PrepareAndStart();
        public abstract void Stop();
    }

    public sealed partial class MicrophoneSource : RtcAudioSource
    {
        readonly AudioSource _source;
        string _device;
        bool _loop = true;
        int _lengthSec = 1;
        int _frequency = (int)DefaultMirophoneSampleRate;
        bool _started;

        public MicrophoneSource(AudioSource source)
        {
            _source = source;
        }

        public void Configure(string device, bool loop, int lenghtSec, int frequency)
        {
            _device = device;
            _loop = loop;
            _lengthSec = lenghtSec;
            _frequency = frequency;
        }

        /// <summary>Records from the configured device into the AudioSource and plays it.</summary>
        public override IEnumerator PrepareAndStart()
        {
            if (_started || _source == null) yield break;
            var clip = Microphone.Start(_device, _loop, _lengthSec, _frequency);
            if (clip == null) yield break;
            _started = true;
            // The device needs a frame before its first samples.
            yield return null;
            if (!_started) yield break;
            if (_source == null)
            {
                Stop();
                yield break;
            }
            _source.clip = clip;
            _source.loop = true;
            _source.Play();
        }

        public override void Stop()
        {
            if (!_started) return;
            _started = false;
            Microphone.End(_device);
            if (_source != null) _source.Stop();
        }
    }

    /// <summary>
    /// Plays a remote audio track on an AudioSource: a streamed clip carrying a 220 Hz tone as loud as the
    /// publisher's speaking level (silence while it is not speaking or the track is muted).
    /// </summary>
    public sealed partial class AudioStream : IDisposable
    {
        readonly AudioSource _source;
        readonly RemoteAudioTrack _track;
        long _sample;
        bool _disposed;

        public AudioStream(IAudioTrack audioTrack, AudioSource source)
        {
            if (audioTrack == null) throw new ArgumentNullException(nameof(audioTrack));
            _source = source;
            _track = audioTrack as RemoteAudioTrack;
            if (_source == null) return;
            var rate = (int)RtcAudioSource.DefaultSampleRate;
            _source.clip = AudioClip.Create($"livekit-{audioTrack.Sid}", rate, 1, rate, true, Read);
            _source.loop = true;
            _source.Play();
        }

        void Read(float[] data)
        {
            var owner = _track?.Owner;
            float level = !_disposed && owner != null && owner.IsSpeaking && !_track.Muted ? owner.AudioLevel : 0f;
            var rate = (double)RtcAudioSource.DefaultSampleRate;
            for (int i = 0; i < data.Length; i++, _sample++)
                data[i] = level * (float)Math.Sin(2 * Math.PI * 220 * _sample / rate);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_source != null) _source.Stop();
        }
    }

    public sealed partial class VideoFrame
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public VideoRotation Rotation { get; internal set; }
        /// <summary>Capture time in microseconds.</summary>
        public long Timestamp { get; internal set; }
    }

    /// <summary>
    /// Receives a remote video track. While started and the track is live and unmuted, each step
    /// of Update() takes a frame (FrameReceived) and makes Texture the frame's size, raising
    /// TextureReceived whenever the texture is (re)created.
    /// </summary>
    public sealed partial class VideoStream : IDisposable
    {
        public delegate void FrameReceiveDelegate(VideoFrame frame);
        public delegate void TextureReceiveDelegate(Texture2D tex2d);

        public event FrameReceiveDelegate FrameReceived;
        public event TextureReceiveDelegate TextureReceived;

        readonly RemoteVideoTrack _track;
        bool _playing, _disposed;

        public Texture2D Texture { get; private set; }

        public VideoStream(IVideoTrack videoTrack)
        {
            _track = videoTrack as RemoteVideoTrack ?? throw new ArgumentException("not a remote video track", nameof(videoTrack));
        }

        public void Start() => _playing = true;
        public void Stop() => _playing = false;

        public IEnumerator Update()
        {
            while (!_disposed)
            {
                yield return null;
                if (_disposed) yield break;
                var publication = _track.Publication;
                if (!_playing || !_track.Live || publication == null || publication.Muted) continue;

                var frame = new VideoFrame
                {
                    Width = publication.Width,
                    Height = publication.Height,
                    Rotation = publication.Rotation,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000,
                };
                FrameReceived?.Invoke(frame);
                if (_disposed) yield break;
                if (Texture == null || Texture.width != frame.Width || Texture.height != frame.Height)
                {
                    if (Texture != null) UnityEngine.Object.Destroy(Texture);
                    Texture = new Texture2D(frame.Width, frame.Height);
                    TextureReceived?.Invoke(Texture);
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _playing = false;
            if (Texture != null) UnityEngine.Object.Destroy(Texture);
            Texture = null;
        }
    }
}
