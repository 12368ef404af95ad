// Shared steps of the floor-scene tests: arriving on a floor (logged in through the login scene, waiting
// for the local avatar the server's state spawns), other players as `peer` commands, what an avatar or
// icon shows, and the envelopes a stand-in player sends straight to the local client.
using System;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Metaverse;
using UnityEngine;
using UnityEngine.UI;

public abstract class FloorWorldTest : FloorsTest
{
    /// <summary>Logs in and waits until the local avatar stands on the user's first floor.</summary>
    protected void EnterFloor(string user, string floorId)
    {
        Login(user, user + "-pass", floorId);
        RunUntil(() => LocalCharacter.Instance, because: "the local avatar did not spawn");
        Engine.Frame();
    }

    protected void Peer(string command) => Command("peer " + command);

    /// <summary>The local avatar is put at x, z (as the host's `place` does), then the trigger step runs.</summary>
    protected void Place(float x, float z)
    {
        Command(FormattableString.Invariant($"place {x} {z}"));
        Engine.Frame();
    }

    protected static Vector3 At(GameObject go) => go.transform.position;

    protected static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 0.01f;

    /// <summary>The sprite name an Image shows, or null.</summary>
    protected string Sprite(string path) => Get<Image>(path).sprite?.name;

    /// <summary>The texts of the emoji tag that follows the player with this identity ("" when hidden).</summary>
    protected static string EmojiOf(string identity)
    {
        var tag = UnityEngine.Object.FindObjectsOfType<EmojiTag>().Single(t => t.Participant.Identity == identity);
        var text = tag.GetComponentInChildren<TMPro.TMP_Text>();
        return text == null ? "" : text.text;
    }

    protected int CountLogs(string text) => Logs.Count(l => l.message.Contains(text));

    /// <summary>An envelope a stand-in player sends straight to the local client (not through the game server).</summary>
    protected static void SendToClient(string from, string type, IMessage message, long timestamp)
    {
        var envelope = new Envelope { Type = type, Payload = message.ToByteString(), Timestamp = timestamp };
        FloorsHost.FindPlayer(from).SendData(envelope.ToByteArray(), true, null, LocalCharacter.Instance.Participant.Identity);
    }

    protected static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>What the program prints on standard output (Application.OpenURL prints there) from the action until expected shows.</summary>
    protected string PrintedUntil(string expected, Action action)
    {
        var saved = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(writer));
        try
        {
            action();
            RunUntil(() => writer.ToString().Contains(expected), because: $"\"{expected}\" was not printed");
        }
        finally { Console.SetOut(saved); }
        return writer.ToString();
    }
}
