using System.Collections;
using LiveKit;
using UnityEngine;

/// <summary>
/// Connection to the audio room of the room area the local player is in: RoomDetector joins it when
/// the local avatar walks into the area and leaves it when the avatar walks out.
/// </summary>
public class RoomConnection : BaseConnection
{
    public static RoomConnection Instance => SceneSingleton<RoomConnection>.Instance;

    private string currentRoomId;
    private Coroutine connecting;

    /// <summary>The room whose audio room is joined or being joined, or null.</summary>
    public string CurrentRoomId => currentRoomId;

    /// <summary>Leaves the current audio room, if another, and joins the one of roomId.</summary>
    public void JoinRoom(string roomId)
    {
        if (currentRoomId == roomId) return;
        LeaveRoom();

        currentRoomId = roomId;
        connecting = StartCoroutine(Connect(roomId));
    }

    /// <summary>Leaves the audio room (or stops joining it).</summary>
    public void LeaveRoom()
    {
        if (connecting != null) StopCoroutine(connecting);
        connecting = null;
        currentRoomId = null;
        Disconnect();
    }

    /// <summary>
    /// Asks the backend for a token of the room's audio room on this floor, then connects; a refused
    /// token or connection is logged and the room is left.
    /// </summary>
    private IEnumerator Connect(string roomId)
    {
        var tokenReqDto = new LivekitAudioRoomTokenRequest
        {
            floorId = FloorConnection.Instance.GetCurrentFloorId(),
            roomId = roomId
        };
        var tokenResTask = LazySingleton<AuthManager>.Instance.HttpRequest.PostAsync<LivekitTokenResponse, LivekitAudioRoomTokenRequest>("livekit/user/audio-room/token", tokenReqDto);
        yield return new WaitUntil(() => tokenResTask.IsCompleted);

        var tokenRes = tokenResTask.Result;
        if (!tokenRes.IsSuccess)
        {
            Debug.LogError($"RoomConnection: failed to get the token of room {roomId}: " + tokenRes.ErrorMessage);
            connecting = null;
            currentRoomId = null;
            yield break;
        }

        livekitRoom = new Room();
        Debug.Log($"Connecting to room {roomId}...");

        var connectInstruction = livekitRoom.Connect(tokenRes.Value.url ?? "", tokenRes.Value.token, new RoomOptions());
        yield return connectInstruction;
        connecting = null;

        if (connectInstruction.IsError)
        {
            Debug.LogError($"RoomConnection: LiveKit connection to room {roomId} failed.");
            livekitRoom = null;
            currentRoomId = null;
            yield break;
        }
        Debug.Log($"Connected to room {roomId}.");

        BindEvents(livekitRoom);

        OnConnected?.Invoke(livekitRoom);
    }
}
