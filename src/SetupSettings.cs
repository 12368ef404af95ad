using UnityEngine;

/// <summary>
/// Per-installation feature switches set in the scene: the hidden five-click reconnect and the
/// hidden background change.
/// </summary>
public class SetupSettings : MonoBehaviour
{
    public bool NeedReconnectFeature;
    public bool NeedChangeBackgound;
}
