using System.Collections.Generic;
using LiveKit;
using UnityEngine;

/// <summary>
/// The list of the players in the audio room: one entry per participant (the local one first),
/// named by identity, added and removed as they join and leave, cleared when the room is left. The
/// entry prefab is kept inactive, so an entry wakes (and its kick button reads its participant)
/// after Setup.
/// </summary>
public class PlayerListUI : MonoBehaviour
{
    [SerializeField] private PlayerEntryUI entryPrefab;
    [SerializeField] private Transform content;

    private readonly Dictionary<string, PlayerEntryUI> entries = new Dictionary<string, PlayerEntryUI>();

    private void OnEnable()
    {
        RoomConnection.Instance.OnInitialRoomList += HandleInitialRoomList;
        RoomConnection.Instance.OnParticipantConnected += AddEntry;
        RoomConnection.Instance.OnParticipantDisconnected += RemoveEntry;
        RoomConnection.Instance.OnDisconnected += HandleDisconnected;
    }

    private void OnDisable()
    {
        if (!RoomConnection.Instance) return;

        RoomConnection.Instance.OnInitialRoomList -= HandleInitialRoomList;
        RoomConnection.Instance.OnParticipantConnected -= AddEntry;
        RoomConnection.Instance.OnParticipantDisconnected -= RemoveEntry;
        RoomConnection.Instance.OnDisconnected -= HandleDisconnected;
    }

    private void HandleInitialRoomList(LocalParticipant localParticipant, IReadOnlyDictionary<string, RemoteParticipant> remoteParticipants)
    {
        Clear();
        AddEntry(localParticipant);
        foreach (var participant in remoteParticipants.Values)
        {
            AddEntry(participant);
        }
    }

    private void AddEntry(Participant participant)
    {
        if (participant == null || entries.ContainsKey(participant.Identity)) return;

        PlayerEntryUI entry = Instantiate(entryPrefab, content);
        entry.gameObject.name = participant.Identity;
        entry.Setup(new PlayerListInfo { participant = participant });
        entry.gameObject.SetActive(true);
        entries[participant.Identity] = entry;
    }

    private void RemoveEntry(RemoteParticipant participant)
    {
        if (!entries.TryGetValue(participant.Identity, out PlayerEntryUI entry)) return;

        entries.Remove(participant.Identity);
        Destroy(entry.gameObject);
    }

    private void HandleDisconnected(Room room) => Clear();

    private void Clear()
    {
        foreach (var entry in entries.Values)
        {
            if (entry != null) Destroy(entry.gameObject);
        }
        entries.Clear();
    }
}
