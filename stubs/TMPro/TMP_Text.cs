// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: a graphic holding a string and its styling; no mesh
// is built, so ForceMeshUpdate does nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected Color32 m_faceColor = new Color32(255, 255, 255, 255);
        [SerializeField] protected TMP_ColorGradient m_fontColorGradientPreset;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        /// <summary>
        /// A plain field in this stub, whereas TextMeshPro reads and sets the face colour on the
        /// text's font material.
        /// </summary>
        public virtual Color32 faceColor { get => m_faceColor; set => m_faceColor = value; }
        public TMP_ColorGradient colorGradientPreset { get => m_fontColorGradientPreset; set => m_fontColorGradientPreset = value; }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TMP_ColorGradient : ScriptableObject
    {
    }
}
