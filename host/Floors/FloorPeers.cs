// The floors' `peer` commands: other players as stand-in participants of the LiveKit stand-in. A player
// joins a floor's data room and talks to its game server as a client does (PlayerJoin, PlayerMove,
// PlayerEmoji envelopes to "server"), and may also join a room's audio room with a microphone.
//   peer join NAME [FLOOR]          joins the data room of FLOOR (default: the floor shown) and sends PlayerJoin
//   peer move NAME X Z [YAW]        PlayerMove to X, Z facing YAW (idle)
//   peer emoji NAME [EMOJI]         PlayerEmoji (none clears it)
//   peer room NAME ROOM [muted]     joins ROOM's audio room and publishes a microphone (muted or not)
//   peer mute NAME / peer unmute NAME   mutes or unmutes its microphone
//   peer quality NAME excellent|good|poor|lost   its connection quality (in the audio room, else the data room)
//   peer leave NAME [floor|room]    leaves the data room, the audio room, or both
// NAME is the participant's identity and name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Google.Protobuf;
using LiveKit.Proto;
using LiveKit.Server;
using Metaverse;
using Servers;

public static partial class FloorsHost
{
    private sealed class StandInPlayer
    {
        public LiveKit.Server.Peer Floor, Room;
    }

    private static readonly Dictionary<string, StandInPlayer> s_players = new Dictionary<string, StandInPlayer>();

    /// <summary>The stand-in participant of NAME in the data room (floor) or the audio room, or null.</summary>
    public static LiveKit.Server.Peer FindPlayer(string name, bool audioRoom = false)
    {
        if (!s_players.TryGetValue(name, out var player)) return null;
        var peer = audioRoom ? player.Room : player.Floor;
        return peer != null && peer.Server == LiveKitServer && peer.IsJoined ? peer : null;
    }

    public static string Peer(string[] args)
    {
        const string usage = "usage: peer join|move|emoji|room|mute|unmute|quality|leave NAME ...";
        if (args.Length < 2) return usage;
        var name = args[1];
        if (!s_players.TryGetValue(name, out var player)) s_players[name] = player = new StandInPlayer();
        var floor = FindPlayer(name);
        var room = FindPlayer(name, audioRoom: true);

        switch (args[0].ToLowerInvariant())
        {
            case "join":
                var floorId = args.Length > 2 ? args[2] : FloorConnection.Instance ? FloorConnection.Instance.GetCurrentFloorId() : null;
                if (floorId == null) return "peer join: no floor shown; name one";
                floor?.Leave();
                player.Floor = LiveKitServer.Join(Backend.DataRoomName(floorId), name, name);
                Send(player.Floor, "PlayerJoin", new Empty());
                return $"{name} joined {player.Floor.Room}";
            case "move":
                if (floor == null) return $"{name} is in no floor";
                if (args.Length < 4 || !TryNumber(args[2], out var x) || !TryNumber(args[3], out var z)) return "usage: peer move NAME X Z [YAW]";
                var yaw = args.Length > 4 && TryNumber(args[4], out var y) ? y : 0;
                Send(floor, "PlayerMove", new PlayerMove { X = x, Y = 0, Z = z, RotY = yaw, Status = PlayerStatus.Idle });
                return FormattableString.Invariant($"{name} moves to ({x}, {z}) facing {yaw}");
            case "emoji":
                if (floor == null) return $"{name} is in no floor";
                var emoji = args.Length > 2 ? args[2] : "";
                Send(floor, "PlayerEmoji", new PlayerEmoji { Emoji = emoji });
                return emoji.Length > 0 ? $"{name} shows {emoji}" : $"{name} clears its emoji";
            case "room":
                if (args.Length < 3) return "usage: peer room NAME ROOM [muted]";
                room?.Leave();
                player.Room = LiveKitServer.Join(args[2], name, name);
                player.Room.PublishMicrophone(muted: args.Length > 3 && args[3] == "muted");
                return $"{name} joined room {args[2]}" + (args.Length > 3 && args[3] == "muted" ? " (microphone muted)" : "");
            case "mute":
            case "unmute":
                if (room == null) return $"{name} is in no room";
                room.SetMicrophoneMuted(args[0].ToLowerInvariant() == "mute");
                return $"{name} {args[0].ToLowerInvariant()}s its microphone";
            case "quality":
                var target = room ?? floor;
                if (target == null) return $"{name} is in no room";
                if (args.Length < 3 || !Enum.TryParse<ConnectionQuality>("Quality" + args[2], true, out var quality)) return "usage: peer quality NAME excellent|good|poor|lost";
                target.SetConnectionQuality(quality);
                return $"{name}'s connection is {args[2].ToLowerInvariant()}";
            case "leave":
                var which = args.Length > 2 ? args[2] : "";
                if (which != "room") floor?.Leave();
                if (which != "floor") room?.Leave();
                return $"{name} left" + (which.Length > 0 ? " its " + which : "");
        }
        return usage;
    }

    private static bool TryNumber(string s, out double value) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>An Envelope to the game server, stamped with the sender's UTC milliseconds, as the client sends it.</summary>
    private static void Send(LiveKit.Server.Peer peer, string type, IMessage message)
    {
        var envelope = new Envelope { Type = type, Payload = message.ToByteString(), Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        peer.SendData(envelope.ToByteArray(), true, null, FloorGameServer.Identity);
    }
}
