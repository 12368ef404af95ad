// The kiosk's agent connection: connect with a token, the agent's icon, the watchdog, token retries, the
// authentication status, the hidden reconnect; then the rules: the {"topic","text"} envelope and TokenManager's
// checks of the token API's answer.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks how the kiosk finds and keeps its agent. Each test starts the kiosk against a LiveKit
/// server, the Agent helper joins or leaves the kiosk's room, and the server's room and participant
/// lists show where the kiosk ended up. Losing the agent or a failed connect leads to a new random
/// room, and a microphone that was on is published again. The last tests call TokenManager and
/// LiveKitNativePlatform directly, with OneAnswerServer answering as a token API with a fixed
/// status and body.
/// </summary>
public class KioskConnectionTests : KioskTest
{
    [Fact]
    public void Connects_with_a_token_to_a_random_room_where_the_agent_joins_and_its_icon_turns_on()
    {
        StartKiosk();
        // Names are random: "room-" plus four digits for the room and "participant-" plus four for
        // the kiosk, while the agent's identity starts with "agent-".
        Assert.Matches(@"^room-\d{4}$", KioskRoom);
        Assert.Matches(@"^participant-\d{4}$", Server.ListParticipants(KioskRoom).Single(p => !p.Identity.StartsWith("agent-")).Identity);
        // The no-agent icon is hidden while the agent is in the room.
        Assert.False(IsShown(NoAgentIcon));
    }

    [Fact]
    public void When_the_agent_leaves_its_icon_turns_off_and_the_watchdog_connects_to_a_new_room()
    {
        StartKiosk();
        var firstRoom = KioskRoom;
        Agent.Leave();
        // Once the agent leaves, the icon shows, the kiosk moves to a different room, and the old
        // room is gone from the server.
        RunUntil(() => IsShown(NoAgentIcon), because: "the agent icon stayed on");
        WaitForAgent();
        Assert.NotEqual(firstRoom, KioskRoom);
        Assert.DoesNotContain(firstRoom, Server.ListRooms());
    }

    [Fact]
    public void A_microphone_left_on_is_published_again_in_the_new_room_after_the_agent_left()
    {
        StartKiosk();
        var room = KioskRoom;
        Click(Mic + "MicrophoneToggle");
        RunUntil(() => Controller.IsMicrophonePublished);
        // AutoJoin is off so the agent cannot join before the republish. The second successful
        // publish log is that republish, in the new room.
        Agent.AutoJoin = false;
        Agent.Leave();
        RunUntil(() => KioskRoom != room && Logs.Count(l => l.message.Contains("Publish sequence finished. Success: True")) == 2);
        Agent.Join(KioskRoom);                           // the agent comes once the microphone is back
        WaitForAgent();
        // Three seconds after the agent joins, the microphone is still published and its toggle
        // still on.
        RunFor(3);
        Assert.True(Controller.IsMicrophonePublished && Get<UnityEngine.UI.Toggle>(Mic + "MicrophoneToggle").isOn);
    }

    [Fact]
    public void A_connect_that_throws_after_joining_fails_leaves_the_room_and_is_retried()
    {
        StartKiosk();
        UnityEngine.Object.Destroy(Find("Kiosk").GetComponent<NativeMicrophoneModule>());   // the connect's microphone setup throws
        Agent.Leave();
        // Two retry logs show the failed connect was reported and tried again. At most one room
        // may still hold a kiosk participant, so each failed attempt left its room.
        RunUntil(() => Logs.Count(l => l.message.Contains("Retrying connection in")) >= 2, because: "the failed connect was never reported");
        Assert.True(Server.ListRooms().Count(r => Server.ListParticipants(r).Any(p => p.Identity.StartsWith("participant-"))) <= 1);
    }

    [Fact]
    public void A_connect_the_server_refuses_returns_false_and_keeps_no_room()
    {
        StartKiosk();
        // A separate platform is used, not the kiosk's own, with a token the server refuses.
        var platform = new LiveKitNativePlatform();
        var task = platform.ConnectAsync(Server.Url, "not-a-token", Controller);
        RunUntil(() => task.IsCompleted);
        Assert.False(task.Result);
        Assert.Null(platform.RoomInstance);
    }

    [Fact]
    public void An_unplugged_microphone_is_replaced_by_the_systems_first_one_even_when_just_attached()
    {
        StartKiosk();
        Click(Mic + "MicrophoneToggle");
        RunUntil(() => Controller.IsMicrophonePublished);
        var module = Find("Kiosk").GetComponent<NativeMicrophoneModule>();
        // The first listed device is the one in use.
        Assert.Equal("Stand-in Microphone", module.CurrentSelectedDeviceName);
        Microphone.StandInDevices[0] = "USB Microphone";     // the active one unplugged, another plugged in
        // The module switches to the system's first device and publishes it again.
        RunUntil(() => module.CurrentSelectedDeviceName == "USB Microphone" && module.IsMicPublished, because: "the microphone did not move to the new device");
    }

