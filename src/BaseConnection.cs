/*
 * Wraps a LiveKit room as a Unity component. It forwards the room's participant, track, quality,
 * speaker and disconnect events through public Action fields, and it routes incoming data packets
 * to typed subscriptions by message type. Subclasses create and connect livekitRoom, then call
 * BindEvents, which first reports the participants already present and then hooks the room's
 * events. SendData wraps each outgoing protobuf message in an Envelope addressed to the server
 * identity. OnDataReceived unwraps incoming envelopes and dispatches them to the subscriptions
 * registered under the envelope's Type. Disconnect tears the room down and resets the shared
 * state, so the next connection starts fresh.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LiveKit;
using LiveKit.Proto;
using Metaverse;
using UnityEngine;

public abstract class BaseConnection : HandShake
{
    /// <summary>
    /// Invoked once per BindEvents call, before any room event is hooked. It receives the local
    /// participant and the remote participants already in the room, keyed by identity.
    /// </summary>
    public Action<LocalParticipant, IReadOnlyDictionary<string, RemoteParticipant>> OnInitialRoomList;
    public Action<RemoteParticipant> OnParticipantConnected;
    public Action<RemoteParticipant> OnParticipantDisconnected;

    public Action<Room> OnConnected;
    public Action<Room> OnDisconnected;

    public Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> OnTrackSubscribed;
    public Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> OnTrackUnsubscribed;

    public Action<TrackPublication, LocalParticipant> OnLocalTrackPublished;
    public Action<TrackPublication, LocalParticipant> OnLocalTrackUnpublished;
    public Action<TrackPublication, Participant> OnRemoteTrackPublished;
    public Action<TrackPublication, Participant> OnRemoteTrackUnpublished;
    public Action<TrackPublication, Participant> OnTrackMuted;
    public Action<TrackPublication, Participant> OnTrackUnmuted;

    public Action<ConnectionQuality, Participant> OnConnectionQualityChanged;

    public Action<IReadOnlyList<Participant>> OnActiveSpeakersChanged;

    /// <summary>
    /// Maps each message type string to the subscriptions registered for it. A type can have
    /// several subscribers, and a subscription added twice is invoked twice per packet.
    /// </summary>
    private Dictionary<string, List<MessageSubscriptionBase>> messageSubscriptions = new Dictionary<string, List<MessageSubscriptionBase>>();

    private AudioHelper audioHelper;
    private VideoHelper videoHelper;
    private AdminHelper adminHelper;
    private ScreenShareHelper screenShareHelper;


    
    public AudioHelper AudioHelper => audioHelper;
    public VideoHelper VideoHelper => videoHelper;
    public AdminHelper AdminHelper => adminHelper;
    public ScreenShareHelper ScreenShareHelper => screenShareHelper;

    protected Room livekitRoom;
    public Room GetLivekitRoom() => livekitRoom;

    /// <summary>Local participant identity.</summary>
    public string Identity => livekitRoom?.LocalParticipant?.Identity;
    /// <summary>Whether connected to the LiveKit room.</summary>
    public bool IsConnected => livekitRoom?.IsConnected ?? false;

    /// <summary>
    /// Set by the first data packet received after connecting and cleared by Disconnect. It limits
    /// OnDataChannelOpen to one call per connection.
    /// </summary>
    private bool isDataChannelOpen = false;

    public bool IsDataChannelOpen => isDataChannelOpen;

    protected override void Awake()
    {
        base.Awake();

        // GetComponent returns null for any helper that is not on this GameObject, so these
        // properties can be null. Disconnect checks audioHelper before using it.
        audioHelper = gameObject.GetComponent<AudioHelper>();
        videoHelper = gameObject.GetComponent<VideoHelper>();
        adminHelper = gameObject.GetComponent<AdminHelper>();
        screenShareHelper = gameObject.GetComponent<ScreenShareHelper>();
    }

    /// <summary>
    /// The list for a type is created on the first subscription to that type.
    /// </summary>
    public void SubscribeMessage<T>(string type, MessageSubscription<T> subscription) where T : IMessage<T>, new()
    {
        if (!messageSubscriptions.ContainsKey(type))
        {
            messageSubscriptions[type] = new List<MessageSubscriptionBase>();
        }

        messageSubscriptions[type].Add(subscription);
    }

    public void UnsubscribeMessage<T>(string type, MessageSubscription<T> subscription) where T : IMessage<T>, new()
    {
        if (!messageSubscriptions.ContainsKey(type))
        {
            return;
        }

        // List.Remove drops only the first matching entry, so a subscription added twice needs two
        // calls. A type that was never subscribed is ignored.
        messageSubscriptions[type].Remove(subscription);
    }

    /// <summary>Deserializes payload and invokes any callbacks subscribed to this message type.</summary>
    protected void OnDataReceived(byte[] data, Participant participant, DataPacketKind kind, string topic)
    {
        // The first packet of any type, even one with no handler, triggers OnDataChannelOpen. That
        // call runs before the flag is set, so sends made from inside it happen while
        // IsDataChannelOpen is still false.
        if (!isDataChannelOpen)
        {
            OnDataChannelOpen();
        }
        isDataChannelOpen = true;

        // The raw packet must be a serialized Envelope. Its inner Payload is parsed later by each
        // subscription's own parser.
        var env = Envelope.Parser.ParseFrom(data);

        if (!messageSubscriptions.TryGetValue(env.Type, out var subscriptions))
        {
            Debug.LogWarning($"GameConnection: No handler for message type='{env.Type}'");
            return;
        }

        Debug.Log($"GameConnection: OnDataReceived type='{env.Type}' from participant='{participant?.Identity}'");

        // Looping over a snapshot lets a callback subscribe or unsubscribe for this type without
        // breaking the loop. Such changes take effect from the next packet.
        foreach (var sub in subscriptions.ToArray())
        {
            // Each subscription decides on its own, so one subscriber may drop a packet that
            // another still receives.
            if (sub.ShouldDropMessage(env))
            {
                Debug.Log($"GameConnection: Dropping message of type='{env.Type}' from participant='{participant?.Identity}'");
                continue;
            }
            sub?.Invoke(livekitRoom, env);
        }
    }

    protected virtual void OnDataChannelOpen() { }

    /// <summary>
    /// kind only chooses between reliable and lossy delivery. The default is lossy, so a caller
    /// that needs guaranteed delivery must pass Reliable.
    /// </summary>
    public void SendData(string type, IMessage data, DataPacketKind kind = DataPacketKind.Lossy)
    {
        if (livekitRoom == null || livekitRoom.LocalParticipant == null)
        {
            Debug.LogWarning("GameConnection: SendData called but not connected.");
            return;
        }

        // Timestamp is the sender's Unix time in milliseconds. Subscriptions with a reliability
        // tag compare it to reject older or repeated packets.
        var env = new Envelope
        {
            Type = type,
            Payload = ByteString.CopyFrom(data.ToByteArray()),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // The destination list holds only the server identity, so messages go to the server and
        // not directly to other participants.
        livekitRoom.LocalParticipant.PublishData(
            env.ToByteArray(),
            new[] { LazySingleton<ConstantsManager>.Instance.ServerIdentity },
            reliable: kind == DataPacketKind.Reliable
        );

        Debug.Log($"GameConnection: Sent data of type='{type}' to room.");
    }

    /// <summary>
    /// Must run after the room is connected. It reports the current participant list immediately,
    /// and later joins arrive through ParticipantConnected.
    /// </summary>
    protected void BindEvents(Room room)
    {
        if (room == null) return;

        OnInitialRoomList?.Invoke(room.LocalParticipant, room.RemoteParticipants);

        room.ParticipantConnected += participant => OnParticipantConnected?.Invoke(participant);
        room.ParticipantDisconnected += participant => OnParticipantDisconnected?.Invoke(participant);

        room.TrackSubscribed += (remoteTrack, trackPublication, remoteParticipant) => OnTrackSubscribed?.Invoke(remoteTrack, trackPublication, remoteParticipant);
        room.TrackUnsubscribed += (remoteTrack, trackPublication, remoteParticipant) => OnTrackUnsubscribed?.Invoke(remoteTrack, trackPublication, remoteParticipant);

        room.TrackPublished += (trackPublication, participant) => OnRemoteTrackPublished?.Invoke(trackPublication, participant);
        room.TrackUnpublished += (trackPublication, participant) => OnRemoteTrackUnpublished?.Invoke(trackPublication, participant);
        room.TrackMuted += (trackPublication, participant) => OnTrackMuted?.Invoke(trackPublication, participant);
        room.TrackUnmuted += (trackPublication, participant) => OnTrackUnmuted?.Invoke(trackPublication, participant);

        room.LocalTrackPublished += (trackPublication, participant) => OnLocalTrackPublished?.Invoke(trackPublication, participant);
        room.LocalTrackUnpublished += (trackPublication, participant) => OnLocalTrackUnpublished?.Invoke(trackPublication, participant);

        room.ConnectionQualityChanged += (quality, participant) => OnConnectionQualityChanged?.Invoke(quality, participant);

        room.ActiveSpeakersChanged += speakers => OnActiveSpeakersChanged?.Invoke(speakers);

        room.Disconnected += b => OnDisconnected?.Invoke(b);

        // Registered as a method group, so UnbindEvents can remove this exact handler by name.
        room.DataReceived += OnDataReceived;

    }

    protected void UnbindEvents(Room room)
    {
        room.ParticipantConnected -= participant => OnParticipantConnected?.Invoke(participant);
        room.ParticipantDisconnected -= participant => OnParticipantDisconnected?.Invoke(participant);

        room.TrackSubscribed -= (remoteTrack, trackPublication, remoteParticipant) => OnTrackSubscribed?.Invoke(remoteTrack, trackPublication, remoteParticipant);
        room.TrackUnsubscribed -= (remoteTrack, trackPublication, remoteParticipant) => OnTrackUnsubscribed?.Invoke(remoteTrack, trackPublication, remoteParticipant);

        room.TrackPublished -= (trackPublication, participant) => OnRemoteTrackPublished?.Invoke(trackPublication, participant);
        room.TrackUnpublished -= (trackPublication, participant) => OnRemoteTrackUnpublished?.Invoke(trackPublication, participant);
        room.TrackMuted -= (trackPublication, participant) => OnTrackMuted?.Invoke(trackPublication, participant);
        room.TrackUnmuted -= (trackPublication, participant) => OnTrackUnmuted?.Invoke(trackPublication, participant);

        room.LocalTrackPublished -= (trackPublication, participant) => OnLocalTrackPublished?.Invoke(trackPublication, participant);
        room.LocalTrackUnpublished -= (trackPublication, participant) => OnLocalTrackUnpublished?.Invoke(trackPublication, participant);

        room.ConnectionQualityChanged -= (quality, participant) => OnConnectionQualityChanged?.Invoke(quality, participant);

        room.ActiveSpeakersChanged -= speakers => OnActiveSpeakersChanged?.Invoke(speakers);

        room.DataReceived -= OnDataReceived;
    }
    /// <summary>
    /// Handlers receive OnDisconnected while GetLivekitRoom still returns the room. After that the
    /// fields are reset, so a later connection calls OnDataChannelOpen again on its first packet.
    /// The null check makes repeated calls do nothing, for example OnDestroy after an explicit
    /// Disconnect.
    /// </summary>
    public virtual void Disconnect()
    {
        if (livekitRoom == null)
            return;

        livekitRoom.Disconnect();
        UnbindEvents(livekitRoom);

        OnDisconnected?.Invoke(livekitRoom);

        livekitRoom = null;
        isDataChannelOpen = false;

        Debug.Log("AudioConnection: Disconnected from audio room.");
        if (audioHelper)
        {
            audioHelper.ResetMicrophone(true);
        }
    }

    void OnDestroy()
    {
        Disconnect();
    }
}
