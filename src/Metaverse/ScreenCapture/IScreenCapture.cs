/*
 * Describes a disposable screen frame source: Initialize reports success, CaptureFrame returns a
 * texture, and the properties give the frame size and a measured frame rate.
 */
using System;
using UnityEngine;

namespace Metaverse.ScreenCapture
{
    public interface IScreenCapture : IDisposable
    {
        bool IsActive { get; }
        int Width { get; }
        int Height { get; }
        int CurrentFPS { get; }
        bool Initialize();
        Texture2D CaptureFrame();
    }
}
