// Stand-in participants on the server's side (what LiveKit's server SDK / an agent worker would
// be): the host and the server stand-ins make them join a room, publish camera or microphone
// tracks, mute, change connection quality, speak, send data packets and leave, and hear data and
// joins through callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LiveKit.Proto;

namespace LiveKit.Server
{
    /// <summary>A data packet as a stand-in participant receives it.</summary>
    public sealed partial class DataPacket
    {
        public byte[] Data { get; internal set; }
        public string Text => Encoding.UTF8.GetString(Data);
        public string SenderIdentity { get; internal set; }
        public DataPacketKind Kind { get; internal set; }
        public string Topic { get; internal set; }
    }

    public sealed partial class Peer
    {
        readonly RoomServer _server;
        readonly PeerLink _link;
        int _trackCounter;

        internal Peer(RoomServer server, Dispatcher dispatcher)
        {
            _server = server;
            _link = new PeerLink(this, dispatcher);
        }

        internal PeerLink Link => _link;
        Member Member => _link.Member;

        public RoomServer Server => _server;
        public string Room => Member.RoomName;
        public string Identity => Member.Identity;
        public string Name => Member.Name;
        public string Sid => Member.Sid;
        public IReadOnlyDictionary<string, string> Attributes => Member.Attributes;
        public bool IsJoined => Member.InRoom;

        /// <summary>A packet sent to this participant (or to everyone).</summary>
        public event Action<DataPacket> DataReceived;
        /// <summary>Another (visible) participant joined: identity.</summary>
        public event Action<string> ParticipantJoined;
        /// <summary>Another (visible) participant left: identity.</summary>
        public event Action<string> ParticipantLeft;
        /// <summary>The server took this participant out (removed, duplicate identity, shut down): reason.</summary>
        public event Action<string> Removed;

        /// <summary>Publishes a camera track of the given size (blank frames); returns its track sid.</summary>
        public string PublishVideo(string name, int width, int height, VideoRotation rotation = VideoRotation._0,
            TrackSource source = TrackSource.SourceCamera)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("video size must be positive");
            return Publish(new TrackInfo
            {
                Sid = RoomServer.NewSid("TR_"), Name = name ?? $"video{++_trackCounter}", Kind = TrackKind.KindVideo,
                Source = source, Width = width, Height = height, Rotation = rotation,
            });
        }

        /// <summary>Publishes a microphone track (silence); returns its track sid.</summary>
        public string PublishMicrophone(string name = "microphone", bool muted = false)
        {
            return Publish(new TrackInfo
            {
                Sid = RoomServer.NewSid("TR_"), Name = name ?? $"audio{++_trackCounter}", Kind = TrackKind.KindAudio,
                Source = TrackSource.SourceMicrophone, Muted = muted,
            });
        }

        string Publish(TrackInfo track)
        {
            var error = _server.Publish(Member, track);
            if (error != null) throw new InvalidOperationException(error);
            return track.Sid;
        }

        /// <summary>The sids of this participant's published tracks, optionally of one kind.</summary>
        public IReadOnlyList<string> TrackSids(TrackKind? kind = null)
        {
            return _server.TracksOf(Member).Where(t => kind == null || t.Kind == kind).Select(t => t.Sid).ToList();
        }

        public bool Unpublish(string trackSid) => _server.Unpublish(Member, trackSid);

        /// <summary>Mutes or unmutes every microphone track; false when there is none.</summary>
        public bool SetMicrophoneMuted(bool muted)
        {
            var any = false;
            foreach (var sid in MicrophoneSids()) any |= _server.SetTrackMuted(Member, sid, muted);
            return any;
        }

        List<string> MicrophoneSids()
        {
            return _server.TracksOf(Member).Where(t => t.Source == TrackSource.SourceMicrophone).Select(t => t.Sid).ToList();
        }

        public bool SetConnectionQuality(ConnectionQuality quality) => _server.SetQuality(Member, quality);

        /// <summary>Speaking at a level in (0, 1]; 0 stops. Updates the room's active speakers.</summary>
        public bool SetSpeaking(float level) => _server.SetSpeaking(Member, level);

        /// <summary>Sends a packet to the named identities, or to everyone else when none are named.</summary>
        public void SendData(byte[] data, bool reliable = true, string topic = null, params string[] destinationIdentities)
        {
            var error = _server.SendData(Member, data, reliable ? DataPacketKind.Reliable : DataPacketKind.Lossy,
                topic, destinationIdentities);
            if (error != null) throw new InvalidOperationException(error);
        }

        public void SendData(string text, bool reliable = true, string topic = null, params string[] destinationIdentities)
            => SendData(Encoding.UTF8.GetBytes(text ?? ""), reliable, topic, destinationIdentities);

        public void Leave() => _server.LeavePeer(Member);

        // ---- what the server tells it --------------------------------------------------------

        internal sealed class PeerLink : Endpoint
        {
            public readonly Peer Owner;

            public PeerLink(Peer owner, Dispatcher dispatcher) : base(dispatcher) { Owner = owner; }

            public override void OnParticipantJoined(ParticipantInfo participant) => Owner.ParticipantJoined?.Invoke(participant.Identity);
            public override void OnParticipantLeft(string identity) => Owner.ParticipantLeft?.Invoke(identity);
            public override void OnRemoved(string reason) => Owner.Removed?.Invoke(reason);

            public override void OnData(string senderIdentity, byte[] data, DataPacketKind kind, string topic) =>
                Owner.DataReceived?.Invoke(new DataPacket { Data = data, SenderIdentity = senderIdentity, Kind = kind, Topic = topic });
        }
    }
}
