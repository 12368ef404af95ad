using System;
using System.Collections;
using System.IO;
using Utils;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Captures frames from a WebCamTexture, JPEG-encodes them, and publishes a JSON payload
/// to all LiveKit participants via LivekitController.
/// </summary>
public class CameraFrameSender : MonoBehaviour
{
    // ────────────────────────────────────────────────────────
    #region Inspector

    [Header("LiveKit (optional)")]
    [SerializeField] private LivekitController livekitController;

    [Header("Send Settings")]
    [SerializeField, Tooltip("Seconds between publishes")]
    private float sendInterval = .5f;
    [SerializeField, Range(10, 95)]
    private int jpgQuality = 75;

    [Header("Source (optional – can be assigned at runtime)")]
    // Make source private; handled via methods/properties
    [SerializeField] private WebCamTexture sourceTexture;

    [SerializeField] private int targetWidth = 320;
    [SerializeField] private int targetHeight = 240;

    [Header("Debug (Optional)")]
    [SerializeField] private RawImage debugRawImage;

    #endregion
    // ────────────────────────────────────────────────────────
    #region Private

    private RenderTexture resizeRT;
    private Coroutine sendRoutine;
    private bool isProcessing;

    // Re-use the same texture every frame → GC-free
    private Texture2D workingTex;
    // 방향 정보 변화 감지 및 전송
    private int lastRotationSent = 0;
    private bool lastMirrored = false;
    // USB 카메라 텍스처 저장 변수 추가
    private Texture2D usbCameraTexture = null;
    private bool usingUSBCamera = false;

    #endregion
    // ────────────────────────────────────────────────────────
    #region Public API

    /// <summary>Assign a new WebCamTexture at runtime.</summary>
    public void SetSource(WebCamTexture tex)
    {
        sourceTexture = tex;
        usingUSBCamera = false;  // WebCam 모드로 설정
        OnSourceChanged();
        RestartSending();
    }

    // USB 카메라 텍스처 설정 메서드 추가
    public void SetUSBCameraTexture(Texture2D tex)
    {
        if (tex != usbCameraTexture)
        {
            usbCameraTexture = tex;
            // Passing null switches back to webcam mode, where sending continues only if a playing
            // WebCamTexture is still assigned.
            usingUSBCamera = (tex != null);
            
            if (usingUSBCamera)
            {
                Utils.CustomLogger.Log(this, "Using USB camera texture source", loggerColor);
                // USB 카메라 회전 정보 초기화
                lastRotationSent = 0;
                lastMirrored = false;
                ApplyOrientationToPreview();
            }
            
            RestartSending();
        }
    }

    /// <summary>Start / resume sending frames.</summary>
    public void StartSending()
    {
        if (livekitController == null)
        {
            Utils.CustomLogger.LogWarning(this, "LivekitController reference not set. Cannot start sending.", loggerColor);
            return;
        }

        if (sendRoutine == null)
        {
            Utils.CustomLogger.Log(this, "Starting send loop...", loggerColor);
            sendRoutine = StartCoroutine(SendLoop());
        }
    }

    /// <summary>Stop sending (coroutine & GPU readback).</summary>
    public void StopSending()
    {
        if (sendRoutine != null)
        {
            Utils.CustomLogger.Log(this, "Stopping send loop...", loggerColor);
            StopCoroutine(sendRoutine);
            sendRoutine = null;
        }
        ReleaseRT();
    }

    #endregion
    // ────────────────────────────────────────────────────────
    #region Unity Lifecycle

    private void OnEnable()  => StartSending();
    private void OnDisable() => StopSending();

    #endregion
    // ────────────────────────────────────────────────────────
    #region Core