    [Fact]
    public void A_failed_token_fetch_is_retried_until_the_token_api_answers()
    {
        StartKiosk();
        var room = KioskRoom;
        // With the token API settings set to null each fetch fails and is retried, and the kiosk
        // stays disconnected. Once the settings are restored, it reaches a new room.
        Servers.Backend.UseLiveKit(null, null, null);
        Agent.Leave();
        RunUntil(() => Logs.Count(l => l.message.Contains("Retrying token fetch")) >= 2, because: "no retries");
        Assert.False(Controller.IsConnected);
        Servers.Backend.UseLiveKit(Server.Url, Kiosk.ApiKey, Kiosk.ApiSecret);
        WaitForAgent();
        Assert.NotEqual(room, KioskRoom);
    }

    [Fact]
    public void The_authentication_status_is_sent_once_on_the_first_subscribed_track()
    {
        // The saved user data must be in PlayerPrefs before the kiosk starts.
        PlayerPrefs.SetString("UserData", "{\"Id\":\"7\",\"Name\":\"Mia\",\"Token\":\"t\"}");
        PlayerPrefs.Save();
        StartKiosk();
        RunUntil(() => ReceivedByAgent("authentication").Any());
        // Single checks the status was sent exactly once, and isLoggedIn is true for the saved
        // user.
        Assert.True((bool)JObject.Parse(ReceivedByAgent("authentication").Single())["isLoggedIn"]);
    }

    [Fact]
    public void Five_quick_clicks_on_the_hidden_button_reconnect_to_a_fresh_room_only_when_the_setup_allows_it()
    {
        StartKiosk();
        var room = KioskRoom;
        // With NeedReconnectFeature off, five quick clicks do nothing.
        Find("Kiosk").GetComponent<SetupSettings>().NeedReconnectFeature = false;
        for (int i = 0; i < 5; i++) Click("Canvas/ReconnectButton");
        RunFor(2);
        Assert.Equal(room, KioskRoom);

        Find("Kiosk").GetComponent<SetupSettings>().NeedReconnectFeature = true;
        // Four clicks, a one-second pause and a fifth click do not reconnect, so the pause
        // restarted the count. That fifth click plus four more make five quick ones and bring a
        // fresh room with the agent in it.
        for (int i = 0; i < 4; i++) Click("Canvas/ReconnectButton");
        RunFor(1);
        Click("Canvas/ReconnectButton");
        RunFor(0.1f);
        Assert.Equal(room, KioskRoom);
        for (int i = 0; i < 4; i++) Click("Canvas/ReconnectButton");
        RunUntil(() => KioskRoom != room && AgentInKioskRoom, because: "no fresh room after five clicks");
    }

    [Fact]
    public void Data_sent_to_the_room_wraps_the_payload_as_escaped_text_under_its_topic()
    {
        StartKiosk();
        // Quotes, a backslash and JSON in the payload must reach the agent unchanged, so the
        // envelope's escaping has to round-trip.
        const string payload = "He said \"hi\" \\ {\"a\":1}";
        Controller.PublishDataToRoom(payload, "user_enter_message");
        RunUntil(() => ReceivedByAgent("user_enter_message").Any());
        Assert.Equal(payload, ReceivedByAgent("user_enter_message").Single());
    }

    /// <summary>
    /// Only a 200 answer with success true and both a host and a token is taken. success false, an
    /// empty host or no token object give "Invalid token response content", and another status
    /// gives its HTTP code.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"success\":true,\"token\":{\"host\":\"ws://127.0.0.1:1\",\"token\":\"abc\"}}", null)]
    [InlineData(200, "{\"success\":false,\"token\":{\"host\":\"ws://127.0.0.1:1\",\"token\":\"abc\"}}", "Invalid token response content")]
    [InlineData(200, "{\"success\":true,\"token\":{\"host\":\"\",\"token\":\"abc\"}}", "Invalid token response content")]
    [InlineData(200, "{\"success\":true}", "Invalid token response content")]
    [InlineData(503, "{\"success\":false}", "HTTP 503")]
    public void The_token_is_taken_only_from_a_successful_answer_with_host_and_token(int status, string body, string error)
    {
        using var api = new OneAnswerServer(status, body);
        var task = TokenManager.FetchTokenAsync(api.Url, "room-1234", "participant-1234");
        RunUntil(() => task.IsCompleted);
        // A faulted task wraps its error in an AggregateException, so the message is read from the
        // inner exception.
        if (error == null)
        {
            Assert.Equal("abc", task.Result.token);
            Assert.Equal("/?roomName=room-1234&participantName=participant-1234", api.RequestedPath);
        }
        else Assert.Contains(error, task.Exception.InnerException.Message);
    }

    [Fact]
    public void A_token_is_not_asked_for_without_a_room_or_a_participant()
    {
        // GetAwaiter().GetResult() rethrows the ArgumentException unwrapped, whether it comes from
        // the call itself or from the task.
        Assert.Throws<ArgumentException>(() => TokenManager.FetchTokenAsync("http://127.0.0.1:1/", "", "participant-1").GetAwaiter().GetResult());
    }

    /// <summary>An HTTP endpoint on 127.0.0.1 giving one fixed answer, standing for a token API that answers so.</summary>
    private sealed class OneAnswerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; }
        /// <summary>
        /// It is set before the response is written, so it is filled by the time the client has its
        /// answer.
        /// </summary>
        public string RequestedPath { get; private set; }

        public OneAnswerServer(int status, string body)
        {
            // Binding port 0 lets the system pick a free port, and the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Exactly one request is answered.
            Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                RequestedPath = context.Request.Url.PathAndQuery;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        public void Dispose() => _listener.Close();
    }
}
