// Stand-in for the ChaosIkaros USB camera plug-in: the two component types CameraManager holds in fields.
namespace ChaosIkaros
{
    public partial class AARPlugin : UnityEngine.MonoBehaviour
    {
    }

    public partial class USBCamera : UnityEngine.MonoBehaviour
    {
    }
}