    private readonly Utils.LoggerColor loggerColor = Utils.LoggerColor.Cyan;
    private IEnumerator SendLoop()
    {
        // The interval is read once per coroutine start, so a change to sendInterval takes effect
        // only after RestartSending or a re-enable.
        WaitForSeconds wait = new WaitForSeconds(sendInterval);

        while (true)
        {
            // Don't send if no source is available
            if (!(usingUSBCamera && usbCameraTexture != null || 
                 !usingUSBCamera && this.sourceTexture != null && this.sourceTexture.isPlaying) ||
                livekitController == null ||
                !livekitController.IsConnected)
            {
                yield return wait;
                continue;
            }

            // Wait a frame while the previous readback is still in progress
            if (isProcessing)
            {
                // Yielding one frame instead of the full interval lets a new capture start as soon
                // as the pending readback completes.
                yield return null;
                continue;
            }

            // USB 카메라 또는 웹캠 텍스처 선택
            Texture sourceTexture = usingUSBCamera ? usbCameraTexture : this.sourceTexture;
            
            if (sourceTexture == null)
            {
                yield return null;
                continue;
            }

            // 1. Resize into RT
            EnsureRT(targetWidth, targetHeight);
            // Without a render texture there is nothing to blit into or read back; the next
            // interval tries again.
            if (resizeRT == null)
            {
                yield return wait;
                continue;
            }
            // Graphics.Blit stretches the source to the target size, so a 640x480 webcam becomes
            // 320x240 and any other aspect ratio is distorted.
            Graphics.Blit(sourceTexture, resizeRT);     // GPU → GPU

            // 2. Async readback (no stall)
            isProcessing = true;
            AsyncGPUReadback.Request(resizeRT, 0, TextureFormat.RGBA32, OnReadback);

            // 3. Wait for next interval
            yield return wait;
        }
    }

    private void OnReadback(AsyncGPUReadbackRequest req)
    {
        if (req.hasError)
        {
            Utils.CustomLogger.LogWarning(this, "GPU readback error.", loggerColor);
            isProcessing = false;
            return;
        }

        // The readback finishes frames after the request, and StopSending or a size change in
        // EnsureRT may have released resizeRT in the meantime.
        if (resizeRT == null)          // RT가 먼저 릴리스되었을 수 있음
        {
            Utils.CustomLogger.LogWarning(this, "RenderTexture was released during GPU readback.", loggerColor);
            isProcessing = false;
            return;
        }

        // The texture is rebuilt only when the render texture size changes, so with fixed target
        // dimensions one allocation serves every frame.
        if (workingTex == null ||
            workingTex.width != resizeRT.width ||
            workingTex.height != resizeRT.height)
        {
            if (workingTex != null) Destroy(workingTex);

            workingTex = new Texture2D(
                resizeRT.width,
                resizeRT.height,
                TextureFormat.RGBA32,
                false);
        }

        // Fill pixels
        var nativeArr = req.GetData<byte>();
        // The raw bytes must match the RGBA32 layout and size of workingTex, which holds because
        // the readback requested RGBA32 at resizeRT's exact size.
        workingTex.LoadRawTextureData(nativeArr);
        workingTex.Apply(false);

        if (debugRawImage != null)
        {
            debugRawImage.texture = workingTex;
        }

        // Encode
        var jpg          = workingTex.EncodeToJPG(jpgQuality);
        var base64Img    = Convert.ToBase64String(jpg);

        // 현재 회전 및 미러링 정보 저장
        int currentRotation = lastRotationSent;
        bool currentMirrored = lastMirrored;
        
        string json = JsonUtility.ToJson(new FramePayload
        {
            width       = workingTex.width,
            height      = workingTex.height,
            rotation    = currentRotation,   // 로컬 변수 사용
            isMirrored  = currentMirrored,    // 로컬 변수 사용
            isUSBCamera = usingUSBCamera,
            imageData   = base64Img
        });

        // Publish
        Utils.CustomLogger.Log(this, $"Publishing frame data (Topic: 'face-frame-data', Size: {json.Length} chars)", loggerColor);
        // Sends the JSON under the "face-frame-data" topic; a receiver listening on any other
        // topic gets nothing.
        livekitController?.PublishDataToRoom(json, "face-frame-data", true);

        isProcessing = false;
    }

