// Stand-in for TextMeshPro's TMP_InputValidator: the base of custom validators a TMP_InputField runs on each typed
// character (the validator edits the text and caret itself and returns the accepted character, or '\0').
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
