using UnityEngine;

/// <summary>
/// Connection to the audio room of the room area the local player is in.
/// </summary>
public class RoomConnection : BaseConnection
{
    public static RoomConnection Instance => SceneSingleton<RoomConnection>.Instance;
}
