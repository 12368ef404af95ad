// Stand-in for FIMSpace's FLookAnimator (head look-at component); the code only switches it on.
namespace FIMSpace.FLook
{
    public partial class FLookAnimator : UnityEngine.MonoBehaviour
    {
    }
}
