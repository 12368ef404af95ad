using UnityEngine;

/// <summary>
/// The local screen share of a room connection (found beside the connection; nothing uses it yet).
/// </summary>
public class ScreenShareHelper : MonoBehaviour
{
}
