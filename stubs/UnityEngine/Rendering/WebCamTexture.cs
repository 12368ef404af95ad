// Stand-in for UnityEngine's WebCamTexture and WebCamDevice: stand-in cameras (one, unless the host changes
// StandInDevices) that, while playing, deliver a blank (opaque black) frame of the requested size every frame,
// reported as vertically mirrored when the host sets StandInVerticallyMirrored.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public partial class WebCamTexture : Texture
    {
        private const int k_IdleSize = 16;
        private bool m_Playing;
        private int m_LastFrame = -1;

        /// <summary>Stand-in only: the cameras plugged in (reset to the one stand-in camera with the engine).</summary>
        public static List<string> StandInDevices { get; } = new List<string> { "Stand-in Camera" };
        /// <summary>Stand-in only: whether the cameras report their image as vertically mirrored (reset with the engine).</summary>
        public static bool StandInVerticallyMirrored { get; set; }

        static WebCamTexture() => Engine.Resetting += () =>
        {
            StandInDevices.Clear();
            StandInDevices.Add("Stand-in Camera");
            StandInVerticallyMirrored = false;
        };

        public static WebCamDevice[] devices => StandInDevices.Select(n => new WebCamDevice { name = n, isFrontFacing = true }).ToArray();

        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }
        public bool isPlaying => m_Playing;
        public int videoRotationAngle => 0;
        public bool videoVerticallyMirrored => StandInVerticallyMirrored;

        /// <summary>True on each frame the camera delivered a new image (every frame while playing).</summary>
        public bool didUpdateThisFrame => m_Playing && m_LastFrame != Time.frameCount;

        public WebCamTexture() : this("", 0, 0, 0) { }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
            this.requestedFPS = requestedFPS;
            m_Width = m_Height = k_IdleSize;
        }

        public void Play()
        {
            if (m_Playing) return;
            if (!string.IsNullOrEmpty(deviceName) && System.Array.FindIndex(devices, d => d.name == deviceName) < 0)
            {
                Debug.LogError($"Cannot start the webcam: no device named '{deviceName}'.");
                return;
            }
            int w = requestedWidth > 0 ? requestedWidth : 640, h = requestedHeight > 0 ? requestedHeight : 480;
            if (w != m_Width || h != m_Height || m_Pixels == null)
            {
                m_Width = w;
                m_Height = h;
                m_Pixels = null;
                m_Pixels = ReadAll();
            }
            m_Playing = true;
            m_LastFrame = Time.frameCount;
        }

        public void Pause() => m_Playing = false;

        public void Stop()
        {
            m_Playing = false;
            m_Width = m_Height = k_IdleSize;
            m_Pixels = null;
        }

        public Color32[] GetPixels32() => (Color32[])ReadAll().Clone();
    }
}
