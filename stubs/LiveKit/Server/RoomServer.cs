// Stand-in for a LiveKit server, run in-process: it admits clients whose HS256 token it can check
// with one of its API key/secret pairs, and relays joins, leaves, track publications, mutes, data
// packets, connection quality, active speakers and removals between the participants of a room.
// It is reached at ws://127.0.0.1:<port>; a URL naming no running server fails to connect.
using System;
using System.Collections.Generic;
using System.Linq;
using LiveKit.Proto;

namespace LiveKit.Server
{
    /// <summary>What the server tells about one participant.</summary>
    public sealed partial class ParticipantSummary
    {
        public string Sid { get; internal set; }
        public string Identity { get; internal set; }
        public string Name { get; internal set; }
        public string Metadata { get; internal set; }
        public IReadOnlyDictionary<string, string> Attributes { get; internal set; }
        public bool Hidden { get; internal set; }
        /// <summary>Published track sids.</summary>
        public IReadOnlyList<string> Tracks { get; internal set; }
    }

    public sealed partial class RoomServer : IDisposable
    {
        static readonly object Registry = new object();
        static readonly Dictionary<string, RoomServer> Running = new Dictionary<string, RoomServer>();
        static int _sidCounter;

        readonly object _gate = new object();
        readonly Dictionary<string, string> _keys;
        readonly Dictionary<string, ServerRoom> _rooms = new Dictionary<string, ServerRoom>();
        readonly List<(Endpoint endpoint, Action action)> _outbox = new List<(Endpoint, Action)>();
        readonly HostLink _host;
        bool _stopped;

        /// <summary>The server's own listener: room-level events for the host and the server stand-ins.</summary>
        sealed class HostLink : Endpoint
        {
            public HostLink(Dispatcher dispatcher) : base(dispatcher) { }
        }

        /// <summary>Someone (client or stand-in, hidden or not) joined a room: room name, participant.</summary>
        public event Action<string, ParticipantSummary> ParticipantJoined;
        /// <summary>Someone left or was removed from a room: room name, participant.</summary>
        public event Action<string, ParticipantSummary> ParticipantLeft;

        sealed class ServerRoom
        {
            public string Name, Sid;
            public readonly List<Member> Members = new List<Member>();
        }

        public string Host { get; }
        public int Port { get; }
        /// <summary>The address clients connect with: ws://127.0.0.1:port.</summary>
        public string Url => $"ws://{Host}:{Port}";

        /// <summary>
        /// Starts a server at ws://127.0.0.1:port accepting tokens signed with any of the key/secret
        /// pairs. Its own events run on the SynchronizationContext current here (at once when none).
        /// </summary>
        public RoomServer(int port, IDictionary<string, string> apiKeys)
        {
            Host = "127.0.0.1";
            Port = port;
            _host = new HostLink(Dispatcher.Current());
            _keys = new Dictionary<string, string>(apiKeys);
            lock (Registry)
            {
                if (Running.ContainsKey(Key(Host, Port)))
                    throw new InvalidOperationException($"A room server already runs at {Url}");
                Running[Key(Host, Port)] = this;
            }
        }

        public RoomServer(int port, string apiKey, string apiSecret)
            : this(port, new Dictionary<string, string> { [apiKey] = apiSecret }) { }

        static string Key(string host, int port) => host.ToLowerInvariant() + ":" + port;

        internal static string NewSid(string prefix)
        {
            var n = System.Threading.Interlocked.Increment(ref _sidCounter);
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant() + n.ToString("X4");
        }

