/*
 * Plain serializable holder of a name, an icon string and an emojis string array.
 */
using UnityEngine;

[System.Serializable]
public class EmojiCategory
{
    public string name;
    public string icon;
    public string[] emojis;
}
