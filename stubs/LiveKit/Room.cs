// Stand-in for the LiveKit Unity SDK's Room: connects with a URL and a token to the in-process
// room server (LiveKit.Server.RoomServer), mirrors the room's participants and publications, and
// raises the SDK's room events on the thread of the SynchronizationContext current at Connect.
using System;
using System.Collections.Generic;
using System.Linq;
using LiveKit.Proto;
using LiveKit.Server;
using UnityEngine;

namespace LiveKit
{
    public sealed partial class RoomOptions
    {
        public bool AutoSubscribe { get; set; } = true;
        /// <summary>
        /// Connect in this stub reads only AutoSubscribe, so Dynacast, AdaptiveStream and
        /// JoinRetries are kept but have no effect. In LiveKit, dynacast pauses video layers nobody
        /// is watching, and adaptive stream scales subscribed video to the size it is shown at.
        /// </summary>
        public bool Dynacast { get; set; }
        public bool AdaptiveStream { get; set; }
        public int JoinRetries { get; set; } = 3;
    }

    public partial class Room
    {
        public delegate void ParticipantDelegate(RemoteParticipant participant);
        public delegate void RemotePublishDelegate(RemoteTrackPublication publication, RemoteParticipant participant);
        public delegate void LocalPublishDelegate(LocalTrackPublication publication, LocalParticipant participant);
        public delegate void SubscribeDelegate(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant);
        public delegate void MuteDelegate(TrackPublication publication, Participant participant);
        public delegate void DataDelegate(byte[] data, Participant participant, DataPacketKind kind, string topic);
        public delegate void ConnectionQualityChangeDelegate(ConnectionQuality quality, Participant participant);
        public delegate void ConnectionStateChangeDelegate(ConnectionState connectionState);
        public delegate void SpeakersChangeDelegate(List<Participant> speakers);
        public delegate void DisconnectDelegate(Room room);

        public event ParticipantDelegate ParticipantConnected;
        public event ParticipantDelegate ParticipantDisconnected;
        public event RemotePublishDelegate TrackPublished;
        public event RemotePublishDelegate TrackUnpublished;
        public event SubscribeDelegate TrackSubscribed;
        public event SubscribeDelegate TrackUnsubscribed;
        public event LocalPublishDelegate LocalTrackPublished;
        public event LocalPublishDelegate LocalTrackUnpublished;
        public event MuteDelegate TrackMuted;
        public event MuteDelegate TrackUnmuted;
        public event DataDelegate DataReceived;
        public event ConnectionQualityChangeDelegate ConnectionQualityChanged;
        public event ConnectionStateChangeDelegate ConnectionStateChanged;
        public event SpeakersChangeDelegate ActiveSpeakersChanged;
        public event DisconnectDelegate Disconnected;

        readonly Dictionary<string, RemoteParticipant> _remote = new Dictionary<string, RemoteParticipant>();

        internal RoomLink Link { get; private set; }

        public string Name { get; private set; }
        public string Sid { get; private set; }
        public ConnectionState ConnectionState { get; private set; } = ConnectionState.ConnDisconnected;
        public bool IsConnected => ConnectionState == ConnectionState.ConnConnected;
        public LocalParticipant LocalParticipant { get; private set; }
        /// <summary>Remote participants keyed by identity.</summary>
        public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remote;

        /// <summary>
        /// Connects to the server the URL names; the instruction ends with IsError when no server
        /// answers there, the token is refused, or the room is already connecting.
        /// </summary>
        public ConnectInstruction Connect(string url, string token, RoomOptions options)
        {
            var instruction = new ConnectInstruction();
            var dispatcher = Dispatcher.Current();
            string error;
            var server = RoomServer.Find(url);
            if (Link != null) error = "room is already connected";
            else if (server == null) error = $"no server answers at '{url}'";
            else
            {
                var link = new RoomLink(this, server, dispatcher, instruction, (options ?? new RoomOptions()).AutoSubscribe);
                Link = link;
                error = server.Admit(token, link);
                if (error != null && Link == link) Link = null;
            }
            if (error != null)
            {
                Debug.LogError($"LiveKit: could not connect: {error}");
                dispatcher.Post(() => instruction.Finish(true));
            }
            return instruction;
        }

        /// <summary>Leaves the room; ConnectionStateChanged(ConnDisconnected) and Disconnected follow.</summary>
        public void Disconnect()
        {
            var link = Link;
            if (link == null) return;
            Link = null;
            link.Dead = true;
            link.Server.Leave(link.Member);
            link.Instruction.Finish(true);
            if (!link.Joined) return;
            EndSubscriptions();
            ConnectionState = ConnectionState.ConnDisconnected;
            link.Dispatcher.Post(RaiseDisconnected);
        }

        void EndSubscriptions()
        {
            foreach (var p in _remote.Values)
                foreach (var pub in p.TrackMap.Values)
                    if (pub.Track is RemoteVideoTrack v) v.Live = false;
        }

