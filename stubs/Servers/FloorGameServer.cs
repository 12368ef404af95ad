// Stand-in for the floors' authoritative game server: a hidden LiveKit participant "server" in a floor's
// data room that answers the clients' protobuf Envelopes (Ping -> Pong to the sender, WorldStateRequest ->
// WorldState to the sender, PlayerJoin / PlayerSit / PlayerMove / PlayerEmoji -> the player's new
// PlayerState to everyone) and drops a player who leaves the room.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using LiveKit.Proto;
using LiveKit.Server;
using Metaverse;

namespace Servers
{
    public sealed partial class FloorGameServer : IDisposable
    {
        /// <summary>The identity the clients address (ConstantsManager.ServerIdentity).</summary>
        public const string Identity = "server";
        /// <summary>Distance along X between the spawn slots of players who are in the room together.</summary>
        public const double SpawnSpacing = 1.5;

        private readonly object gate = new object();
        private readonly Peer peer;
        private readonly Dictionary<string, PlayerRecord> players = new Dictionary<string, PlayerRecord>();
        private readonly Dictionary<string, string> chairs = new Dictionary<string, string>();
        private long lastStamp;

        private sealed class PlayerRecord
        {
            public PlayerState State;
            public int Slot;
        }

        public string Room { get; }
        /// <summary>Where the first player appears (X, Y, Z and yaw); later ones stand SpawnSpacing apart.</summary>
        public (double X, double Y, double Z, double RotY) Spawn { get; set; }

        private FloorGameServer(RoomServer server, string room)
        {
            Room = room;
            peer = server.Join(room, Identity, Identity, hidden: true);
            peer.DataReceived += OnData;
            peer.ParticipantLeft += OnLeft;
        }

        /// <summary>Joins the data room as "server". Its callbacks run on the context current here (the loop).</summary>
        public static FloorGameServer Attach(RoomServer server, string room) => new FloorGameServer(server, room);

        /// <summary>Attaches a game server to the data room of every floor the running backend knows.</summary>
        public static IReadOnlyList<FloorGameServer> AttachAll(RoomServer server) =>
            Backend.FloorIds.Select(floorId => Attach(server, Backend.DataRoomName(floorId))).ToList();

        public void Dispose()
        {
            peer.DataReceived -= OnData;
            peer.ParticipantLeft -= OnLeft;
            if (peer.IsJoined) peer.Leave();
        }

        private void OnLeft(string identity)
        {
            lock (gate)
            {
                players.Remove(identity);
                ReleaseChair(identity);
            }
        }

        private void OnData(DataPacket packet)
        {
            Envelope envelope;
            try
            {
                envelope = Envelope.Parser.ParseFrom(packet.Data);
            }
            catch (InvalidProtocolBufferException)
            {
                return;
            }
            var sender = packet.SenderIdentity;
            var reliable = packet.Kind == DataPacketKind.Reliable;
            try
            {
                switch (envelope.Type)
                {
                    case "Ping":
                        var ping = Ping.Parser.ParseFrom(envelope.Payload);
                        var delay = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ping.Timestamp);
                        Send("Pong", new Pong { DelayMs = delay }, reliable, sender);
                        break;
                    case "WorldStateRequest":
                        var world = new WorldState();
                        lock (gate) world.Players.AddRange(players.Values.OrderBy(p => p.Slot).Select(p => p.State.Clone()));
                        Send("WorldState", world, true, sender);
                        break;
                    case "PlayerJoin":
                        Broadcast(Join(sender), true);
                        break;
                    case "PlayerSit":
                        var seated = Sit(sender, PlayerSit.Parser.ParseFrom(envelope.Payload), out var refused);
                        if (refused) Send("PlayerState", seated, reliable, sender);
                        else Broadcast(seated, reliable);
                        break;
                    case "PlayerMove":
                        Broadcast(Move(sender, PlayerMove.Parser.ParseFrom(envelope.Payload)), reliable);
                        break;
                    case "PlayerEmoji":
                        Broadcast(Emoji(sender, PlayerEmoji.Parser.ParseFrom(envelope.Payload)), reliable);
                        break;
                }
            }
            catch (InvalidProtocolBufferException)
            {
                // A payload that is not the message its type names is ignored.
            }
        }

        /// <summary>A new player gets the lowest free spawn slot; a player already in the game keeps its state.</summary>
        private PlayerState Join(string identity)
        {
            lock (gate)
            {
                if (!players.TryGetValue(identity, out var record))
                {
                    var slot = 0;
                    while (players.Values.Any(p => p.Slot == slot)) slot++;
                    var spawn = Spawn;
                    record = new PlayerRecord
                    {
                        Slot = slot,
                        State = new PlayerState
                        {
                            Id = identity, X = spawn.X + slot * SpawnSpacing, Y = spawn.Y, Z = spawn.Z, RotY = spawn.RotY,
                            Status = PlayerStatus.Idle, Emoji = string.Empty
                        }
                    };
                    players[identity] = record;
                }
                return record.State.Clone();
            }
        }

        /// <summary>Seats the player unless another player holds the chair (refused: its unchanged state).</summary>
        private PlayerState Sit(string identity, PlayerSit sit, out bool refused)
        {
            refused = false;
            lock (gate)
            {
                if (!players.TryGetValue(identity, out var record)) return null;
                refused = chairs.TryGetValue(sit.ChairId, out var holder) && holder != identity;
                if (refused) return record.State.Clone();
                ReleaseChair(identity);
                chairs[sit.ChairId] = identity;
                record.State.X = sit.X;
                record.State.Y = sit.Y;
                record.State.Z = sit.Z;
                record.State.RotY = sit.RotY;
                record.State.Status = PlayerStatus.Sitting;
                return record.State.Clone();
            }
        }

        private PlayerState Move(string identity, PlayerMove move)
        {
            lock (gate)
            {
                if (!players.TryGetValue(identity, out var record)) return null;
                if (move.Status != PlayerStatus.Sitting) ReleaseChair(identity);
                record.State.X = move.X;
                record.State.Y = move.Y;
                record.State.Z = move.Z;
                record.State.RotY = move.RotY;
                record.State.Status = move.Status;
                return record.State.Clone();
            }
        }

        private PlayerState Emoji(string identity, PlayerEmoji emoji)
        {
            lock (gate)
            {
                if (!players.TryGetValue(identity, out var record)) return null;
                record.State.Emoji = emoji.Emoji;
                return record.State.Clone();
            }
        }

        private void ReleaseChair(string identity)
        {
            foreach (var chair in chairs.Where(c => c.Value == identity).Select(c => c.Key).ToList()) chairs.Remove(chair);
        }

        private void Broadcast(PlayerState state, bool reliable)
        {
            if (state != null) Send("PlayerState", state, reliable);
        }

        /// <summary>Sends one Envelope to the named identities (everyone when none), stamped with a rising UTC ms time.</summary>
        private void Send(string type, IMessage message, bool reliable, params string[] destinations)
        {
            long stamp;
            lock (gate) stamp = lastStamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastStamp + 1);
            var envelope = new Envelope { Type = type, Payload = message.ToByteString(), Timestamp = stamp };
            if (peer.IsJoined) peer.SendData(envelope.ToByteArray(), reliable, null, destinations);
        }
    }
}
