// PlayerEntryUI.cs
using UnityEngine;
using TMPro; // TextMeshProを使用する場合
using UnityEngine.UI; // Buttonイベント用

public class PlayerEntryUI : UserIdBase
{
    [Header("References")]
    public TMP_Text nameText;

    /// <summary>
    /// Binds the entry to the list info's participant, then shows that participant's name, or
    /// "Unknown" when the participant or its Name is null.
    /// </summary>
    public void Setup(PlayerListInfo playerListInfo)
    {
        SetParticipant(playerListInfo.participant);

        if (nameText != null)
        {
            nameText.text = playerListInfo.participant?.Name ?? "Unknown";
        }
    }
}
