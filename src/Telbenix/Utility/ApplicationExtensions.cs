/*
 * Static flags that report whether the Unity application is quitting, combined into one
 * IsRunningNormally check. Initialize runs at SubsystemRegistration, clearing both flags on each
 * start and subscribing to Application.quitting, which sets the quit flag.
 */
using UnityEngine;

#nullable enable
namespace Telbenix.Utility
{
    public static class ApplicationExtensions
    {
        private static bool _isQuitting;
        private static bool _isEditorExitingPlayMode;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            _isQuitting = false;
            _isEditorExitingPlayMode = false;

            Application.quitting += () =>
            {
                _isQuitting = true;
            };
        }

        public static bool IsQuitting() => _isQuitting;
        public static bool IsEditorExitingPlayMode() => _isEditorExitingPlayMode;
        public static bool IsRunningNormally()
        {
            // Reports false outside play mode as well as once either flag is set.
            return Application.isPlaying && (!_isQuitting) && (!_isEditorExitingPlayMode);
        }

        public static void SafeQuit()
        {
            // The flag is set before Application.Quit, so checks made right after this call
            // already see false without waiting for the quitting event.
            _isQuitting = true;
            Application.Quit();
        }
    }
}