        void RaiseDisconnected()
        {
            Dispatcher.Run(() => ConnectionStateChanged?.Invoke(ConnectionState.ConnDisconnected));
            Dispatcher.Run(() => Disconnected?.Invoke(this));
        }

        static void Raise(Action action) => Dispatcher.Run(action);

        // ---- local-side calls ----------------------------------------------------------------

        internal void SendTrackMuted(LocalAudioTrack track, bool muted)
        {
            var link = Link;
            if (link != null && link.Joined) link.Server.SetTrackMuted(link.Member, track.Sid, muted);
        }

        internal void RaiseLocalTrackPublished(LocalTrackPublication publication, LocalParticipant participant) =>
            Raise(() => LocalTrackPublished?.Invoke(publication, participant));

        internal void RaiseLocalTrackUnpublished(LocalTrackPublication publication, LocalParticipant participant) =>
            Raise(() => LocalTrackUnpublished?.Invoke(publication, participant));

        // ---- what the server sends (run on the loop's thread) --------------------------------

        internal void ApplyJoined(RoomLink link, string roomName, string roomSid, ParticipantInfo self, List<ParticipantInfo> others)
        {
            link.Joined = true;
            Name = roomName;
            Sid = roomSid;
            _remote.Clear();
            LocalParticipant = new LocalParticipant { Room = this };
            LocalParticipant.Fill(self);
            link.CanSubscribe = self.CanSubscribe;
            foreach (var info in others) AddRemote(info);
            ConnectionState = ConnectionState.ConnConnected;
            link.Instruction.Finish(false);
            Raise(() => ConnectionStateChanged?.Invoke(ConnectionState.ConnConnected));
            // Tracks already in the room are subscribed once the connection is up.
            link.Dispatcher.Post(() =>
            {
                if (link.Dead) return;
                foreach (var p in _remote.Values.ToList())
                    foreach (var pub in p.TrackMap.Values.OfType<RemoteTrackPublication>().ToList())
                        Subscribe(link, p, pub);
            });
        }

        RemoteParticipant AddRemote(ParticipantInfo info)
        {
            var p = new RemoteParticipant { Room = this };
            p.Fill(info);
            foreach (var t in info.Tracks) p.TrackMap[t.Sid] = NewPublication(t);
            _remote[p.Identity] = p;
            return p;
        }

        static RemoteTrackPublication NewPublication(TrackInfo t) => new RemoteTrackPublication
        {
            Sid = t.Sid, Name = t.Name, Kind = t.Kind, Source = t.Source, Muted = t.Muted,
            Width = t.Width, Height = t.Height, Rotation = t.Rotation,
        };

        void Subscribe(RoomLink link, RemoteParticipant participant, RemoteTrackPublication publication)
        {
            if (!link.AutoSubscribe || !link.CanSubscribe || publication.Track != null) return;
            IRemoteTrack track = publication.Kind == TrackKind.KindVideo
                ? new RemoteVideoTrack { Sid = publication.Sid, Name = publication.Name, Kind = publication.Kind, Muted = publication.Muted, Publication = publication, Live = true }
                : new RemoteAudioTrack { Sid = publication.Sid, Name = publication.Name, Kind = publication.Kind, Muted = publication.Muted, Publication = publication, Owner = participant };
            publication.Track = track;
            Raise(() => TrackSubscribed?.Invoke(track, publication, participant));
        }

        void Unsubscribe(RemoteParticipant participant, RemoteTrackPublication publication)
        {
            if (publication.Track is not IRemoteTrack track) return;
            if (track is RemoteVideoTrack v) v.Live = false;
            publication.Track = null;
            Raise(() => TrackUnsubscribed?.Invoke(track, publication, participant));
        }

        internal void ApplyParticipantJoined(ParticipantInfo info)
        {
            var p = AddRemote(info);
            Raise(() => ParticipantConnected?.Invoke(p));
        }

        internal void ApplyParticipantLeft(string identity)
        {
            if (!_remote.TryGetValue(identity, out var p)) return;
            foreach (var pub in p.TrackMap.Values.OfType<RemoteTrackPublication>().ToList())
            {
                Unsubscribe(p, pub);
                p.TrackMap.Remove(pub.Sid);
                Raise(() => TrackUnpublished?.Invoke(pub, p));
            }
            _remote.Remove(identity);
            Raise(() => ParticipantDisconnected?.Invoke(p));
        }

        internal void ApplyTrackPublished(RoomLink link, string identity, TrackInfo info)
        {
            if (!_remote.TryGetValue(identity, out var p)) return;
            var pub = NewPublication(info);
            p.TrackMap[pub.Sid] = pub;
            Raise(() => TrackPublished?.Invoke(pub, p));
            Subscribe(link, p, pub);
        }

