/*
 * Serializable pair of userId and roomId strings for a JSON body.
 */
using System;

[Serializable]
public class LivekitAudioRoomKickRequest
{
    public string userId;
    public string roomId;
}
