// Stand-in for the kiosk's AI voice agent (a LiveKit agent worker): when a kiosk user (identity
// "participant-…") joins a room of the LiveKit stand-in, an "agent-…" participant is dispatched to it
// (joining JoinDelay later) and publishes its microphone; it leaves when the last user has left. It answers the kiosk's
// {"topic":"user_enter_message","text":…} with agent_start_speak, the transcription of a reply made from
// the message (word by word, each partial restating its sentence so far) and agent_stop_speak, speaking
// (its audio level up) in between; "interrupt" cuts the reply short. The host makes it send any topic,
// in the embedded form {"topic":…,"payload":…} or under a LiveKit data topic, and show what it "sees":
// a PNG it serves over HTTP on 127.0.0.1, sent as vision_image {success, data = its URL}. Its speech
// runs on the engine's clock (Time.time), so a sped-up engine hears it sooner.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LiveKit.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Servers
{
    public sealed partial class Agent : IDisposable
    {
        public const string IdentityPrefix = "agent-";
        public const string UserPrefix = "participant-";
        /// <summary>Game seconds between two transcription partials.</summary>
        public const float WordInterval = 0.15f;
        /// <summary>Game seconds between a user's arrival and the agent's joining (the worker's dispatch).</summary>
        public const float JoinDelay = 0.5f;
        /// <summary>The audio level the agent speaks at.</summary>
        public const float SpeakingLevel = 0.6f;

        private readonly RoomServer server;
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private readonly List<(float due, string room, Action action)> timeline = new List<(float, string, Action)>();
        private readonly ConcurrentDictionary<string, byte[]> images = new ConcurrentDictionary<string, byte[]>();
        private HttpListener imageHost;
        private string imageBase;
        private int counter;

        /// <summary>Whether an agent joins rooms as users arrive (the host may turn it off).</summary>
        public bool AutoJoin { get; set; } = true;
        /// <summary>The room the agent most recently joined, or null.</summary>
        public string CurrentRoom { get; private set; }
        /// <summary>Every packet the agents received: room, topic (embedded or LiveKit), text.</summary>
        public List<(string room, string topic, string text)> Received { get; } = new List<(string, string, string)>();

        private Agent(RoomServer server)
        {
            this.server = server;
            server.ParticipantJoined += OnParticipantJoined;
            server.ParticipantLeft += OnParticipantLeft;
            Engine.FrameStarted += RunTimeline;
        }

        /// <summary>Starts serving the rooms of this server; its events run on the loop's context.</summary>
        public static Agent Start(RoomServer server) => new Agent(server);

        public void Dispose()
        {
            server.ParticipantJoined -= OnParticipantJoined;
            server.ParticipantLeft -= OnParticipantLeft;
            Engine.FrameStarted -= RunTimeline;
            foreach (var peer in peers.Values.ToList()) if (peer.IsJoined) peer.Leave();
            peers.Clear();
            timeline.Clear();
            imageHost?.Close();
        }

        /// <summary>The agent in the room (the current one when null), or null.</summary>
        public Peer PeerIn(string room = null) =>
            peers.TryGetValue(room ?? CurrentRoom ?? "", out var peer) && peer.IsJoined ? peer : null;

        private void OnParticipantJoined(string room, ParticipantSummary participant)
        {
            if (!AutoJoin || participant.Identity == null || !participant.Identity.StartsWith(UserPrefix)) return;
            timeline.Add((Time.time + JoinDelay, room, () =>
            {
                if (PeerIn(room) == null && server.ListParticipants(room).Any(p => p.Identity.StartsWith(UserPrefix))) Join(room);
            }));
        }

        private void OnParticipantLeft(string room, ParticipantSummary participant)
        {
            var peer = PeerIn(room);
            if (peer == null || participant.Identity == peer.Identity) return;
            if (server.ListParticipants(room).Any(p => p.Identity.StartsWith(UserPrefix))) return;
            Leave(room);
        }

        /// <summary>Joins the room (the current one when null) as a new agent with its microphone published.</summary>
        public Peer Join(string room = null)
        {
            room ??= CurrentRoom ?? throw new InvalidOperationException("no room to join");
            var peer = server.Join(room, IdentityPrefix + (++counter).ToString("D4"), "Agent");
            peer.PublishMicrophone();
            peer.DataReceived += packet => OnData(room, packet);
            peers[room] = peer;
            CurrentRoom = room;
            Debug.Log($"[agent] {peer.Identity} joined {room}");
            return peer;
        }

        /// <summary>The agent leaves the room (the current one when null).</summary>
        public void Leave(string room = null)
        {
            room ??= CurrentRoom;
            var peer = PeerIn(room);
            if (peer == null) return;
            timeline.RemoveAll(t => t.room == room);
            peer.Leave();
            peers.Remove(room);
            Debug.Log($"[agent] {peer.Identity} left {room}");
        }

        private void OnData(string room, DataPacket packet)
        {
            string topic = packet.Topic, text = packet.Text;
            if (string.IsNullOrEmpty(topic))
            {
                try
                {
                    var json = JObject.Parse(packet.Text);
                    topic = (string)json["topic"];
                    text = (string)json["text"];
                }
                catch (Exception e) when (e is JsonException || e is ArgumentException || e is InvalidCastException)
                {
                    Debug.LogWarning($"[agent] unreadable packet from {packet.SenderIdentity}: {packet.Text}");
                    return;
                }
            }
            Received.Add((room, topic, text));
            Debug.Log($"[agent] received {topic}: {text}");
            switch (topic)
            {
                case "user_enter_message": Say(Reply(text), room); break;
                case "interrupt": StopSpeaking(room); break;
            }
        }

        /// <summary>The reply to a typed message: it repeats the message and counts its words.</summary>
        public static string Reply(string message)
        {
            var words = (message ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var said = string.Join(" ", words).TrimEnd('.', '!', '?');
            return words.Length == 0
                ? "I did not hear anything."
                : $"You said: {said}. That was {words.Length} word{(words.Length == 1 ? "" : "s")}.";
        }

        /// <summary>
        /// Speaks text in the room (the current one when null): agent_start_speak, then one
        /// agent_transcription partial per word, then agent_stop_speak.
        /// </summary>
        public void Say(string text, string room = null)
        {
            room ??= CurrentRoom;
            var peer = PeerIn(room) ?? throw new InvalidOperationException("no agent in the room");
            timeline.RemoveAll(t => t.room == room);
            peer.SetSpeaking(SpeakingLevel);
            Send("agent_start_speak", null, room);
            float at = Time.time;
            foreach (var partial in Partials(text))
            {
                at += WordInterval;
                var payload = partial;
                timeline.Add((at, room, () => Send("agent_transcription", payload, room)));
            }
            timeline.Add((at + WordInterval, room, () => StopSpeaking(room)));
        }

        /// <summary>The growing partials of each sentence: "You", "You said:", … "That", "That was" …</summary>
        public static IEnumerable<string> Partials(string text)
        {
            var sentence = new List<string>();
            foreach (var word in (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                sentence.Add(word);
                yield return string.Join(" ", sentence);
                if (word.EndsWith(".") || word.EndsWith("!") || word.EndsWith("?")) sentence.Clear();
            }
        }

        private void StopSpeaking(string room)
        {
            var peer = PeerIn(room);
            if (peer == null) return;
            timeline.RemoveAll(t => t.room == room);
            peer.SetSpeaking(0f);
            Send("agent_stop_speak", null, room);
        }

        /// <summary>
        /// Sends a topic to the room (the current one when null): embedded as {"topic","payload"}, or with
        /// a LiveKit data topic and the payload as the whole packet. A payload that is JSON goes as JSON.
        /// </summary>
        public void Send(string topic, string payload, string room = null, bool asDataTopic = false)
        {
            var peer = PeerIn(room) ?? throw new InvalidOperationException("no agent in the room");
            if (asDataTopic)
            {
                peer.SendData(payload ?? "", true, topic);
                return;
            }
            var message = new JObject { ["topic"] = topic };
            if (payload != null) message["payload"] = AsJson(payload);
            peer.SendData(message.ToString(Formatting.None));
        }

        /// <summary>Sends vision_image with the URL of a width × height PNG the agent serves (its camera's view).</summary>
        public string SendVisionImage(int width, int height, string room = null)
        {
            var texture = new Texture2D(width, height);
            var url = ServeImage(texture.EncodeToPNG());
            UnityEngine.Object.Destroy(texture);
            Send("vision_image", new JObject { ["success"] = true, ["data"] = url }.ToString(Formatting.None), room);
            return url;
        }

        private string ServeImage(byte[] png)
        {
            if (imageHost == null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                imageHost = new HttpListener();
                imageBase = $"http://127.0.0.1:{port}/vision/";
                imageHost.Prefixes.Add(imageBase);
                imageHost.Start();
                var host = imageHost;
                System.Threading.Tasks.Task.Run(async () =>
                {
                    while (host.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await host.GetContextAsync(); }
                        catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                        var found = images.TryGetValue(context.Request.Url.Segments.Last(), out var bytes);
                        context.Response.StatusCode = found ? 200 : 404;
                        context.Response.ContentType = "image/png";
                        if (found) context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }
            var name = $"view{images.Count + 1}.png";
            images[name] = png;
            return imageBase + name;
        }

        private static JToken AsJson(string payload)
        {
            var trimmed = payload.Trim();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                try { return JToken.Parse(trimmed); }
                catch (JsonException) { }
            }
            return payload;
        }

        private void RunTimeline()
        {
            while (true)
            {
                var next = timeline.FindIndex(t => t.due <= Time.time);
                if (next < 0) return;
                var item = timeline[next];
                timeline.RemoveAt(next);
                item.action();
            }
        }
    }
}
