using UnityEngine;

/// <summary>
/// A room area of the floor (a trigger collider) and the id of its room: the local avatar walking
/// into the area joins the room's audio room, walking out of it leaves it.
/// </summary>
[RequireComponent(typeof(Collider))]
public class RoomDetector : MonoBehaviour
{
    [SerializeField] private string roomId;

    public string RoomId => roomId;

    private void OnTriggerEnter(Collider other)
    {
        if (!other.GetComponentInParent<LocalCharacter>()) return;

        RoomConnection.Instance.JoinRoom(roomId);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.GetComponentInParent<LocalCharacter>()) return;

        // Another area may have been entered in the meantime; only this room's audio is left.
        if (RoomConnection.Instance.CurrentRoomId == roomId)
        {
            RoomConnection.Instance.LeaveRoom();
        }
    }
}
