/*
 * Spawns and removes player characters for the floor room and feeds them server state. Remote
 * characters are created as participants appear, from the initial room list or from later joins,
 * and are destroyed when they leave. They are tracked by identity. PlayerState messages,
 * deduplicated per player Id, and WorldState snapshots go either to the local character or to the
 * matching remote one. The local character is spawned on the first state for the local identity.
 * Static events announce each spawn and removal.
 */
using System.Collections.Generic;
using LiveKit;
using Metaverse;
using UnityEngine;

public class PlayerFactory : MonoBehaviour
{

    /// <summary>
    /// Static, so any component can listen without holding a reference to a factory instance.
    /// </summary>
    public static System.Action<Participant, CharacterBase> OnPlayerSpawned;
    public static System.Action<Participant, CharacterBase> OnPlayerRemoved;

    /// <summary>
    /// Keyed by participant identity, which incoming PlayerState.Id values are matched against.
    /// </summary>
    private readonly Dictionary<string, RemoteCharacter> remotePlayers = new();
    [SerializeField] private LocalCharacter localPlayerPrefab;
    [SerializeField] private RemoteCharacter remotePlayerPrefab;

    private MessageSubscription<PlayerState> playerStateSubscription;
    private MessageSubscription<WorldState> worldStateSubscription;

    private void Awake()
    {
        // Using msg.Id as the reliability tag drops a PlayerState that is not newer than the last
        // one kept for the same player. States for different players never block each other.
        playerStateSubscription = new MessageSubscription<PlayerState>(
            OnReceivePlayerMove,
            (msg) => msg.Id
        );
        // There is no tag function, so WorldState snapshots are never dropped.
        worldStateSubscription = new MessageSubscription<WorldState>(OnWorldState);
    }

#region "Event Binding"
    /// <summary>
    /// FloorConnection.Instance must exist when this component is enabled. The subscriptions used
    /// here were created in Awake, which Unity runs before OnEnable.
    /// </summary>
    void OnEnable()
    {
        FloorConnection.Instance.OnConnected += OnConnected;
        FloorConnection.Instance.OnParticipantConnected += OnParticipantConnect;
        FloorConnection.Instance.OnParticipantDisconnected += OnParticipantDisconnect;
        FloorConnection.Instance.OnInitialRoomList += OnInitialRoomList;


        FloorConnection.Instance.SubscribeMessage<PlayerState>("PlayerState", playerStateSubscription);
        FloorConnection.Instance.SubscribeMessage<WorldState>("WorldState", worldStateSubscription);
    }

    void OnDisable()
    {
        // Skips unbinding when the connection no longer exists, such as during scene teardown.
        if (!FloorConnection.Instance)
            return;

        FloorConnection.Instance.OnConnected -= OnConnected;
        FloorConnection.Instance.OnParticipantConnected -= OnParticipantConnect;
        FloorConnection.Instance.OnParticipantDisconnected -= OnParticipantDisconnect;
        FloorConnection.Instance.OnInitialRoomList -= OnInitialRoomList;


        FloorConnection.Instance.UnsubscribeMessage<PlayerState>("PlayerState",playerStateSubscription);
        FloorConnection.Instance.UnsubscribeMessage<WorldState>("WorldState",worldStateSubscription);
    }
#endregion

    void OnConnected(Room room)
    {
        Debug.Log("PlayerFactory: Connected to game.");
    }

    void OnParticipantConnect(RemoteParticipant participant)
    {
        RemoteCharacter newRemote = Instantiate(remotePlayerPrefab, Vector3.zero, Quaternion.identity);
        newRemote.gameObject.name = participant.Name;

        // Stored before the spawn event fires, so listeners can already find the character by
        // identity.
        remotePlayers[participant.Identity] = newRemote;
        newRemote.SetParticipant(participant);

        
        Debug.Log("PlayerFactory: Player joined: " + participant.Identity);

        OnPlayerSpawned?.Invoke(participant, newRemote);
    }

    void OnParticipantDisconnect(RemoteParticipant participant)
    {
        Debug.Log("PlayerFactory: Player left: " + participant.Identity);

        if (remotePlayers.TryGetValue(participant.Identity, out RemoteCharacter remote))
        {
            if (remote != null)
            {
                Destroy(remote.gameObject);
            }
            remotePlayers.Remove(participant.Identity);
            OnPlayerRemoved?.Invoke(participant, remote);
        }

        // Clearing the tag means the first state for a participant who rejoins under the same
        // identity is accepted even if its timestamp is not newer.
        playerStateSubscription.DeleteTimestampForTag(participant.Identity);
    }

    void OnReceivePlayerMove(Room room, PlayerState msg)
    {
        // States for the local identity never touch remotePlayers. They move or spawn the local
        // character instead.
        if (msg.Id == room.LocalParticipant.Identity)
        {
            OnLocalPlayerState(room, msg);
            return;
        }

        OnRemotePlayerState(room, msg);

    }
    void OnLocalPlayerState(Room room, PlayerState msg)
    {

        var localCharacter = LocalCharacter.Instance;
        if (!localCharacter)
        {
            // The first local state only spawns the character at that pose. A Sitting status in
            // that same state is not applied.
            SpawnLocalPlayer(room.LocalParticipant, msg);
            return;
        }

        // A Sitting state applies its pose every time. A non-sitting state stands the character up
        // only if it is currently sitting, and is otherwise ignored here.
        if (msg.Status == PlayerStatus.Sitting)
        {
            localCharacter.SitOrStand(new Vector3((float)msg.X, (float)msg.Y, (float)msg.Z), (float)msg.RotY);
        }

        if (msg.Status != PlayerStatus.Sitting && localCharacter.IsSitting)
        {
            localCharacter.SitOrStand(new Vector3((float)msg.X, (float)msg.Y, (float)msg.Z), (float)msg.RotY, false);
        }
    }
    void OnRemotePlayerState(Room room, PlayerState msg, bool forcePosition = false)
    {

        // Ignore states for players that have not been spawned.
        if (!remotePlayers.ContainsKey(msg.Id)) return;
            
        // Update remote player state
        remotePlayers[msg.Id].AddState(msg, forcePosition);
    }

    void OnInitialRoomList(LocalParticipant localParticipant, IReadOnlyDictionary<string, RemoteParticipant> remoteParticipants)
    {
        foreach (var participant in remoteParticipants.Values)
        {
            OnParticipantConnect(participant);
        }
    }
    void SpawnLocalPlayer(Participant participant, PlayerState msg)
    {
        // Instantiate local player
        var localPlayer = Instantiate(localPlayerPrefab, Vector3.zero, Quaternion.identity);
        // Listeners are notified before the pose and participant are applied, so at that moment
        // the character is at the origin.
        OnPlayerSpawned?.Invoke(participant, localPlayer);

        localPlayer.transform.SetPositionAndRotation(new Vector3((float)msg.X, (float)msg.Y, (float)msg.Z), Quaternion.Euler(0, (float)msg.RotY, 0));
        localPlayer.SetParticipant(participant);
    }
    void OnWorldState(Room room, WorldState msg)
    {
        // The local entry of a snapshot takes the same path as a PlayerState, so a snapshot can
        // also spawn the local character.
        foreach (var state in msg.Players)
        {
            if (state.Id == room.LocalParticipant.Identity)
            {
                OnLocalPlayerState(room, state);
            }
            else
            {
                OnRemotePlayerState(room, state, true);
            }
        }
    }
}
