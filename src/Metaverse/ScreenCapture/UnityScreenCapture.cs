/*
 * Captures the screen through Unity by reading the active render target into one reused RGBA
 * texture sized to the screen at Initialize. Each successful capture also feeds a one-second FPS
 * window. The same texture is returned every time and is overwritten by the next capture and
 * destroyed by Dispose, so a caller that keeps a frame must copy it.
 */
using UnityEngine;

namespace Metaverse.ScreenCapture
{
    public class UnityScreenCapture : IScreenCapture
    {
        private Texture2D _texture;
        private int _frameCount;
        private float _fpsTimer;
        
        public bool IsActive { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int CurrentFPS { get; private set; }
        
        public bool Initialize()
        {
            try
            {
                // The size is read once here; if the screen is resized later, captures keep the
                // old size.
                Width = Screen.width;
                Height = Screen.height;
                
                _texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                IsActive = true;
                CurrentFPS = 0;
                _frameCount = 0;
                _fpsTimer = 0f;
                
                Debug.Log($"UnityScreenCapture: Initialized at {Width}x{Height}");
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"UnityScreenCapture initialization failed: {e.Message}");
                return false;
            }
        }
        
        public Texture2D CaptureFrame()
        {
            if (!IsActive) return null;
            
            try
            {
                // ReadPixels copies from whatever render target is active when this runs into the
                // texture's CPU memory.
                _texture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                // Apply uploads the CPU pixels to the GPU copy so the returned texture shows the
                // new frame.
                _texture.Apply();
                
                UpdateFPS();
                return _texture;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"UnityScreenCapture capture failed: {e.Message}");
                return null;
            }
        }
        
        private void UpdateFPS()
        {
            _frameCount++;
            _fpsTimer += Time.unscaledDeltaTime;
            
            // Frames are averaged over at least one second of unscaled time, for example 61 frames
            // over 1.02 s gives round(59.8) = 60, and then the window restarts.
            if (_fpsTimer >= 1f)
            {
                CurrentFPS = Mathf.RoundToInt(_frameCount / _fpsTimer);
                _frameCount = 0;
                _fpsTimer = 0f;
            }
        }
        
        public void Dispose()
        {
            // Clearing IsActive makes CaptureFrame return null and makes the manager replace this
            // object on its next request.
            IsActive = false;
            
            if (_texture != null)
            {
                Object.Destroy(_texture);
                _texture = null;
            }
        }
    }
}
