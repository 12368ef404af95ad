using System.Collections;
using UnityEngine;

/// <summary>
/// Copies the live webcam image into a readable, vertically flipped Texture2D each new frame while
/// enabled.
/// </summary>
public class CameraOutputGetter : LazySingleton<CameraOutputGetter>
{
	private WebCamTexture webCamTexture;
	private Texture2D output;
	private Color32[] buffer; // Cached buffer for vertical flipping (avoids GC allocation per frame)

	public bool IsEnabled { get; private set; }
	public Texture2D Output { get => output; }

	/// <summary>Webcam capture rate (FPS). Lower = less GPU/CPU and less lag inside LiveKit.</summary>
	public const int RequestedFrameRate = 30;

	private void Awake()
	{
		webCamTexture = new WebCamTexture
		{
			requestedFPS = RequestedFrameRate
		};
	}

	public void SetEnabled(bool enabled)
	{
		if (enabled && !webCamTexture.isPlaying)
		{
			webCamTexture.Play();
		}
		else if (!enabled && webCamTexture.isPlaying)
		{
			// Paused rather than stopped, so resuming with Play keeps the same device.
			webCamTexture.Pause();
		}

		IsEnabled = enabled;
	}

	private void Update()
	{
		if (!IsEnabled)
		{
			return;
		}

		// Make sure the webcam is playing
		if (!webCamTexture.isPlaying)
		{
			webCamTexture.Play();
		}

		if (!webCamTexture.didUpdateThisFrame)
		{
			return;
		}

		// Width of 16 or less is treated as not started yet, so no texture of that placeholder
		// size is created.
		if (webCamTexture.width <= 16)
		{
			return;
		}

		// Update the output texture if needed
		if (output == null)
		{
			// Created at the first real frame size.
			output = new Texture2D(webCamTexture.width, webCamTexture.height, TextureFormat.RGBA32, false);
		}
		else if (output.width != webCamTexture.width || output.height != webCamTexture.height)
		{
			// The webcam changed resolution (rotation, the driver settling): the same texture
			// takes the new size.
			output.Reinitialize(webCamTexture.width, webCamTexture.height);
		}

		// Optimized flip: use cached buffer and manual vertical flip
		// (GetPixels32 returns pixels in GPU row order; Unity texture coords are bottom-left,
		// so we flip by copying row j -> row (height-1-j)).
		Color32[] pixels = webCamTexture.GetPixels32();
		int w = webCamTexture.width;
		int h = webCamTexture.height;

		if (buffer == null || buffer.Length != pixels.Length)
		{
			buffer = new Color32[pixels.Length];
		}

		for (int j = 0; j < h; j++)
		{
			int srcRow = j * w;
			int dstRow = (h - 1 - j) * w;
			// Row j goes to row h-1-j, e.g. with h = 480 row 0 lands at row 479.
			System.Array.Copy(pixels, srcRow, buffer, dstRow, w);
		}

		output.SetPixels32(buffer);

		// Uploads to the GPU without generating mipmaps.
		output.Apply(false);
	}

	/// <summary>
	/// Yields each frame until Output exists and is larger than 16 by 16 pixels; it never times
	/// out.
	/// </summary>
	public IEnumerator WaitForCameraReady()
	{
		while (true)
		{
			Texture2D output = CameraOutputGetter.Instance.Output;

			if (output != null && output.width > 16 && output.height > 16)
			{
				yield break;
			}

			yield return null;
		}
	}
}
