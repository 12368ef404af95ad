/*
 * Drives a kick button on a player list entry. Awake takes the admin helper from the room
 * connection, stores the entry's participant identity and shows the button only for a remote
 * participant. A click asks the admin helper to remove that participant.
 */
using UnityEngine;
using UnityEngine.UI;

public class KickController : UserIdBase
{
    [Header("UI References")]
    [SerializeField] private PlayerEntryUI playerEntryUI;
    [SerializeField] private Button kickButton;
    private string participantToKick;
    private AdminHelper adminHelper;


    void Awake()
    {
        adminHelper = RoomConnection.Instance.AdminHelper;
        kickButton.onClick.AddListener(OnKickButtonClicked);
        // Read once here; clicks use this stored identity, not the entry's current participant.
        participantToKick = playerEntryUI.Participant?.Identity;
        UpdateButtonState();
    }

    void OnDestroy()
    {
        kickButton.onClick.RemoveListener(OnKickButtonClicked);
    }

    private void UpdateButtonState()
    {
        if (kickButton == null || playerEntryUI == null) return;

        string identity = playerEntryUI.Participant?.Identity;
        string localIdentity = RoomConnection.Instance?.Identity;

        // The button is hidden for an entry with no identity and for the local user's own row.
        kickButton.gameObject.SetActive(!string.IsNullOrEmpty(identity) && identity != localIdentity);
    }

    public void OnKickButtonClicked()
    {
        if (adminHelper == null)
        {
            Debug.LogWarning("KickController: AdminHelper not found.");
            return;
        }

        if (participantToKick == null)
        {
            Debug.LogWarning("KickController: No participant selected to kick.");
            return;
        }
        
        adminHelper.KickRemoteParticipant(participantToKick);
    }

}
