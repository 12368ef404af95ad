using Metaverse;
using UnityEngine;

/// <summary>
/// Another player's avatar: it moves towards the last state the server reported for it, or jumps
/// there when the position is forced (world-state snapshots).
/// </summary>
public class RemoteCharacter : CharacterBase
{
    [SerializeField] private float moveSpeed = 5f;

    private Vector3 targetPosition;
    private Quaternion targetRotation = Quaternion.identity;
    private bool hasState;

    public void AddState(PlayerState state, bool forcePosition = false)
    {
        targetPosition = new Vector3((float)state.X, (float)state.Y, (float)state.Z);
        targetRotation = Quaternion.Euler(0, (float)state.RotY, 0);
        hasState = true;

        if (forcePosition)
        {
            transform.SetPositionAndRotation(targetPosition, targetRotation);
        }
    }

    private void Update()
    {
        if (!hasState) return;

        transform.SetPositionAndRotation(
            Vector3.MoveTowards(transform.position, targetPosition, moveSpeed * Time.deltaTime),
            targetRotation);
    }
}
