// Stand-in for LiveKit's signalling channel: how the in-process room server reaches one
// participant. Every message runs on the thread of the SynchronizationContext captured when the
// participant joined (the engine's main-thread context), in the order it was sent.
using System;
using System.Collections.Generic;
using System.Threading;
using LiveKit.Proto;

namespace LiveKit.Server
{
    internal sealed class Dispatcher
    {
        readonly SynchronizationContext _context;

        [ThreadStatic] static Queue<Action> _inline;
        [ThreadStatic] static bool _draining;

        public Dispatcher(SynchronizationContext context) { _context = context; }

        public static Dispatcher Current() => new Dispatcher(SynchronizationContext.Current);

        public void Post(Action action)
        {
            if (_context != null)
            {
                _context.Post(_ => Run(action), null);
                return;
            }
            // No loop context: run at once, but queued so nested sends keep their order.
            (_inline ??= new Queue<Action>()).Enqueue(action);
            if (_draining) return;
            _draining = true;
            try
            {
                while (_inline.Count > 0) Run(_inline.Dequeue());
            }
            finally { _draining = false; }
        }

        /// <summary>One handler's exception is logged and does not stop the others.</summary>
        public static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }

    /// <summary>A snapshot of one published track as the server describes it.</summary>
    internal sealed class TrackInfo
    {
        public string Sid, Name;
        public TrackKind Kind;
        public TrackSource Source;
        public bool Muted;
        public int Width, Height;
        public VideoRotation Rotation;

        public TrackInfo Clone() => (TrackInfo)MemberwiseClone();
    }

    /// <summary>A snapshot of one participant as the server describes it.</summary>
    internal sealed class ParticipantInfo
    {
        public string Sid, Identity, Name, Metadata;
        public Dictionary<string, string> Attributes;
        public ConnectionQuality Quality;
        public bool CanPublish, CanSubscribe, CanPublishData, Hidden;
        public List<TrackInfo> Tracks;
    }

    /// <summary>The receiving side of a participant; the server calls these through Post.</summary>
    internal abstract class Endpoint
    {
        public readonly Dispatcher Dispatcher;
        public Member Member;

        protected Endpoint(Dispatcher dispatcher) { Dispatcher = dispatcher; }

        public virtual void OnJoined(string roomName, string roomSid, ParticipantInfo self, List<ParticipantInfo> others) { }
        public virtual void OnParticipantJoined(ParticipantInfo participant) { }
        public virtual void OnParticipantLeft(string identity) { }
        public virtual void OnTrackPublished(string identity, TrackInfo track) { }
        public virtual void OnTrackUnpublished(string identity, string trackSid) { }
        public virtual void OnTrackMuted(string identity, string trackSid, bool muted) { }
        public virtual void OnData(string senderIdentity, byte[] data, DataPacketKind kind, string topic) { }
        public virtual void OnConnectionQuality(string identity, ConnectionQuality quality) { }
        public virtual void OnActiveSpeakers(List<KeyValuePair<string, float>> speakers) { }
        public virtual void OnRemoved(string reason) { }
    }

    /// <summary>The server's record of one participant in one room.</summary>
    internal sealed class Member
    {
        public string Sid, Identity, Name, Metadata, RoomName;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public bool CanPublish = true, CanSubscribe = true, CanPublishData = true, Hidden;
        public ConnectionQuality Quality = ConnectionQuality.QualityExcellent;
        public float SpeakingLevel;
        public readonly List<TrackInfo> Tracks = new List<TrackInfo>();
        public Endpoint Endpoint;
        public bool InRoom;

        public ParticipantInfo Snapshot() => new ParticipantInfo
        {
            Sid = Sid, Identity = Identity, Name = Name, Metadata = Metadata,
            Attributes = new Dictionary<string, string>(Attributes),
            Quality = Quality, Hidden = Hidden,
            CanPublish = CanPublish, CanSubscribe = CanSubscribe, CanPublishData = CanPublishData,
            Tracks = Tracks.ConvertAll(t => t.Clone()),
        };
    }
}
