// Stand-in for Cinemachine's CinemachineCamera: a virtual camera component, referenced by CameraMode only.
namespace Unity.Cinemachine
{
    public partial class CinemachineCamera : UnityEngine.MonoBehaviour
    {
    }
}
