/*
 * Keeps a static map from each scene to the client sub-scene info handed to it. Start subscribes
 * to scene unloads, so an unloaded scene's entry is dropped even if never taken. Stop clears the
 * map and unsubscribes.
 */
using System.Collections.Generic;

using UnityEngine.SceneManagement;

namespace Telbenix.Client
{
    public static class ClientSubSceneDataInstaller
    {
        private static readonly Dictionary<Scene, ClientSubSceneInfo> _sceneToClientSubSceneInfo = new Dictionary<Scene, ClientSubSceneInfo>();

        public static void Start()
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        public static void Stop()
        {
            _sceneToClientSubSceneInfo.Clear();
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        public static void RegisterInstallData(Scene scene, ClientSubSceneInfo clientSubSceneInfo)
        {
            // Registering the same scene again replaces the earlier info.
            _sceneToClientSubSceneInfo[scene] = clientSubSceneInfo;
        }

        public static bool UnregisterInstallData(Scene scene, out ClientSubSceneInfo clientSubSceneInfo)
        {
            // Taking the info removes it, so a second call for the same scene returns false with a
            // null out value.
            if (_sceneToClientSubSceneInfo.TryGetValue(scene, out clientSubSceneInfo))
            {
                _sceneToClientSubSceneInfo.Remove(scene);
                return true;
            }

            return false;
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            _sceneToClientSubSceneInfo.Remove(scene);
        }
    }
}
