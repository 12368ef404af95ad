// Shared steps for the kiosk's tests: start the kiosk as `dotnet run --project host -- kiosk` does and wait for
// the agent to be in its room; read the chat boxes, the avatar's state and layers, what the agent received.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Animancer;
using LiveKit.Server;
using Servers;
using UnityEngine;

public abstract class KioskTest : HostTest
{
    protected const string Bar = "Canvas (ChatSystem)/MessageBarPanel/Viewport/Content/";
    protected const string Content = "Canvas (ChatSystem)/ChatPanel/Mask/Scroll View/Viewport/Content";
    protected const string Mic = "Canvas/MicrophonePanel/";
    protected const string AgentIcon = "Canvas (Status)/StatusDisplay/NetworkStatus/Maximum";
    protected const string NoAgentIcon = "Canvas (Status)/StatusDisplay/NetworkStatus/NoSignal";

    protected Agent Agent => Kiosk.Agent;
    protected RoomServer Server => Kiosk.LiveKitServer;
    protected LivekitController Controller => Find("Kiosk").GetComponent<LivekitController>();
    protected ChatSystem Chat => Find("Kiosk").GetComponent<ChatSystem>();
    protected AnimationManager Manager => Find("Kiosk").GetComponent<AnimationManager>();
    protected AnimationManager.AnimState State => Manager.GetCurrentState().StateID;
    protected AnimancerComponent Animancer => Find("Character").GetComponent<AnimancerComponent>();
    protected string Playing(int layer) => Animancer.Layers[layer].CurrentState?.Clip?.name;

    /// <summary>The kiosk's own room: the one its participant is in.</summary>
    protected string KioskRoom => Server.ListRooms().FirstOrDefault(r => Server.ListParticipants(r).Any(p => p.Identity.StartsWith(Agent.UserPrefix)));

    protected bool AgentInKioskRoom => KioskRoom != null && Server.ListParticipants(KioskRoom).Any(p => p.Identity.StartsWith(Agent.IdentityPrefix));

    /// <summary>Starts the kiosk and waits until it is connected with the agent in its room and its icon on.</summary>
    protected void StartKiosk()
    {
        Start("kiosk");
        WaitForAgent();
    }

    /// <summary>Until the kiosk is connected, no (re)connect is under way, and the agent is in its room with its icon on.</summary>
    protected void WaitForAgent() =>
        RunUntil(() => Controller.IsConnected && !Connecting && AgentInKioskRoom && IsShown(AgentIcon), because: "the agent did not join the kiosk's room");

    private bool Connecting => typeof(LivekitController).GetField("_connectRoutine", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Controller) != null;

    /// <summary>The active chat boxes, oldest first: (box name, sender name, text).</summary>
    protected List<(string box, string name, string text)> Boxes()
    {
        var content = Find(Content).transform;
        var boxes = new List<(string, string, string)>();
        foreach (Transform box in content)
            if (box.gameObject.activeSelf)
                boxes.Add((box.name, box.Find("OverlayBox")?.GetComponentInChildren<TMPro.TMP_Text>()?.text,
                    box.Find("TextBox").GetComponentInChildren<TMPro.TMP_Text>().text));
        return boxes;
    }

    protected IEnumerable<string> ReceivedByAgent(string topic) => Agent.Received.Where(r => r.topic == topic).Select(r => r.text);

    /// <summary>The user types into the message bar (its path has spaces, so it is quoted).</summary>
    protected void TypeInBar(string text) => Command($"type \"{Bar}UserInputField\" \"{text}\"");

    /// <summary>The user types into the message bar and presses enter.</summary>
    protected void SendMessage(string text)
    {
        TypeInBar(text);
        Key("enter");
    }
}