        /// <summary>The running server a client URL points at (ws:// or http://, host and port), or null.</summary>
        public static RoomServer Find(string url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri)) return null;
            if (uri.Scheme != "ws" && uri.Scheme != "http") return null; // no TLS is served
            lock (Registry) return Running.TryGetValue(Key(uri.Host, uri.Port), out var s) ? s : null;
        }

        /// <summary>Stops every running server (a fresh start for the next test).</summary>
        public static void StopAll()
        {
            List<RoomServer> all;
            lock (Registry) all = Running.Values.ToList();
            foreach (var s in all) s.Dispose();
        }

        /// <summary>Stops the server: its URL stops answering and every participant is disconnected.</summary>
        public void Dispose()
        {
            lock (Registry)
            {
                if (Running.TryGetValue(Key(Host, Port), out var s) && s == this) Running.Remove(Key(Host, Port));
            }
            lock (_gate)
            {
                if (_stopped) return;
                _stopped = true;
                foreach (var room in _rooms.Values.ToList())
                    foreach (var m in room.Members.ToList())
                        RemoveLocked(m, "server shut down", true);
            }
            Flush();
        }

        // ---- sending -------------------------------------------------------------------------

        void Send(Member to, Action<Endpoint> message)
        {
            var ep = to.Endpoint;
            _outbox.Add((ep, () => message(ep)));
        }

        /// <summary>Posts what was queued under the lock, outside it, in order.</summary>
        void Flush()
        {
            List<(Endpoint endpoint, Action action)> batch;
            lock (_gate)
            {
                if (_outbox.Count == 0) return;
                batch = _outbox.ToList();
                _outbox.Clear();
            }
            foreach (var (endpoint, action) in batch) endpoint.Dispatcher.Post(action);
        }

        IEnumerable<Member> Others(Member m) =>
            _rooms.TryGetValue(m.RoomName, out var r) ? r.Members.Where(o => o != m) : Enumerable.Empty<Member>();

        // ---- joining and leaving -------------------------------------------------------------

        /// <summary>Checks the token and admits the client; returns the reason when refused.</summary>
        internal string Admit(string token, Endpoint endpoint)
        {
            try
            {
                lock (_gate)
                {
                    if (_stopped) return "server is not running";
                    var claims = TokenSigner.Verify(token, k => _keys.TryGetValue(k, out var s) ? s : null, out var error);
                    if (claims == null) return error;
                    var m = new Member
                    {
                        Sid = NewSid("PA_"), Identity = claims.Identity, Name = claims.Name ?? "", Metadata = claims.Metadata ?? "",
                        RoomName = claims.Room, Attributes = new Dictionary<string, string>(claims.Attributes),
                        CanPublish = claims.CanPublish, CanSubscribe = claims.CanSubscribe,
                        CanPublishData = claims.CanPublishData, Hidden = claims.Hidden, Endpoint = endpoint,
                    };
                    endpoint.Member = m;
                    JoinLocked(m);
                    return null;
                }
            }
            finally { Flush(); }
        }

        void JoinLocked(Member m)
        {
            if (!_rooms.TryGetValue(m.RoomName, out var room))
                _rooms[m.RoomName] = room = new ServerRoom { Name = m.RoomName, Sid = NewSid("RM_") };
            var old = room.Members.FirstOrDefault(o => o.Identity == m.Identity);
            if (old != null) RemoveLocked(old, "duplicate identity", true);
            if (!_rooms.ContainsKey(m.RoomName)) _rooms[m.RoomName] = room; // re-added if the old member emptied it

            var self = m.Snapshot();
            var others = room.Members.Where(o => !o.Hidden).Select(o => o.Snapshot()).ToList();
            var roomName = room.Name;
            var roomSid = room.Sid;
            Send(m, ep => ep.OnJoined(roomName, roomSid, self, others));
            if (!m.Hidden)
                foreach (var o in room.Members)
                    Send(o, ep => ep.OnParticipantJoined(self));
            room.Members.Add(m);
            m.InRoom = true;
            var joined = Summary(m);
            _outbox.Add((_host, () => ParticipantJoined?.Invoke(roomName, joined)));
        }

        static ParticipantSummary Summary(Member m) => new ParticipantSummary
        {
            Sid = m.Sid, Identity = m.Identity, Name = m.Name, Metadata = m.Metadata, Hidden = m.Hidden,
            Attributes = new Dictionary<string, string>(m.Attributes),
            Tracks = m.Tracks.Select(t => t.Sid).ToList(),
        };

        /// <summary>Takes a member out; tells the others, and the member itself when removed by the server.</summary>
        void RemoveLocked(Member m, string reason, bool tellSelf)
        {
            if (!m.InRoom) return;
            m.InRoom = false;
            if (!_rooms.TryGetValue(m.RoomName, out var room)) return;
            room.Members.Remove(m);
            if (!m.Hidden)
            {
                var identity = m.Identity;
                foreach (var o in room.Members) Send(o, ep => ep.OnParticipantLeft(identity));
                if (m.SpeakingLevel > 0) SendSpeakersLocked(room);
            }
            if (tellSelf) Send(m, ep => ep.OnRemoved(reason));
            // An emptied room is dropped at once, so whoever joins it next gets a fresh room sid;
            // a real LiveKit server keeps an emptied room open for a timeout before closing it.
            if (room.Members.Count == 0) _rooms.Remove(room.Name);
            var left = Summary(m);
            var roomName = room.Name;
            _outbox.Add((_host, () => ParticipantLeft?.Invoke(roomName, left)));
        }

        internal void Leave(Member m)
        {
            lock (_gate) RemoveLocked(m, "client initiated", false);
            Flush();
        }

        // ---- tracks --------------------------------------------------------------------------

        internal string Publish(Member m, TrackInfo track)
        {
            try
            {
                lock (_gate)
                {
                    if (!m.InRoom) return "not connected";
                    if (!m.CanPublish) return "participant has no permission to publish";
                    if (m.Tracks.Any(t => t.Sid == track.Sid)) return "track already published";
                    m.Tracks.Add(track);
                    if (!m.Hidden)
                    {
                        var copy = track.Clone();
                        foreach (var o in Others(m)) Send(o, ep => ep.OnTrackPublished(m.Identity, copy));
                    }
                    return null;
                }
            }
            finally { Flush(); }
        }

        internal bool Unpublish(Member m, string trackSid)
        {
            try
            {
                lock (_gate)
                {
                    var t = m.Tracks.FirstOrDefault(x => x.Sid == trackSid);
                    if (t == null) return false;
                    m.Tracks.Remove(t);
                    if (m.InRoom && !m.Hidden)
                        foreach (var o in Others(m)) Send(o, ep => ep.OnTrackUnpublished(m.Identity, trackSid));
                    return true;
                }
            }
            finally { Flush(); }
        }

        internal bool SetTrackMuted(Member m, string trackSid, bool muted)
        {
            try
            {
                lock (_gate)
                {
                    var t = m.Tracks.FirstOrDefault(x => x.Sid == trackSid);
                    if (t == null || !m.InRoom) return false;
                    t.Muted = muted;
                    Send(m, ep => ep.OnTrackMuted(m.Identity, trackSid, muted));
                    if (!m.Hidden)
                        foreach (var o in Others(m)) Send(o, ep => ep.OnTrackMuted(m.Identity, trackSid, muted));
                    return true;
                }
            }
            finally { Flush(); }
        }

        // ---- data ----------------------------------------------------------------------------

        /// <summary>Relays a packet to the named identities (all others when none are named).</summary>
        internal string SendData(Member m, byte[] data, DataPacketKind kind, string topic, IEnumerable<string> destinationIdentities)
        {
            try
            {
                lock (_gate)
                {
                    if (!m.InRoom) return "not connected";
                    if (!m.CanPublishData) return "participant has no permission to publish data";
                    var targets = destinationIdentities?.ToList();
                    var copy = (byte[])(data ?? Array.Empty<byte>()).Clone();
                    foreach (var o in Others(m))
                    {
                        if (targets != null && targets.Count > 0 && !targets.Contains(o.Identity)) continue;
                        Send(o, ep => ep.OnData(m.Identity, copy, kind, topic));
                    }
                    return null;
                }
            }
            finally { Flush(); }
        }

        // ---- quality and speakers ------------------------------------------------------------

        internal bool SetQuality(Member m, ConnectionQuality quality)
        {
            try
            {
                lock (_gate)
                {
                    if (!m.InRoom) return false;
                    // The quality is only ever what a caller last set; a real LiveKit server works
                    // it out from each participant's measured network conditions.
                    m.Quality = quality;
                    Send(m, ep => ep.OnConnectionQuality(m.Identity, quality));
                    if (!m.Hidden)
                        foreach (var o in Others(m)) Send(o, ep => ep.OnConnectionQuality(m.Identity, quality));
                    return true;
                }
            }
            finally { Flush(); }
        }

        internal bool SetSpeaking(Member m, float level)
        {
            try
            {
                lock (_gate)
                {
                    // Speaking levels come only from these calls, and active speakers go out only
                    // when a level changes; a real LiveKit server measures them from the published
                    // audio itself.
                    if (!m.InRoom || m.Hidden) return false;
                    if (m.SpeakingLevel == level) return true;
                    m.SpeakingLevel = level;
                    SendSpeakersLocked(_rooms[m.RoomName]);
                    return true;
                }
            }
            finally { Flush(); }
        }

        void SendSpeakersLocked(ServerRoom room)
        {
            var speakers = room.Members.Where(o => o.SpeakingLevel > 0 && !o.Hidden)
                .OrderByDescending(o => o.SpeakingLevel)
                .Select(o => new KeyValuePair<string, float>(o.Identity, o.SpeakingLevel)).ToList();
            foreach (var o in room.Members) Send(o, ep => ep.OnActiveSpeakers(speakers));
        }

        // ---- the host's side -----------------------------------------------------------------

        Member FindLocked(string room, string identity) =>
            _rooms.TryGetValue(room ?? "", out var r) ? r.Members.FirstOrDefault(m => m.Identity == identity) : null;

        /// <summary>
        /// Makes a stand-in participant join a room (no token: the server's own side). Its
        /// callbacks run on the SynchronizationContext current at this call (at once when none).
        /// </summary>
        public Peer Join(string room, string identity, string name = null, IDictionary<string, string> attributes = null,
            string metadata = null, bool hidden = false, bool canPublishData = true)
        {
            if (string.IsNullOrEmpty(room) || string.IsNullOrEmpty(identity)) throw new ArgumentException("room and identity are required");
            var peer = new Peer(this, Dispatcher.Current());
            try
            {
                lock (_gate)
                {
                    if (_stopped) throw new InvalidOperationException("server is not running");
                    var m = new Member
                    {
                        Sid = NewSid("PA_"), Identity = identity, Name = name ?? identity, Metadata = metadata ?? "",
                        RoomName = room, Hidden = hidden, CanPublishData = canPublishData, Endpoint = peer.Link,
                        Attributes = attributes != null ? new Dictionary<string, string>(attributes) : new Dictionary<string, string>(),
                    };
                    peer.Link.Member = m;
                    JoinLocked(m);
                }
            }
            finally { Flush(); }
            return peer;
        }

        /// <summary>The stand-in participant with this identity (in the given room, or any), or null.</summary>
        public Peer FindPeer(string identity, string room = null)
        {
            lock (_gate)
            {
                foreach (var r in _rooms.Values)
                {
                    if (room != null && r.Name != room) continue;
                    var m = r.Members.FirstOrDefault(x => x.Identity == identity && x.Endpoint is Peer.PeerLink);
                    if (m != null) return ((Peer.PeerLink)m.Endpoint).Owner;
                }
                return null;
            }
        }

        public IReadOnlyList<string> ListRooms()
        {
            lock (_gate) return _rooms.Keys.ToList();
        }

        public IReadOnlyList<ParticipantSummary> ListParticipants(string room)
        {
            lock (_gate)
            {
                if (!_rooms.TryGetValue(room ?? "", out var r)) return new List<ParticipantSummary>();
                return r.Members.Select(Summary).ToList();
            }
        }

        /// <summary>Removes a participant (client or stand-in) from a room, as the server API's RemoveParticipant.</summary>
        public bool RemoveParticipant(string room, string identity)
        {
            try
            {
                lock (_gate)
                {
                    var m = FindLocked(room, identity);
                    if (m == null) return false;
                    RemoveLocked(m, "removed by server", true);
                    return true;
                }
            }
            finally { Flush(); }
        }

        /// <summary>Reports a new connection quality for any participant of a room.</summary>
        public bool SetConnectionQuality(string room, string identity, ConnectionQuality quality)
        {
            Member m;
            lock (_gate) m = FindLocked(room, identity);
            return m != null && SetQuality(m, quality);
        }

        /// <summary>Marks any participant of a room as speaking at a level (0 = silent), updating active speakers.</summary>
        public bool SetSpeaking(string room, string identity, float level)
        {
            Member m;
            lock (_gate) m = FindLocked(room, identity);
            return m != null && SetSpeaking(m, level);
        }

        internal void LeavePeer(Member m) => Leave(m);

        internal List<TrackInfo> TracksOf(Member m)
        {
            lock (_gate) return m.Tracks.ConvertAll(t => t.Clone());
        }
    }
}
