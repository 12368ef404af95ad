/*
 * Holds one screen capture object and builds it on first request. Windows players and the editor
 * get the GDI-based capture; other platforms get the Unity one. A missing or inactive capture is
 * disposed and rebuilt on the next request. A failed Initialize leaves no capture, so
 * GetScreenCapture can return null. StopCapture and OnDestroy release it.
 */
using UnityEngine;

namespace Metaverse.ScreenCapture
{
    public class ScreenCaptureManager : LazySingleton<ScreenCaptureManager>
    {
        private IScreenCapture _screenCapture;

        public IScreenCapture GetScreenCapture()
        {
            if (_screenCapture == null || !_screenCapture.IsActive)
            {
                CreateScreenCapture();
            }

            return _screenCapture;
        }

        private void CreateScreenCapture()
        {
            // Dispose the old object first so its texture and any GDI handles are freed before the
            // replacement is built.
            if (_screenCapture != null)
            {
                _screenCapture.Dispose();
                _screenCapture = null;
            }

            _screenCapture = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor
                ? new WindowsScreenCapture() : new UnityScreenCapture();

            if (!_screenCapture.Initialize())
            {
                Debug.LogError("ScreenCaptureManager: Failed to initialize screen capture");
                _screenCapture = null;
                return;
            }

            Debug.Log($"ScreenCaptureManager: Initialized with resolution {_screenCapture.Width}x{_screenCapture.Height}");
        }

        public void StopCapture()
        {
            _screenCapture?.Dispose();
            _screenCapture = null;
        }

        protected void OnDestroy()
        {
            StopCapture();
        }
    }
}
