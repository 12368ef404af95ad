/*
 * Names fifteen colour choices with White first, so White is the enum's default value.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Utils
{
    public enum LoggerColor
    {
        White,
        Red,
        Yellow,
        Green,
        Orange,
        Purple,
        Gray,
        Cyan,
        Magenta,
        Maroon,
        Olive,
        Teal,
        Navy,
        Lime,
        Silver
    }
}
