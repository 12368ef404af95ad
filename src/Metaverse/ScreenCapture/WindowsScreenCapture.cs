/*
 * Captures the whole desktop on Windows through GDI. Initialize opens the desktop window's DC, a
 * compatible memory DC and a bitmap at the display resolution, then allocates a BGRA texture and a
 * byte buffer of the same size. Each CaptureFrame copies the screen into the bitmap with BitBlt,
 * reads the bitmap back as 32-bit rows with GetDIBits, and loads those bytes into the texture. It
 * then updates the FPS measure. The same texture is returned and overwritten every frame. Dispose
 * releases handles in reverse order of creation and works on a partly initialized object.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Metaverse.ScreenCapture
{
    public class WindowsScreenCapture : IScreenCapture
    {
        /// <summary>
        /// Mirrors the Win32 BITMAPINFOHEADER field for field; sequential layout keeps the field
        /// order that GetDIBits reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest, IntPtr hdcSrc,
            int xSrc, int ySrc, int rop);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hDC);

        /// <summary>
        /// GetDIBits fills lpvBits with cScanLines rows in the format the header asks for; a final
        /// argument of 0 selects RGB color usage.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, int uStartScan, int cScanLines,
            byte[] lpvBits, ref BITMAPINFOHEADER lpbi, int uUsage);

        private IntPtr _hdcSrc;
        private IntPtr _hdcDest;
        private IntPtr _hBitmap;
        private IntPtr _hOldBitmap;
        private Texture2D _texture;
        private byte[] _buffer;
        private int _lastFrameTime;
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
                IntPtr hWnd = GetDesktopWindow();
                _hdcSrc = GetWindowDC(hWnd);
                // Without a source DC nothing can be captured; returning here leaves IsActive
                // false, so the manager treats the capture as failed.
                if (_hdcSrc == IntPtr.Zero) return false;

                _hdcDest = CreateCompatibleDC(_hdcSrc);
                // The monitor's resolution sets the size, not the Unity window. For example, a
                // 1920x1080 display gives a 1920x1080 bitmap even when the player is windowed.
                Width = Screen.currentResolution.width;
                Height = Screen.currentResolution.height;

                _hBitmap = CreateCompatibleBitmap(_hdcSrc, Width, Height);
                // The bitmap must be selected into the memory DC, otherwise BitBlt has nowhere to
                // draw. The DC's own bitmap is kept to be selected back before the delete.
                _hOldBitmap = SelectObject(_hdcDest, _hBitmap);

                // GDI gives the pixels as BGRA bytes.
                _texture = new Texture2D(Width, Height, TextureFormat.BGRA32, false);
                // Four bytes per pixel: 1920x1080 needs 8,294,400 bytes, the texture's raw size,
                // which LoadRawTextureData requires.
                _buffer = new byte[Width * Height * 4];

                IsActive = true;
                CurrentFPS = 0;
                _frameCount = 0;
                _fpsTimer = 0f;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"WindowsScreenCapture initialization failed: {e.Message}");
                // Dispose releases only the handles already obtained, since each release step
                // checks its handle first.
                Dispose();
                return false;
            }
        }

        public Texture2D CaptureFrame()
        {
            if (!IsActive) return null;

            // Copies Width by Height pixels from the desktop's top-left corner into the bitmap
            // selected into the memory DC.
            BitBlt(_hdcDest, 0, 0, Width, Height, _hdcSrc, 0, 0, 0x00CC0020);

            // A positive height asks GDI for bottom-up rows, the order of the texture's raw data.
            // Compression 0 means uncompressed.
            BITMAPINFOHEADER bi = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                biWidth = Width,
                biHeight = Height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0,
                biSizeImage = 0
            };

            // Reads every scan line into _buffer in the header's 32-bit format, filling exactly
            // Width*Height*4 bytes.
            GetDIBits(_hdcDest, _hBitmap, 0, Height, _buffer, ref bi, 0);
            // LoadRawTextureData copies the bytes into the texture's CPU memory, and Apply uploads
            // them to the GPU.
            _texture.LoadRawTextureData(_buffer);
            _texture.Apply();

            UpdateFPS();
            return _texture;
        }

        private void UpdateFPS()
        {
            _frameCount++;
            _fpsTimer += Time.unscaledDeltaTime;

            // Same one-second window as the Unity capture: 30 frames over 1.0 s gives 30.
            if (_fpsTimer >= 1f)
            {
                CurrentFPS = Mathf.RoundToInt(_frameCount / _fpsTimer);
                _frameCount = 0;
                _fpsTimer = 0f;
            }
        }

        public void Dispose()
        {
            // Once inactive, CaptureFrame returns null and the manager builds a new capture on its
            // next request.
            IsActive = false;

            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }

            if (_hBitmap != IntPtr.Zero)
            {
                // A bitmap still selected into a DC cannot be deleted.
                SelectObject(_hdcDest, _hOldBitmap);
                DeleteObject(_hBitmap);
                _hBitmap = IntPtr.Zero;
            }

            // The memory DC is deleted only after its original bitmap is selected back and the
            // capture bitmap is deleted.
            if (_hdcDest != IntPtr.Zero)
            {
                DeleteDC(_hdcDest);
                _hdcDest = IntPtr.Zero;
            }

            if (_hdcSrc != IntPtr.Zero)
            {
                // A DC from GetWindowDC is released with ReleaseDC rather than deleted.
                ReleaseDC(IntPtr.Zero, _hdcSrc);
                _hdcSrc = IntPtr.Zero;
            }

            _buffer = null;
        }
    }
}
