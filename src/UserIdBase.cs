/*
 * Stores the Participant given to SetParticipant and then notifies OnParticipantSet subscribers on
 * every call, including repeated calls with the same participant.
 */
using System;
using LiveKit;
using UnityEngine;

public abstract class UserIdBase : MonoBehaviour
{
    public Participant Participant { get; private set; }
    public Action<Participant> OnParticipantSet;

    public virtual void SetParticipant(Participant participant)
    {
        Participant = participant;
        OnParticipantSet?.Invoke(participant);
    }
}
