/*
 * Connects to the data room for one floor and starts the game-level exchange with the server. On
 * Start it requests a LiveKit token for floorId, connects a new Room with the returned url and
 * token, binds events and raises OnConnected. When the first data packet arrives, it requests the
 * world state and announces the player, both reliably.
 */
using System.Collections;
using Google.Protobuf;
using LiveKit;
using LiveKit.Proto;
using Metaverse;
using UnityEngine;

public class FloorConnection: BaseConnection
{
    /// <summary>
    /// Sent in the token request, so it selects which floor's room this component joins. It must be
    /// set before Start runs.
    /// </summary>
    [SerializeField] string floorId = "ground_floor";

    public static FloorConnection Instance => SceneSingleton<FloorConnection>.Instance;
    public string GetCurrentFloorId() => floorId;

    void Start()
    {
        StartCoroutine(Connect());
    }
    public IEnumerator Connect()
    {
        var tokenReqDto = new LivekitDataRoomTokenRequest
        {
            floorId = floorId
        };
        var tokenResTask = LazySingleton<AuthManager>.Instance.HttpRequest.PostAsync<LivekitTokenResponse, LivekitDataRoomTokenRequest>("livekit/user/data-room/token", tokenReqDto);
        yield return new WaitUntil(() => tokenResTask.IsCompleted);

        var tokenRes = tokenResTask.Result;
        if (!tokenRes.IsSuccess)
        {
            Debug.LogError("GameConnection: failed to get LiveKit token: " + tokenRes.ErrorMessage);
            yield break;
        }

        string token = tokenRes.Value?.token;

        livekitRoom = new Room();
        Debug.Log($"Connecting to Floor {floorId}...");

        var connectInstruction = livekitRoom.Connect(tokenRes.Value.url ?? "", token, new RoomOptions());
        yield return connectInstruction;

        // If the connection fails, livekitRoom keeps the unconnected Room, no events are bound and
        // OnConnected is never raised.
        if (connectInstruction.IsError)
        {
            Debug.LogError($"GameConnection: LiveKit connection to Floor {floorId} failed.");
            yield break;
        }
        Debug.Log($"Connected to Floor {floorId}.");

        BindEvents(livekitRoom);
        
        OnConnected?.Invoke(livekitRoom);
    }
    protected override void OnDataChannelOpen()
    {
        Debug.Log("FloorConnection: Data channel is now open.");

        // Send the initial world state request
        SendData("WorldStateRequest", new Empty(), DataPacketKind.Reliable);
        // Notify the server that the player has joined the world
        SendData("PlayerJoin", new Empty(), DataPacketKind.Reliable);
    }
}
