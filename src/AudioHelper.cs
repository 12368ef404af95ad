using System;
using System.Collections;
using LiveKit;
using LiveKit.Proto;
using UnityEngine;

/// <summary>
/// The local microphone of a room connection. The first switch-on publishes a microphone track in
/// the room; later switches mute or unmute it. Listeners hear each change with the track's
/// publication.
/// </summary>
[RequireComponent(typeof(BaseConnection))]
public class AudioHelper : MonoBehaviour
{
    public Action<bool, TrackPublication> OnMicrophoneStateChanged;

    [SerializeField] private AudioSource microphoneAudioSource;

    private BaseConnection connection;
    private MicrophoneSource microphoneSource;
    private LocalAudioTrack microphoneTrack;
    private TrackPublication microphonePublication;
    private bool isMicrophoneEnabled;
    private bool isSwitching;

    public bool IsMicrophoneEnabled => isMicrophoneEnabled;

    private void Awake()
    {
        connection = GetComponent<BaseConnection>();
        if (microphoneAudioSource == null) microphoneAudioSource = gameObject.AddComponent<AudioSource>();
    }

    /// <summary>Switches the microphone on when off and off when on (the in-room mic button).</summary>
    public void ToggleMicrophone()
    {
        SetMicrophone(!isMicrophoneEnabled);
    }

    public void SetMicrophone(bool enable)
    {
        var room = connection.GetLivekitRoom();
        if (room == null || !room.IsConnected)
        {
            Debug.LogWarning("AudioHelper: not connected to a room.");
            return;
        }
        if (isSwitching || enable == isMicrophoneEnabled) return;

        if (enable && microphoneTrack == null)
        {
            StartCoroutine(PublishMicrophone(room));
            return;
        }

        microphoneTrack.SetMute(!enable);
        isMicrophoneEnabled = enable;
        OnMicrophoneStateChanged?.Invoke(enable, microphonePublication);
    }

    private IEnumerator PublishMicrophone(Room room)
    {
        isSwitching = true;
        microphoneSource = new MicrophoneSource(microphoneAudioSource);
        microphoneSource.Configure(Microphone.devices.Length > 0 ? Microphone.devices[0] : null, true, 1, (int)RtcAudioSource.DefaultMirophoneSampleRate);
        yield return microphoneSource.PrepareAndStart();

        microphoneTrack = LocalAudioTrack.CreateAudioTrack("microphone", microphoneSource, room);
        var publish = room.LocalParticipant.PublishTrack(microphoneTrack, new TrackPublishOptions { Source = TrackSource.SourceMicrophone });
        yield return publish;
        isSwitching = false;

        if (publish.IsError)
        {
            Debug.LogError("AudioHelper: could not publish the microphone.");
            ResetMicrophone(false);
            yield break;
        }

        microphonePublication = publish.Publication;
        isMicrophoneEnabled = true;
        OnMicrophoneStateChanged?.Invoke(true, microphonePublication);
    }

    /// <summary>
    /// Stops the microphone and forgets its track (after leaving the room, disconnected is true:
    /// the track went with the room). Listeners are not told, as there is no room to tell about.
    /// </summary>
    public void ResetMicrophone(bool disconnected)
    {
        StopAllCoroutines();
        microphoneSource?.Stop();
        microphoneSource = null;
        microphoneTrack = null;
        microphonePublication = null;
        isMicrophoneEnabled = false;
        isSwitching = false;
    }
}
