/*
 * Plain data holders: the patch list parsed from the version-check JSON, one patch entry, and
 * sub-scene info carrying the next sub-scene path and a finished flag.
 */
using System.Collections.Generic;


using Telbenix.Core;

namespace Telbenix.Client
{
    public class PatchVersions
    {
        public List<PatchVersion> versions = new List<PatchVersion>();
    }

    public class PatchVersion
    {
        /// <summary>
        /// Compared as dot-separated integers when picking the newest patch.
        /// </summary>
        public string version;
        public string fileName;
        public string url;
        public string checkSum;
        public string targetPath;
        public string exeFileName;
    }

    public class ClientSubSceneInfo : SubSceneInfo
    {
        public string nextSubSceneAddressablePath = string.Empty;
        public bool isFinished;
    }
}
