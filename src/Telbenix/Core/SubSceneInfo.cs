/*
 * Abstract base that holds a loaded Addressables scene instance together with an address path
 * string that starts empty.
 */
using UnityEngine.ResourceManagement.ResourceProviders;

#nullable enable
namespace Telbenix.Core
{
    public abstract class SubSceneInfo
    {
        public SceneInstance sceneInstance;
        public string currentSubSceneAddressablePath = string.Empty;
    }
}
