/*
 * Keeps this object's Image showing whether one participant's microphone is live or muted. While
 * enabled it listens to RoomConnection room and track events and to the local microphone helper,
 * and it stops listening when disabled. Every handler first checks that the event concerns the
 * participant from userIdBase, then sets speakingSprite or mutedSprite. The initial room list,
 * subscribe and unsubscribe events, and publish and mute events all go through
 * HandleTrackMutedChanged. Local microphone toggles use a separate path that compares against the
 * local participant.
 */
using System.Collections.Generic;
using System.Linq;
using LiveKit;
using LiveKit.Proto;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class MuteShowUI : MonoBehaviour
{
    [SerializeField] private UserIdBase userIdBase;
    [SerializeField] private Sprite speakingSprite;
    [SerializeField] private Sprite mutedSprite;

    /// <summary>
    /// Cached in Awake, which runs before OnEnable, so the handlers can set the sprite as soon as
    /// they are subscribed.
    /// </summary>
    Image image;
    
    void Awake()
    {
        image = GetComponent<Image>();
    }

    void OnEnable()
    {
        RoomConnection.Instance.OnTrackSubscribed += HandleTrackSubUnsub;
        RoomConnection.Instance.OnTrackUnsubscribed += HandleTrackSubUnsub;
        RoomConnection.Instance.OnTrackMuted += HandleTrackMutedChanged;
        RoomConnection.Instance.OnTrackUnmuted += HandleTrackMutedChanged;
        RoomConnection.Instance.OnRemoteTrackPublished += HandleTrackMutedChanged;
        RoomConnection.Instance.OnRemoteTrackUnpublished += HandleTrackMutedChanged;
        RoomConnection.Instance.OnInitialRoomList += HandleInitialRoomList;
        RoomConnection.Instance.AudioHelper.OnMicrophoneStateChanged += HandleLocalMicrophoneStateChanged;
    }

    void OnDisable()
    {
        // Unity's bool conversion is false for a destroyed singleton, so teardown order during
        // shutdown cannot cause a null access here.
        if (!RoomConnection.Instance) return;
        RoomConnection.Instance.OnTrackSubscribed -= HandleTrackSubUnsub;
        RoomConnection.Instance.OnTrackUnsubscribed -= HandleTrackSubUnsub;
        RoomConnection.Instance.OnRemoteTrackPublished -= HandleTrackMutedChanged;
        RoomConnection.Instance.OnRemoteTrackUnpublished -= HandleTrackMutedChanged;
        RoomConnection.Instance.OnTrackMuted -= HandleTrackMutedChanged;
        RoomConnection.Instance.OnTrackUnmuted -= HandleTrackMutedChanged;
        RoomConnection.Instance.OnInitialRoomList -= HandleInitialRoomList;
        RoomConnection.Instance.AudioHelper.OnMicrophoneStateChanged -= HandleLocalMicrophoneStateChanged;
    }

    /// <summary>
    /// This callback will only be triggered if the event is regarding the user of this MuteShowUI
    /// </summary>
    void HandleLocalMicrophoneStateChanged(bool isEnabled, TrackPublication trackPublication)
    {
        if (RoomConnection.Instance == null) return;
         // The local participant's state only arrives through this event, so it is applied only
         // when this UI belongs to that participant.
         if (userIdBase.Participant.Identity != RoomConnection.Instance.GetLivekitRoom().LocalParticipant.Identity) return;
         image.sprite = isEnabled ? speakingSprite : mutedSprite;
    }
    
    private void HandleInitialRoomList(LocalParticipant participant, IReadOnlyDictionary<string, RemoteParticipant> participants)
    {
        foreach (var participantValue in participants.Values)
        {
            // Takes the first remote publication that is microphone audio. A participant without
            // one is skipped, and its sprite keeps its current value.
            var audioTrackPub = participantValue.Tracks.Values.OfType<RemoteTrackPublication>().FirstOrDefault(t => t.Kind == TrackKind.KindAudio && t.Source == TrackSource.SourceMicrophone);

            if (audioTrackPub != null)
            {
                HandleTrackMutedChanged(audioTrackPub, participantValue);
            }
        }
    }

    /// <summary>
    /// This handle exists because Muting or unmuting a track does not trigger the Subscribed message, so we don't
    /// know for sure if the track it's being subscribed already would we muted or unmuted for the LocalUser
    /// </summary>
    void HandleTrackSubUnsub(IRemoteTrack track, RemoteTrackPublication trackPublication, RemoteParticipant participant)
    {
        // Both subscribe and unsubscribe ignore the track argument and re-read the publication's
        // current mute state.
        HandleTrackMutedChanged(trackPublication, participant);
    }
    
    /// <summary>
    /// This callback will only be triggered if the event is regarding the user of this MuteShowUI
    /// </summary>
    void HandleTrackMutedChanged(TrackPublication trackPublication, Participant participant)
    {
        if (participant.Identity != userIdBase.Participant.Identity) return;
        
        // A missing publication shows muted before the source is checked.
        if (trackPublication == null)
        {
            image.sprite = mutedSprite;
            return;
        }
        
        // Publications from sources other than the microphone leave the sprite as it is.
        if (trackPublication.Source != TrackSource.SourceMicrophone) return;

        // A publication without an attached track shows muted even when its Muted flag is false.
        if (trackPublication.Muted || trackPublication.Track == null)
        {
            image.sprite = mutedSprite;
        } 
        else
        {
            image.sprite = speakingSprite;
        }
    }
}
