using System;
using LiveKit;
using UnityEngine;

/// <summary>
/// The local microphone of a room connection; listeners hear when it is switched on or off.
/// </summary>
public class AudioHelper : MonoBehaviour
{
    public Action<bool, TrackPublication> OnMicrophoneStateChanged;

    private bool isMicrophoneEnabled;

    /// <summary>Forgets the microphone state, as after leaving the room.</summary>
    public void ResetMicrophone(bool disconnected)
    {
        isMicrophoneEnabled = false;
    }
}
