/*
 * Shows a set of UI objects only while the room connection is connected. Start hides them, and
 * while this component is enabled, the room connection's OnConnected and OnDisconnected events
 * turn them on and off.
 */
using UnityEngine;

public class InOutRoomChange : MonoBehaviour
{
    [Tooltip("Buttons to show when in audio room")]
    [SerializeField] private GameObject[] buttonsToShowInRoom;

    [Tooltip("Button to show when user is admin")]
    [SerializeField] private GameObject adminButton;

    private void Start()
    {
        // 起動時は入室前の表示にする
        SetUI(false);
    }

    private void OnEnable()
    {
        RoomConnection.Instance.OnConnected += HandleAudioConnected;
        RoomConnection.Instance.OnDisconnected += HandleAudioDisconnected;
    }

    private void OnDisable()
    {
        // Instanceが破棄された後だとエラーになるため、nullチェック
        if (!RoomConnection.Instance) return;

        RoomConnection.Instance.OnConnected -= HandleAudioConnected;
        RoomConnection.Instance.OnDisconnected -= HandleAudioDisconnected;
    }

    private void HandleAudioConnected(LiveKit.Room room) => SetUI(true);
    private void HandleAudioDisconnected(LiveKit.Room room) => SetUI(false);

    /// <summary>
    /// Null entries in the array are skipped; every other object gets the same state.
    /// </summary>
    private void SetUI(bool isInRoom)
    {
        foreach (GameObject obj in buttonsToShowInRoom)
        {
            if (obj != null) obj.SetActive(isInRoom);
        }
    }
}
