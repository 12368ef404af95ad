using UnityEngine;

/// <summary>
/// Who sent the message
/// </summary>
public enum MessageSender
{
    /// <summary>
    /// Default value, used when the sender is unknown or unset.
    /// </summary>
    None,
    User,
    AI
}
