// The kiosk's start: `dotnet run --project host -- kiosk [--android]`. Starts the backend stand-in (token API),
// the LiveKit room server and the agent stand-in, points the code's settings at them, builds the kiosk scene
// (KioskScene) and adds the kiosk's commands:
//   peer send TOPIC [PAYLOAD]      the agent sends {"topic":TOPIC,"payload":PAYLOAD}; PAYLOAD is a text, or
//                                  key=value words that make a JSON object (emotionName=happy emotionValue=0.8)
//   peer topic TOPIC [PAYLOAD]     the agent sends PAYLOAD alone under the LiveKit data topic TOPIC
//   peer say TEXT                  the agent speaks TEXT (start, transcription, stop)
//   peer vision WIDTH HEIGHT       the agent sends vision_image with the URL of an image of that size
//   peer leave | peer join         the agent leaves / joins the kiosk's room again
//   peer list                      the rooms and their participants
//   mic LEVEL                      what the stand-in microphones hear (0..1)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Animancer;
using LiveKit.Server;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;

public static partial class HostPrograms
{
    static partial void RegisterKiosk() => Add("kiosk", Kiosk.Setup);
}

public static class Kiosk
{
    public const int LiveKitPort = 7880;
    public const string ApiKey = "kiosk-key";
    public const string ApiSecret = "kiosk-secret-for-the-local-room-server";

    public static RoomServer LiveKitServer { get; private set; }
    public static Agent Agent { get; private set; }

    public static void Setup(string[] args)
    {
        Stop();
        Engine.Resetting += Stop;
        Backend.Start();
        LiveKitServer = new RoomServer(LiveKitPort, ApiKey, ApiSecret);
        Backend.UseLiveKit(LiveKitServer.Url, ApiKey, ApiSecret);
        Agent = Agent.Start(LiveKitServer);

        Engine.ResourcesFolder = Path.Combine(AppContext.BaseDirectory, "Resources");
        RegisterCommands();
        Engine.RegisterScene(KioskScene.Name, KioskScene.Build);
        Engine.LoadFirstScene(KioskScene.Name);
    }

    /// <summary>Stops the kiosk's servers (once, at the next engine reset after its start).</summary>
    private static void Stop()
    {
        Engine.Resetting -= Stop;
        if (LiveKitServer == null) return;
        Agent?.Dispose();
        Agent = null;
        LiveKitServer?.Dispose();
        LiveKitServer = null;
        Backend.Stop();
    }

    private static void RegisterCommands()
    {
        if (!HostCommands.Describers.Contains(DescribeAvatar)) HostCommands.Describers.Add(DescribeAvatar);
        HostCommands.Register("mic", a => Microphone.InputLevel = float.Parse(Arg(a, 0, "mic LEVEL"), System.Globalization.CultureInfo.InvariantCulture));
        HostCommands.Register("peer", Peer);
    }

    private static void Peer(string[] a)
    {
        const string usage = "peer send|topic TOPIC [PAYLOAD] | say TEXT | vision WIDTH HEIGHT | leave | join | list";
        switch (Arg(a, 0, usage))
        {
            case "send": Agent.Send(Arg(a, 1, usage), Payload(a)); break;
            case "topic": Agent.Send(Arg(a, 1, usage), Payload(a) ?? "", asDataTopic: true); break;
            case "say": Agent.Say(Arg(a, 1, usage)); break;
            case "vision": Console.Out.WriteLine(Agent.SendVisionImage(int.Parse(Arg(a, 1, usage)), int.Parse(Arg(a, 2, usage)))); break;
            case "leave": Agent.Leave(); break;
            case "join": Agent.Join(); break;
            case "list":
                foreach (var room in LiveKitServer.ListRooms())
                    Console.Out.WriteLine($"{room}: {string.Join(", ", LiveKitServer.ListParticipants(room).Select(p => p.Identity))}");
                break;
            default: throw new ArgumentException("usage: " + usage);
        }
    }

    /// <summary>For `show`: the avatar's state, the clip playing on each Animancer layer, the blend shapes that are open, a bar's fill.</summary>
    public static string DescribeAvatar(GameObject go)
    {
        var parts = new List<string>();
        if (go.GetComponent<UnityEngine.UI.Image>() is UnityEngine.UI.Image bar && bar && bar.type == UnityEngine.UI.Image.Type.Filled)
            parts.Add($"fill {bar.fillAmount:0.00}");
        if (go.GetComponent<AnimationManager>() is AnimationManager m && m && m.GetCurrentState() != null)
            parts.Add($"state {m.GetCurrentState().StateID}" + (m.isDancing ? " dancing" : ""));
        if (go.GetComponent<AnimancerComponent>() is AnimancerComponent a && a)
            parts.Add("layers " + string.Join(" ", Enumerable.Range(0, 4).Select(i => a.Layers[i].CurrentState?.Clip?.name ?? "-")));
        if (go.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer r && r && r.sharedMesh != null)
        {
            var open = Enumerable.Range(0, r.sharedMesh.blendShapeCount).Where(i => r.GetBlendShapeWeight(i) > 0f)
                .Select(i => $"{r.sharedMesh.GetBlendShapeName(i)}={r.GetBlendShapeWeight(i):0}");
            parts.Add("blendshapes " + (open.Any() ? string.Join(" ", open) : "closed"));
        }
        return string.Join(" | ", parts);
    }

    /// <summary>The words after the topic: key=value words as a JSON object (numbers and booleans as such), else the text.</summary>
    private static string Payload(string[] a)
    {
        var words = a.Skip(2).ToArray();
        if (words.Length == 0) return null;
        if (!words.All(w => w.Contains('='))) return string.Join(" ", words);
        var json = new JObject();
        foreach (var w in words)
        {
            var (key, value) = (w[..w.IndexOf('=')], w[(w.IndexOf('=') + 1)..]);
            json[key] = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? new JValue(n)
                : bool.TryParse(value, out var b) ? new JValue(b) : new JValue(value);
        }
        return json.ToString(Newtonsoft.Json.Formatting.None);
    }

    private static string Arg(string[] a, int i, string usage) => a.Length > i ? a[i] : throw new ArgumentException("usage: " + usage);
}
