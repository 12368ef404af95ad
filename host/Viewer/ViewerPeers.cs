// The viewer's `peer` host command: stand-in participants (students, teachers, other viewers) in a
// class-code room of the viewer's LiveKit room server (ViewerServers.Room). Without room=CODE a
// command acts in the room the viewer program has joined.
//   peer join NAME [role=ROLE] [device=MODEL] [video=WxH] [rot=0|90|180|270] [mic] [room=CODE]
//   peer video NAME WxH [rot=R]   peer mic NAME   peer mute NAME   peer unmute NAME
//   peer unpublish NAME video|mic   peer leave NAME   peer list [room=CODE]
using System;
using System.Collections.Generic;
using System.Linq;
using LiveKit.Proto;
using LiveKit.Server;

public static class ViewerPeers
{
    private const string Usage = "usage: peer join|video|mic|mute|unmute|unpublish|leave|list ...";

    public static void Register() => HostCommands.Register("peer", args => Console.Out.WriteLine(Run(args)));

    /// <summary>Runs one `peer` command (the words after "peer"); returns what happened.</summary>
    public static string Run(params string[] args)
    {
        var server = ViewerServers.Room ?? throw new InvalidOperationException("the room server is not running");
        if (args.Length == 0) throw new ArgumentException(Usage);
        var options = args.Skip(1).Where(a => a.Contains('=')).ToDictionary(a => a.Split('=', 2)[0], a => a.Split('=', 2)[1]);
        var words = args.Skip(1).Where(a => !a.Contains('=')).ToList();
        if (args[0] == "list")
        {
            var room = options.TryGetValue("room", out var r) ? r : ViewerRoom(server);
            return $"room {room}: " + string.Join(", ", server.ListParticipants(room).Select(p =>
                $"{p.Identity} ({string.Join(" ", p.Attributes.Select(a => a.Key + "=" + a.Value))}; {p.Tracks.Count} tracks)"));
        }
        if (words.Count == 0) throw new ArgumentException(Usage);
        var name = words[0];
        if (args[0] == "join")
        {
            var room = options.TryGetValue("room", out var r) ? r : ViewerRoom(server);
            var attributes = new Dictionary<string, string>();
            if (options.TryGetValue("role", out var role)) attributes["role"] = role;
            if (options.TryGetValue("device", out var device)) attributes["deviceModel"] = device;
            var peer = server.Join(room, name, name, attributes);
            var done = $"{name} joined {room}";
            if (options.TryGetValue("video", out var size)) done += ", " + PublishVideo(peer, size, options);
            if (words.Contains("mic")) done += ", " + PublishMic(peer);
            return done;
        }
        var found = server.FindPeer(name) ?? throw new ArgumentException($"no stand-in participant {name}");
        switch (args[0])
        {
            case "video": return PublishVideo(found, words.Count > 1 ? words[1] : throw new ArgumentException("usage: peer video NAME WxH"), options);
            case "mic": return PublishMic(found);
            case "mute":
            case "unmute":
                if (!found.SetMicrophoneMuted(args[0] == "mute")) return $"{name} has no microphone";
                return $"{name} microphone {args[0]}d";
            case "unpublish":
                var kind = words.Count > 1 && words[1] == "mic" ? TrackKind.KindAudio : TrackKind.KindVideo;
                var sids = found.TrackSids(kind);
                foreach (var sid in sids) found.Unpublish(sid);
                return $"{name} unpublished {sids.Count} {(kind == TrackKind.KindAudio ? "mic" : "video")} track(s)";
            case "leave":
                found.Leave();
                return $"{name} left {found.Room}";
        }
        throw new ArgumentException(Usage);
    }

    private static string PublishVideo(Peer peer, string size, Dictionary<string, string> options)
    {
        var wh = size.Split('x');
        if (wh.Length != 2 || !int.TryParse(wh[0], out var width) || !int.TryParse(wh[1], out var height))
            throw new ArgumentException($"video size {size}: expected WxH");
        var rotation = VideoRotation._0;
        if (options.TryGetValue("rot", out var rot) && !Enum.TryParse("_" + rot, out rotation))
            throw new ArgumentException($"rotation {rot}: expected 0, 90, 180 or 270");
        peer.PublishVideo("camera", width, height, rotation);
        return $"video {width}x{height}" + (rotation == VideoRotation._0 ? "" : $" rotated {rot}");
    }

    private static string PublishMic(Peer peer)
    {
        peer.PublishMicrophone();
        return "mic";
    }

    /// <summary>The room where a client (not a stand-in) with role viewer is; else the only room.</summary>
    private static string ViewerRoom(RoomServer server)
    {
        var rooms = server.ListRooms();
        foreach (var room in rooms)
            if (server.ListParticipants(room).Any(p => server.FindPeer(p.Identity, room) == null
                                                       && p.Attributes.TryGetValue("role", out var role) && role == "viewer"))
                return room;
        if (rooms.Count == 1) return rooms[0];
        throw new ArgumentException("the viewer is in no room: name one with room=CODE");
    }
}