        internal void ApplyTrackUnpublished(string identity, string trackSid)
        {
            if (!_remote.TryGetValue(identity, out var p) || !p.TrackMap.TryGetValue(trackSid, out var found)) return;
            var pub = (RemoteTrackPublication)found;
            Unsubscribe(p, pub);
            p.TrackMap.Remove(trackSid);
            Raise(() => TrackUnpublished?.Invoke(pub, p));
        }

        internal void ApplyTrackMuted(string identity, string trackSid, bool muted)
        {
            Participant p = LocalParticipant != null && LocalParticipant.Identity == identity
                ? LocalParticipant
                : _remote.TryGetValue(identity, out var r) ? r : null;
            if (p == null || !p.TrackMap.TryGetValue(trackSid, out var pub) || pub.Muted == muted) return;
            pub.Muted = muted;
            if (pub.Track is Track t && p is RemoteParticipant) t.Muted = muted;
            if (muted) Raise(() => TrackMuted?.Invoke(pub, p));
            else Raise(() => TrackUnmuted?.Invoke(pub, p));
        }

        internal void ApplyData(string senderIdentity, byte[] data, DataPacketKind kind, string topic)
        {
            _remote.TryGetValue(senderIdentity, out var sender);
            Raise(() => DataReceived?.Invoke(data, sender, kind, topic));
        }

        internal void ApplyConnectionQuality(string identity, ConnectionQuality quality)
        {
            Participant p = LocalParticipant != null && LocalParticipant.Identity == identity
                ? LocalParticipant
                : _remote.TryGetValue(identity, out var r) ? r : null;
            if (p == null) return;
            p.ConnectionQuality = quality;
            Raise(() => ConnectionQualityChanged?.Invoke(quality, p));
        }

        internal void ApplyActiveSpeakers(List<KeyValuePair<string, float>> speakers)
        {
            var all = _remote.Values.Cast<Participant>().Append(LocalParticipant).ToList();
            foreach (var p in all)
            {
                p.IsSpeaking = false;
                p.AudioLevel = 0;
            }
            var list = new List<Participant>();
            foreach (var kv in speakers)
            {
                var p = all.FirstOrDefault(x => x.Identity == kv.Key);
                if (p == null) continue;
                p.IsSpeaking = true;
                p.AudioLevel = kv.Value;
                list.Add(p);
            }
            Raise(() => ActiveSpeakersChanged?.Invoke(list));
        }

        internal void ApplyRemoved(RoomLink link, string reason)
        {
            Debug.LogWarning($"LiveKit: disconnected from room '{Name}': {reason}");
            Link = null;
            link.Dead = true;
            link.Instruction.Finish(true);
            if (!link.Joined) return;
            EndSubscriptions();
            ConnectionState = ConnectionState.ConnDisconnected;
            RaiseDisconnected();
        }
    }

    /// <summary>One connection of a Room to the server; messages for a closed connection are dropped.</summary>
    internal sealed class RoomLink : Endpoint
    {
        public readonly Room Room;
        public readonly RoomServer Server;
        public readonly ConnectInstruction Instruction;
        public readonly bool AutoSubscribe;
        public bool CanSubscribe = true;
        public bool Joined, Dead;

        public RoomLink(Room room, RoomServer server, Dispatcher dispatcher, ConnectInstruction instruction, bool autoSubscribe)
            : base(dispatcher)
        {
            Room = room;
            Server = server;
            Instruction = instruction;
            AutoSubscribe = autoSubscribe;
        }

        public override void OnJoined(string roomName, string roomSid, ParticipantInfo self, List<ParticipantInfo> others)
        {
            if (!Dead) Room.ApplyJoined(this, roomName, roomSid, self, others);
        }
        public override void OnParticipantJoined(ParticipantInfo participant) { if (Live) Room.ApplyParticipantJoined(participant); }
        public override void OnParticipantLeft(string identity) { if (Live) Room.ApplyParticipantLeft(identity); }
        public override void OnTrackPublished(string identity, TrackInfo track) { if (Live) Room.ApplyTrackPublished(this, identity, track); }
        public override void OnTrackUnpublished(string identity, string trackSid) { if (Live) Room.ApplyTrackUnpublished(identity, trackSid); }
        public override void OnTrackMuted(string identity, string trackSid, bool muted) { if (Live) Room.ApplyTrackMuted(identity, trackSid, muted); }
        public override void OnData(string senderIdentity, byte[] data, DataPacketKind kind, string topic) { if (Live) Room.ApplyData(senderIdentity, data, kind, topic); }
        public override void OnConnectionQuality(string identity, ConnectionQuality quality) { if (Live) Room.ApplyConnectionQuality(identity, quality); }
        public override void OnActiveSpeakers(List<KeyValuePair<string, float>> speakers) { if (Live) Room.ApplyActiveSpeakers(speakers); }
        public override void OnRemoved(string reason) { if (!Dead) Room.ApplyRemoved(this, reason); }

        bool Live => Joined && !Dead;
    }
}
