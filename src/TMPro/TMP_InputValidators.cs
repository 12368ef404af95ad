/*
 * Two input validators decide, one typed character at a time, what reaches a text field: the digit
 * validator appends digits only, and the phone validator appends digits while inserting the
 * punctuation of a "(ddd) ddd-dddd" mask. Each Validate call gets the current text and caret by
 * reference and may rewrite both. It returns the accepted character, or '\0' to reject it.
 */
using UnityEngine;

using System;

namespace TMPro 
{
    [System.Serializable]
    public class TMP_DigitValidator : TMP_InputValidator
    {
        // Custom text input validation function for numeric values only.
        public override char Validate(ref string text, ref int pos, char ch)
        {
            // Only ASCII '0' to '9' pass; the digit is appended to the end of text whatever pos
            // holds, and pos moves forward by one.
            if (ch >= '0' && ch <= '9')
            {
                text += ch;
                pos++;
                return ch;
            }
            return '\0';
        }
    }

    [System.Serializable]
    public class TMP_PhoneNumberValidator : TMP_InputValidator
    {
        public override char Validate(ref string text, ref int pos, char ch)
        {
            Debug.Log("Trying to validate...");

            // Rejection happens before any change, so text and pos stay as they were for
            // non-digits.
            if (ch < '0' || ch > '9') 
                return '\0';

            int length = text.Length;
            // The loop visits every index up to the current length. Only the case equal to the
            // length edits text, while each visited case overwrites pos, so the last visited case
            // sets the caret. Example: "(555" has length 4, so case 4 appends ") " and the digit,
            // giving "(555) 5" with pos 7.
            for (int i = 0; i < length + 1; i++)
            {
                switch (i)
                {
                    case 0:
                        if (i == length)
                            text = "(" + ch;
                        pos = 2;
                        break;
                    case 1:
                        if (i == length)
                            text = text + ch;
                        pos = 2;
                        break;
                    case 2:
                        if (i == length)
                            text = text + ch;
                        pos = 3;
                        break;
                    // Typing into "(55" (length 3) gives "(555) " with pos 6, so the next digit
                    // starts the second group.
                    case 3:
                        if (i == length)
                            text = text + ch + ") ";
                        pos = 6;
                        break;
                    case 4:
                        if (i == length)
                            text = text + ") " + ch;
                        pos = 7;
                        break;
                    case 5:
                        if (i == length)
                            text = text + " " + ch;
                        pos = 7;
                        break;
                    case 6:
                        if (i == length)
                            text = text + ch;
                        pos = 7;
                        break;
                    case 7:
                        if (i == length)
                            text = text + ch;
                        pos = 8;
                        break;
                    case 8:
                        if (i == length)
                            text = text + ch + "-";
                        pos = 10;
                        break;
                    case 9:
                        if (i == length)
                            text = text + "-" + ch;
                        pos = 11;
                        break;
                    case 10:
                        if (i == length)
                            text = text + ch;
                        pos = 11;
                        break;
                    case 11:
                        if (i == length)
                            text = text + ch;
                        pos = 12;
                        break;
                    case 12:
                        if (i == length)
                            text = text + ch;
                        pos = 13;
                        break;
                    case 13:
                        if (i == length)
                            text = text + ch;
                        pos = 14;
                        break;
                }
            }

            // Once text reaches 14 characters, as in "(555) 555-5555", no case matches the length,
            // so text is left unchanged, pos ends at 14 and the digit is still returned.
            return ch;
        }
    }
}
