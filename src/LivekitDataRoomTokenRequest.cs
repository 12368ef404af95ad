/*
 * Serializable holder of a single floorId string for a JSON body.
 */
using System;

[Serializable]
public class LivekitDataRoomTokenRequest
{
    public string floorId;
}
