using UnityEngine;

/// <summary>
/// The local player's avatar. Its pose follows the server: PlayerFactory seats it on a SITTING state
/// and stands it up on any other state.
/// </summary>
public class LocalCharacter : CharacterBase
{
    public static LocalCharacter Instance { get; private set; }

    private bool isSitting;
    public bool IsSitting => isSitting;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Places the avatar at the given position facing rotY, sitting or standing.</summary>
    public void SitOrStand(Vector3 position, float rotY, bool sit = true)
    {
        transform.SetPositionAndRotation(position, Quaternion.Euler(0, rotY, 0));
        isSitting = sit;
    }
}
