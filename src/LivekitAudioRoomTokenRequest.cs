/*
 * Serializable pair of floorId and roomId strings for a JSON body.
 */
using System;

[Serializable]
public class LivekitAudioRoomTokenRequest
{
    public string floorId;
    public string roomId;
}
