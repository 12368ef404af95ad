// Stand-in only: the engine driver's settings for resources, layers and the graphics device
// (see Engine.cs for the whole driver API).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>SystemInfo.graphicsMemorySize: there is no graphics device here (0 unless the host sets it).</summary>
        public static int GraphicsMemoryMB { get; set; }
        /// <summary>Names of user layers (8..31) for LayerMask.</summary>
        public static Dictionary<int, string> LayerNames { get; } = new Dictionary<int, string>();
        /// <summary>The project's own data folder Resources.Load reads TextAssets from ("path" → "path.*").</summary>
        public static string ResourcesFolder { get => Resources.s_folder; set => Resources.s_folder = value; }
        public static void RegisterResource(string path, Object asset) => Resources.s_registered[path] = asset;

        static partial void ResetPartial()
        {
            GraphicsMemoryMB = 0;
            LayerNames.Clear();
            Resources.s_registered.Clear();
            QualitySettings.ResetStatics();
            Screen.ResetStatics();
            PlayerPrefs.Reload();
            ResetInput();
        }
    }
}
