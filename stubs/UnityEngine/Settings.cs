// Stand-in for UnityEngine's QualitySettings, SystemInfo, Screen (Resolution, RefreshRate,
// ScreenOrientation, DeviceOrientation, FullScreenMode), Gizmos (drawing calls do nothing: there is no scene view) and
// LayerMask. Values come from the machine (memory, machine name) or from the state the calls set.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        private static int s_level = 3;
        /// <summary>
        /// The six level names and the starting level 3 are fixed here, where Unity reads both from
        /// the project's quality settings.
        /// </summary>
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static int GetQualityLevel() => s_level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// The second argument is ignored here; in Unity it decides whether costly changes such as
        /// anti-aliasing are applied.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_level = Math.Clamp(index, 0, names.Length - 1);
        internal static void ResetStatics() { s_level = 3; vSyncCount = 1; antiAliasing = 0; }
    }

    public static partial class SystemInfo
    {
        /// <summary>A GUID kept in the engine's data folder, so it is stable per data folder.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                var file = Path.Combine(Application.s_dataRoot, "device-id");
                // A random GUID saved to a file in the data folder, unlike Unity, which derives
                // the identifier from the device.
                if (!File.Exists(file)) { Directory.CreateDirectory(Application.s_dataRoot); File.WriteAllText(file, Guid.NewGuid().ToString("N")); }
                return File.ReadAllText(file).Trim();
            }
        }
        /// <summary>
        /// The machine name, where Unity reports the hardware model.
        /// </summary>
        public static string deviceModel => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        /// <summary>
        /// Taken from the memory the .NET garbage collector may use, in MB, not from the installed
        /// RAM that Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>No graphics device here: the host may set Engine.GraphicsMemoryMB.</summary>
        public static int graphicsMemorySize => Engine.GraphicsMemoryMB;
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5, FaceDown = 6 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    [Serializable]
    public partial struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static partial class Screen
    {
        private static int s_width = 1920, s_height = 1080;
        private static FullScreenMode s_mode = FullScreenMode.FullScreenWindow;
        private static ScreenOrientation s_orientation = ScreenOrientation.AutoRotation;
        /// <summary>
        /// A fixed list of five modes, each reported at 60 Hz, rather than the modes the display
        /// offers.
        /// </summary>
        private static readonly (int w, int h)[] s_modes = { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440) };

        public static int width => s_width;
        public static int height => s_height;
        public static float dpi { get; internal set; } = 96f;
        public static bool fullScreen { get => s_mode != FullScreenMode.Windowed; set => s_mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static FullScreenMode fullScreenMode { get => s_mode; set => s_mode = value; }
        /// <summary>What was set, else (auto-rotation) the one the screen's shape gives.</summary>
        public static ScreenOrientation orientation
        {
            get => s_orientation != ScreenOrientation.AutoRotation ? s_orientation : s_width >= s_height ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
            set => s_orientation = value;
        }
        public static Resolution currentResolution => Make(s_width, s_height);
        public static Resolution[] resolutions
        {
            get { var l = new List<Resolution>(); foreach (var m in s_modes) l.Add(Make(m.w, m.h)); return l.ToArray(); }
        }
        private static Resolution Make(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size is visible at once here; Unity applies it at the end of the frame.
            s_width = Math.Max(1, width); s_height = Math.Max(1, height); s_mode = fullscreenMode;
        }
        internal static void ResetStatics() { s_width = 1920; s_height = 1080; s_mode = FullScreenMode.FullScreenWindow; s_orientation = ScreenOrientation.AutoRotation; dpi = 96f; }
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        private int _mask;
        public int value { get => _mask; set => _mask = value; }
        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : (Engine.LayerNames.TryGetValue(layer, out var n) ? n : "");
        public static int NameToLayer(string layerName)
        {
            int i = Array.IndexOf(s_names, layerName);
            if (i >= 0 && layerName != "") return i;
            foreach (var kv in Engine.LayerNames) if (kv.Value == layerName) return kv.Key;
            return -1;
        }
    }
}
