// Stand-in for Coffee.UISoftMask's SoftMask component: keeps the masking mode the code switches.
namespace Coffee.UISoftMask
{
    public partial class SoftMask : UnityEngine.MonoBehaviour
    {
        public enum MaskingMode
        {
            SoftMasking,
            Normal
        }

        public MaskingMode maskingMode { get; set; } = MaskingMode.SoftMasking;
    }
}
