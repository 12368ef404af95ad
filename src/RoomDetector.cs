using UnityEngine;

/// <summary>
/// A room area of the floor (a trigger collider) and the id of its room.
/// </summary>
public class RoomDetector : MonoBehaviour
{
    [SerializeField] private string roomId;

    public string RoomId => roomId;
}
