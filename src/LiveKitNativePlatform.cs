/*
 * Binds the base lifecycle to the LiveKit Unity SDK Room. The typed _room is kept beside the
 * base's opaque _roomInstance and is assigned only when events are wired. SDK room events are
 * forwarded to the base Raise methods. Each subscribed remote audio track also gets its own
 * GameObject with an AudioSource, an AudioStream and lip sync that drives a Character-tagged
 * object, tracked by track Sid until unsubscribe or cleanup destroys it. The first subscribing
 * participant whose identity starts with "agent-" becomes the agent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using LiveKit;
using LiveKit.Proto;
using UnityEngine;
using uLipSync;
using Utils;
using static Utils.CustomLogger;

public class LiveKitNativePlatform : BaseLiveKitPlatform
{
    /// <summary>
    /// Stays null until PlatformWireEvents runs, so StartPlatformConnect relies on ConnectAsync
    /// having wired events first.
    /// </summary>
    private Room _room;
    /// <summary>
    /// Holds one audio GameObject per subscribed remote audio track, keyed by track Sid;
    /// unsubscribing removes an entry and PlatformCleanupRoom destroys all of them.
    /// </summary>
    private readonly Dictionary<string, GameObject> _remoteAudioObjects = new Dictionary<string, GameObject>();

    public override bool IsConnected => _room != null && _room.ConnectionState == ConnectionState.ConnConnected;
    public override string RoomName => _room?.Name;
    public override string LocalParticipantSid => _room?.LocalParticipant?.Sid;
    public override object LocalParticipant => _room?.LocalParticipant;
    /// <summary>
    /// Builds a new snapshot copy on each read, so enumerating it is not affected by later joins or
    /// leaves, at the cost of an allocation per access.
    /// </summary>
    public override IReadOnlyDictionary<string, object> RemoteParticipants
    {
        get
        {
            var result = new Dictionary<string, object>();
            if (_room?.RemoteParticipants != null)
            {
                foreach (var kvp in _room.RemoteParticipants)
                {
                    result.Add(kvp.Key, kvp.Value);
                }
            }
            return result;
        }
    }

    protected override object CreateRoomInstance()
    {
        return new Room();
    }

    protected override IEnumerator StartPlatformConnect(string url, string token)
    {
        if (_room == null)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, "Room instance is null, cannot connect.", _loggerColor);
            yield break;
        }
        // The connect instruction is yielded, so Unity resumes this coroutine once the SDK connect
        // finishes.
        var connect = _room.Connect(url, token, new RoomOptions());
        yield return connect;
        // Ending here leaves the room not connected, so WaitForOperation reads false, cleans up
        // and resolves the caller's Task false.
        if (connect.IsError) yield break;
        // Runs only after Connect has succeeded. It needs a NativeMicrophoneModule in the scene, or
        // the call throws a NullReferenceException.
        UnityEngine.Object.FindFirstObjectByType<NativeMicrophoneModule>().SetupNativeMicrophone(_room);
    }

    protected override bool IsPlatformConnected()
    {
        return _room != null && _room.ConnectionState == ConnectionState.ConnConnected;
    }

    /// <summary>
    /// An object that is not a Room logs an error and leaves _room null; the connect coroutine then
    /// ends at once and the connection resolves false.
    /// </summary>
    protected override void PlatformWireEvents(object room)
    {
        _room = room as Room;
        if (_room == null)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner,
                    "Failed to cast room instance to NativeRoom.", _loggerColor);
            return;
        }

        _room.TrackSubscribed += OnTrackSubscribed;
        _room.TrackUnsubscribed += OnTrackUnsubscribed;
        _room.DataReceived += OnDataReceived;
        _room.ConnectionStateChanged += OnConnectionStateChanged;
        _room.ConnectionQualityChanged += OnConnectionQualityChanged;
        _room.ParticipantDisconnected += OnParticipantDisconnected;
    }

    /// <summary>
    /// Works on the object passed in rather than on _room, so handlers can be detached from a Room
    /// this instance no longer holds.
    /// </summary>
    protected override void PlatformUnwireEvents(object room)
    {
        Room nativeRoom = room as Room;
        if (nativeRoom == null)
            return;
        nativeRoom.TrackSubscribed -= OnTrackSubscribed;
        nativeRoom.TrackUnsubscribed -= OnTrackUnsubscribed;
        nativeRoom.DataReceived -= OnDataReceived;
        nativeRoom.ConnectionStateChanged -= OnConnectionStateChanged;
        nativeRoom.ConnectionQualityChanged -= OnConnectionQualityChanged;
        nativeRoom.ParticipantDisconnected -= OnParticipantDisconnected;
    }

    /// <summary>
    /// Handlers are detached before the reference is dropped, so callbacks from the old room cannot
    /// reach this instance. The base _roomInstance is cleared as well.
    /// </summary>
    protected override void PlatformCleanupRoom()
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"Cleaning up Native room resources...", _loggerColor);

        if (_room != null)
        {
            PlatformUnwireEvents(_room);
            _room = null;
            _roomInstance = null;
        }

        // Audio objects are destroyed even when _room is already null, so a repeated cleanup still
        // empties the map.
        foreach (var audioObject in _remoteAudioObjects.Values)
        {
            if (audioObject != null)
            {
                UnityEngine.Object.Destroy(audioObject);
            }
        }
        _remoteAudioObjects.Clear();
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"Native room resources cleaned up.", _loggerColor);
    }

    /// <summary>
    /// Disconnect is called synchronously and a completed Task is returned, so awaiting this does
    /// not wait on the server.
    /// </summary>
    protected override Task PlatformDisconnectAsync()
    {
        _room?.Disconnect();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The log line reads data.Length even when _room or LocalParticipant is null; a null array
    /// throws here, and PublishData catches and logs it.
    /// </summary>
    protected override void PlatformPublishData(byte[] data, bool reliable)
    {
        _room?.LocalParticipant?.PublishData(
            data,
            null,
            reliable
        );
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"Native publishing {data.Length} bytes. Reliable: {reliable}", _loggerColor);
    }

    private void OnDataReceived(byte[] data, Participant participant, DataPacketKind kind, string topic)
    {
        RaiseDataReceived(topic, data, participant, kind);
    }

    private void OnTrackSubscribed(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner,
                $"Native Track subscribed: {track.Sid} ({track.Kind}) from {participant.Identity}", _loggerColor);
        // Checked only while no agent is set. For example, identity "agent-7" on a first track
        // sets AgentName to "agent-7", and tracks from other agent identities are ignored until
        // that agent disconnects.
        if (string.IsNullOrEmpty(AgentName) && participant.Identity != null && participant.Identity.StartsWith("agent-"))
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Agent '{participant.Identity}' identified via participant identity.", _loggerColor);
            RaiseAgentConnected(participant.Identity);
        }
        if (track is RemoteAudioTrack audioTrack)
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Handling Native Remote Audio Track: {track.Sid}", _loggerColor);
            // Kept across scene loads and set fully 2D by spatialBlend 0.
            GameObject audioObject = new GameObject($"AudioSource_{audioTrack.Sid}");
            UnityEngine.Object.DontDestroyOnLoad(audioObject);
            var audioSource = audioObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 0.0f;
            audioSource.loop = true;
            // The AudioStream itself is not stored; only the GameObject is tracked for
            // destruction.
            var audioStream = new AudioStream(audioTrack, audioSource);
            var lipSync = audioObject.AddComponent<uLipSync.uLipSync>();
            // Needs an active GameObject tagged Character that carries uLipSyncBlendShape, plus
            // the profile under Resources; otherwise this handler throws before the track is
            // recorded or forwarded.
            var character = GameObject.FindGameObjectWithTag("Character");
            lipSync.profile = Resources.Load<uLipSync.Profile>("LipSyncProfile/uLipSync-Profile-Agent");
            lipSync.onLipSyncUpdate.AddListener(character.GetComponent<uLipSyncBlendShape>().OnLipSyncUpdate);
            _remoteAudioObjects[track.Sid] = audioObject;
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Created AudioSource and AudioStream for track: {track.Sid}",
                    _loggerColor);
        }
        // Raised after agent detection and audio setup, so subscribers already see AgentName and
        // the audio object.
        RaiseTrackSubscribed(track, publication, participant);
    }

    private void OnTrackUnsubscribed(IRemoteTrack track, RemoteTrackPublication publication,
        RemoteParticipant participant)
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner,
                $"Native Track unsubscribed: {track.Sid} ({track.Kind}) from {participant.Identity}", _loggerColor);
        // Only audio tracks have entries; other tracks are just forwarded.
        if (_remoteAudioObjects.TryGetValue(track.Sid, out GameObject audioObject))
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Destroying GameObject for audio track: {track.Sid}", _loggerColor);
            UnityEngine.Object.Destroy(audioObject);
            _remoteAudioObjects.Remove(track.Sid);
        }
        RaiseTrackUnsubscribed(track, publication, participant);
    }

    private void OnParticipantDisconnected(Participant participant)
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, "Native Participant disconnected: " + participant.Identity, _loggerColor);
        // With no agent set, AgentName is null, and RaiseAgentDisconnected then does nothing even
        // if the identities match.
        if (participant is RemoteParticipant remoteParticipant && remoteParticipant.Identity == AgentName)
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Agent '{AgentName}' disconnected.", _loggerColor);
            RaiseAgentDisconnected();
        }
    }

    private void OnConnectionStateChanged(ConnectionState connectionState)
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"Native Connection state changed: {connectionState}", _loggerColor);
        // The base may also raise AgentDisconnected if the new state is not connected.
        RaiseConnectionStateChanged(connectionState);
    }

    private void OnConnectionQualityChanged(ConnectionQuality quality, Participant participant)
    {
        RaiseConnectionQualityChanged(quality, participant);
    }
}
