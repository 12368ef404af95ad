/*
 * Plain settings holder for frame rate, vSync count and API credentials, with no behavior.
 */
using UnityEngine;
// Unity Dependencies

namespace Telbenix.Root
{
    public sealed class VRViewerConfig
    {
        // Refresh Settings
        public int targetFrameRate = -1;
        public int vSyncCount = 1;

        public string apiKey = string.Empty;
        public string apiSecret = string.Empty;
    }
}
