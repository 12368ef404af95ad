using UnityEngine;

/// <summary>
/// The local camera of a room connection (found beside the connection; nothing uses it yet).
/// </summary>
public class VideoHelper : MonoBehaviour
{
}
