using UnityEngine;

/// <summary>
/// Keeps this object turned towards its target every frame.
/// </summary>
public class AutoLook : MonoBehaviour
{
    private Transform target;

    public void SetTarget(Transform target)
    {
        this.target = target;
    }

    private void LateUpdate()
    {
        if (target == null) return;
        transform.LookAt(target);
    }
}