    #endregion
    // ────────────────────────────────────────────────────────
    /// <summary>Detects WebCam orientation changes every frame and updates the preview.</summary>
    private void Update()
    {
        // USB 카메라 사용 중이 아니고 WebCam 텍스처가 있을 때만 방향 변화 감지
        if (!usingUSBCamera && sourceTexture != null && sourceTexture.isPlaying)
        {
            int currentRotation = sourceTexture.videoRotationAngle;
            bool currentMirrored = sourceTexture.videoVerticallyMirrored;
            
            // 방향 또는 미러링이 변경되었는지 확인
            if (currentRotation != lastRotationSent || currentMirrored != lastMirrored)
            {
                lastRotationSent = currentRotation;
                lastMirrored = currentMirrored;
                ApplyOrientationToPreview();
            }
        }
    }

    #region Helpers

    private void EnsureRT(int w, int h)
    {
        if (resizeRT != null && resizeRT.width == w && resizeRT.height == h)
            return;

        // Releasing before creating ensures only one render texture is held; a pending readback
        // sees the null and exits early.
        ReleaseRT();

        resizeRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
        {
            enableRandomWrite = true      // lets GPU Blit write directly
        };
        // On failure resizeRT is left null, and the send loop skips that interval.
        if (!resizeRT.Create())
        {
            Utils.CustomLogger.LogError(this, $"Failed to create RenderTexture {w}x{h}", loggerColor);
            ReleaseRT();
        }
    }

    private void ReleaseRT()
    {
        if (resizeRT != null)
        {
            resizeRT.Release();
            Destroy(resizeRT);
            resizeRT = null;
        }
    }

    private void RestartSending()
    {
        // Stopping first also releases the render texture; sending resumes only while the
        // component is enabled, otherwise OnEnable restarts it.
        StopSending();
        if (isActiveAndEnabled) StartSending();
    }

    private void OnSourceChanged()
    {
        if (sourceTexture != null)
        {
            lastRotationSent = sourceTexture.videoRotationAngle;
            lastMirrored = sourceTexture.videoVerticallyMirrored;
        }
        else
        {
            lastRotationSent = 0;
            lastMirrored = false;
        }
        ApplyOrientationToPreview();
        // RestartSending() is called separately in SetSource
    }

    /// <summary>
    /// Updates the RawImage's rotation and UV rect to match the current camera orientation.
    /// </summary>
    private void ApplyOrientationToPreview()
    {
        if (debugRawImage == null ||
            (usingUSBCamera && usbCameraTexture == null) ||
            (!usingUSBCamera && sourceTexture == null))
            return;

        // USB 카메라가 활성화되어 있으면 다른 설정 적용
        if (usingUSBCamera && usbCameraTexture != null)
        {
            // USB 카메라 미리보기 설정
            debugRawImage.transform.localEulerAngles = Vector3.zero; // 회전 없음
            debugRawImage.uvRect = new Rect(0f, 0f, 1f, 1f);        // 기본 UV
            return;
        }
        
        // 기존 WebCamTexture 방향 설정 코드
        bool mirrored = sourceTexture.videoVerticallyMirrored;
        int rotationAngle = sourceTexture.videoRotationAngle;

        // Rotation
        debugRawImage.transform.localEulerAngles = new Vector3(0f, 0f, -rotationAngle);

        // Mirroring / flipping via UV rect: a vertically mirrored feed is flipped vertically in
        // the texture, whatever the rotation (as CameraManager's preview does).
        debugRawImage.uvRect = mirrored
            ? new Rect(0f, 1f, 1f, -1f)
            : new Rect(0f, 0f, 1f, 1f);
    }

    #endregion
    // ────────────────────────────────────────────────────────
    // DTO sent through LiveKit
    // ────────────────────────────────────────────────────────
    /// <summary>
    /// JSON‑serialisable data packet sent to all LiveKit participants.
    /// </summary>

    [Serializable]
    private class FramePayload
    {
        public int width;
        public int height;
        public int rotation;                      // Z‑axis rotation (deg)
        public bool isMirrored;                   // vertical mirroring flag
        public bool isUSBCamera;                  // Flag to indicate if using USB camera

        public string imageData = "";             // Base‑64 encoded JPG
    }
}
