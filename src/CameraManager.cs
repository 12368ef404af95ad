/*
 * Shows a device camera feed in a UI RawImage, driven by a toggle and a dropdown of camera names,
 * and hands the live texture to a CameraFrameSender on the same object. Turning the toggle on runs
 * a coroutine that fills the dropdown on first use and starts the selected device. StartCamera
 * stops the current feed and every coroutine before it creates a new WebCamTexture. Display setup
 * then waits for real frames before it rotates, mirrors and resizes the image. StopCamera undoes
 * all of this, restoring the default texture and the layout sizes captured in Awake, while
 * isTransitioning keeps a pending restart from being overlapped by further toggle or dropdown
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils;
using System.Collections;
using TMPro;
using System.Collections.Generic;
using System;
using ChaosIkaros;
using UnityEngine.EventSystems;

/// <summary>
/// CameraManager (KISS Version)
/// Handles ONLY the Integrated Device Camera (WebCamTexture).
/// </summary>
public class CameraManager : MonoBehaviour
{
    /// <summary>
    /// Kind of source behind a dropdown entry; None marks that no feed is running, which
    /// SetupCameraDisplay checks to abandon a setup for a stopped feed.
    /// </summary>
    private enum CameraType
    {
        None,
        Integrated,
        USB
    }

    /// <summary>
    /// UI target for the feed; Awake also reads its LayoutElement so the preferred size can be
    /// swapped for portrait video and restored later.
    /// </summary>
    [SerializeField] private RawImage cameraDisplay;
    [SerializeField] private TMP_Dropdown cameraDropdown;
    [SerializeField] private Toggle cameraToggle;
    [SerializeField] private Texture defaultDisplayTexture;
    /// <summary>
    /// Shown when an integrated camera is started and hidden again by StopCamera.
    /// </summary>
    [SerializeField] private GameObject hiddenPartOfCamera;

    [SerializeField] private AARPlugin usbCameraPlugin;
    [SerializeField] private USBCamera usbCamera;
    [SerializeField] public bool useUSBCamera;

    /// <summary>
    /// Passed as the requested size and frame rate to the WebCamTexture constructor; the device may
    /// deliver another size, so the display code reads the real size from the texture.
    /// </summary>
    [SerializeField] private int requestedWidth = 1280;
    [SerializeField] private int requestedHeight = 720;
    [SerializeField] private int requestedFps = 30;

    // State variables
    private WebCamDevice[] devices;
    /// <summary>
    /// Live texture for the running integrated camera; StopCamera stops and destroys it before a
    /// new one is created.
    /// </summary>
    private WebCamTexture webCamTexture;
    private Texture2D usbCameraTexture;

    private bool hasCameraPermission = false;
    private CameraType activeCameraType = CameraType.None;
    /// <summary>
    /// Kept parallel to cameraNameList and to the dropdown entries built by PopulateCameraList, so
    /// one dropdown index selects the matching entry in both lists.
    /// </summary>
    private List<CameraType> cameraTypeList = new List<CameraType>();
    private List<string> cameraNameList = new List<string>();

    // Integrated USB availability (always false in KISS mode)
    private bool usbCameraAvailable = false;

    private CameraFrameSender frameSender;
    /// <summary>
    /// Set while a dropdown change waits to restart the camera, and briefly during a toggle change;
    /// both UI handlers return early while it is set.
    /// </summary>
    private bool isTransitioning = false;

    // Auto-Rotation & Layout References
    private LayoutElement cameraLayoutElement;
    /// <summary>
    /// Preferred size of the display's LayoutElement as set in the scene, captured in Awake;
    /// portrait video swaps these two values, and StopCamera or landscape video puts them back.
    /// </summary>
    private float originalPreferredWidth;
    private float originalPreferredHeight;

    private void Awake()
    {
        if (cameraDisplay)
        {
            if (defaultDisplayTexture)
            {
                cameraDisplay.texture = defaultDisplayTexture;
            }

            // Capture layout settings for restoration
            cameraLayoutElement = cameraDisplay.GetComponent<LayoutElement>();

            // Without a LayoutElement the rotation code has nothing to resize, so the component
            // turns itself off here; disabling during Awake also keeps OnEnable from running, so
            // the toggle and dropdown listeners are never attached.
            if (cameraLayoutElement == null)
            {
                CustomLogger.LogError(this, "CameraManager requires a LayoutElement component on the cameraDisplay RawImage. Please add one.");

                // Disable Camera UI
                cameraToggle.interactable = false;

                // Disable the script
                enabled = false;
                return;
            }

            originalPreferredWidth = cameraLayoutElement.preferredWidth;
            originalPreferredHeight = cameraLayoutElement.preferredHeight;
        }

        frameSender = GetComponent<CameraFrameSender>();

        cameraToggle.interactable = true;
        cameraDropdown.interactable = false;
        cameraDropdown.ClearOptions();
        // Until permission is granted the dropdown holds only this placeholder and stays locked;
        // PopulateCameraList replaces it with real device names.
        cameraDropdown.AddOptions(new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Camera Access Required") });
    }

    private void Start()
    {
    }

    private void OnEnable()
    {
        // Listeners are attached here and removed in OnDisable so a disabled component ignores UI
        // changes.
        cameraToggle.onValueChanged.AddListener(OnToggleCamera);
        cameraDropdown.onValueChanged.AddListener(OnCameraSelectionChanged);
    }

    private void OnDisable()
    {
        StopAllCameraCoroutines();
        // A delayed start stopped here can no longer clear the flag, so it is cleared here.
        isTransitioning = false;
        cameraToggle.onValueChanged.RemoveListener(OnToggleCamera);
        cameraDropdown.onValueChanged.RemoveListener(OnCameraSelectionChanged);
    }

    private void PopulateCameraList()
    {
        if (!hasCameraPermission)
        {
            CustomLogger.LogWarning(this, "Cannot populate camera list: permission not granted");
            return;
        }

        // The device list is read again and both lists are cleared on each call, so repeated calls
        // do not duplicate entries.
        devices = WebCamTexture.devices;
        cameraDropdown.ClearOptions();
        cameraNameList.Clear();
        cameraTypeList.Clear();

        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();

        // Integrated/Front/Back cameras
        for (int i = 0; i < devices.Length; i++)
        {
            options.Add(new TMP_Dropdown.OptionData(devices[i].name));
            cameraNameList.Add(devices[i].name);
            cameraTypeList.Add(CameraType.Integrated);
        }

        // With no devices the dropdown still shows a placeholder entry, but the name and type
        // lists stay empty, so StartCamera rejects index 0 as out of range.
        if (options.Count == 0)
        {
            options.Add(new TMP_Dropdown.OptionData("No camera found"));
            cameraDropdown.interactable = false;
            CustomLogger.LogWarning(this, "No cameras found.");
        }
        else
        {
            cameraDropdown.interactable = true;
        }

        cameraDropdown.AddOptions(options);
        cameraDropdown.value = 0;
        cameraDropdown.RefreshShownValue();
    }

    /// <summary>
    /// On first use the passed index refers to the placeholder list, so after filling the dropdown
    /// it waits half a second and starts whatever the dropdown then selects; later calls start the
    /// given index directly.
    /// </summary>
    private IEnumerator CheckPermissionAndStartCamera(int cameraIndex)
    {
        if (!hasCameraPermission)
        {
            hasCameraPermission = true;
            if (!hasCameraPermission)
            {
                CustomLogger.LogError(this, "Camera permission denied.");
                cameraToggle.onValueChanged.RemoveListener(OnToggleCamera);
                cameraToggle.isOn = false;
                cameraToggle.onValueChanged.AddListener(OnToggleCamera);
                cameraDropdown.interactable = false;
                yield break;
            }
            PopulateCameraList();
            yield return new WaitForSeconds(0.5f);
            StartCamera(cameraDropdown.value);
        }
        else
        {
            StartCamera(cameraIndex);
        }
    }

    private void OnToggleCamera(bool isOn)
    {
        // A selection change that is still waiting to restart the camera blocks the toggle until
        // DelayedStartCamera finishes; that start then follows the toggle's state.
        if (isTransitioning) return;
        // The flag covers only this synchronous handler; the half-second wait inside
        // CheckPermissionAndStartCamera happens after it has been cleared.
        isTransitioning = true;

        if (isOn)
        {
            StartCoroutine(CheckPermissionAndStartCamera(cameraDropdown.value));
        }
        else
        {
            StopCamera();
        }
        isTransitioning = false;
    }

    private void OnCameraSelectionChanged(int index)
    {
        if (isTransitioning) return;
        // Only a running feed is restarted; with the toggle off, the new index is picked up from
        // the dropdown the next time the toggle is turned on.
        if (cameraToggle.isOn && hasCameraPermission)
        {
            isTransitioning = true;
            // StopCamera calls StopAllCoroutines, so it must run before StartCoroutine here or it
            // would cancel the delayed start.
            StopCamera();
            StartCoroutine(DelayedStartCamera(index, 0.5f));
        }
    }

    private IEnumerator DelayedStartCamera(int index, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The toggle may have been turned off during the delay; its change was ignored then.
        if (cameraToggle.isOn) StartCamera(index);
        // Clearing the flag reopens both UI handlers once the restart has been attempted.
        isTransitioning = false;
    }

    private void StartCamera(int index)
    {
        CustomLogger.Log(this, $"Starting camera index: {index}");

        // Example: with two devices listed, indexes 0 and 1 pass; with the "No camera found"
        // placeholder the lists are empty and index 0 fails here.
        if (!hasCameraPermission || index < 0 || index >= cameraTypeList.Count)
        {
            CustomLogger.LogWarning(this, "StartCamera: invalid state or index");
            return;
        }

        // Stopping happens before StartIntegratedCamera starts its SetupCameraDisplay coroutine,
        // because StopAllCoroutines afterwards would cancel that new setup.
        StopCamera();
        StopAllCameraCoroutines();

        activeCameraType = cameraTypeList[index];
        string selectedName = cameraNameList[index];

        CustomLogger.Log(this, $"Starting {activeCameraType} camera: {selectedName}");

        // KISS: Always Integrated
        if (activeCameraType == CameraType.Integrated)
        {
            StartIntegratedCamera(selectedName);
        }
    }

    private void StartIntegratedCamera(string deviceName)
    {
        try
        {
            // Play starts the device at once, but the texture reports its real size only once
            // frames arrive, which is why display setup runs as a coroutine.
            webCamTexture = new WebCamTexture(deviceName, requestedWidth, requestedHeight, requestedFps);
            webCamTexture.Play();

            StartCoroutine(SetupCameraDisplay(webCamTexture));

            hiddenPartOfCamera.SetActive(true);

            // Set frame source
            if (frameSender != null)
            {
                CustomLogger.Log(this, "Setting WebCamTexture as source for frame sender");
                // The frame sender receives the texture right away, while the display setup is
                // still waiting for valid frames.
                frameSender.SetSource(webCamTexture);
            }
        }
        catch (Exception e)
        {
            // On failure the partly created texture is stopped and destroyed and the placeholder
            // image is shown again.
            CustomLogger.LogError(this, $"Failed to start integrated camera: {e.Message}");
            if (webCamTexture != null)
            {
                webCamTexture.Stop();
                UnityEngine.Object.Destroy(webCamTexture);
                webCamTexture = null;
            }
            cameraDisplay.texture = defaultDisplayTexture;
        }
    }

    /// <summary>
    /// Waits for camera to initialize, then configures display rotation/scale.
    /// This runs as a coroutine to avoid blocking.
    /// </summary>
    private IEnumerator SetupCameraDisplay(Texture cameraTexture)
    {
        // Wait until the texture is a valid size (prevents "Blocky White" start)
        yield return new WaitUntil(() => cameraTexture != null && cameraTexture.width > 100);

        // If camera was stopped while waiting, abort
        if (activeCameraType == CameraType.None)
        {
            // Keeps a setup that was waiting on a now-stopped feed from putting that texture back
            // on the display.
            yield break;
        }

        cameraDisplay.texture = cameraTexture;

        int width = cameraTexture.width;
        int height = cameraTexture.height;
        int rotationAngle = 0;
        bool vertMirrored = false;

        // Only a WebCamTexture carries rotation and mirroring data; any other texture keeps angle
        // 0 and no mirroring.
        if (cameraTexture is WebCamTexture webcam)
        {
            rotationAngle = webcam.videoRotationAngle;
            vertMirrored = webcam.videoVerticallyMirrored;
        }

        CustomLogger.Log(this, $"Adjusting display for video: {width}x{height}, Angle: {rotationAngle}");

        // --- LAYOUT ROTATION LOGIC ---
        // If portrait (Height > Width) OR rotated 90/270 degrees, we need to rotate the UI
        if (height > width || rotationAngle == 90 || rotationAngle == 270)
        {
            // Example: a 1280x720 feed with videoRotationAngle 90 turns the image by -90 degrees
            // and swaps a 1600x900 preferred size to 900x1600; a 720x1280 feed at angle 0 gets the
            // swap but no rotation.
            CustomLogger.Log(this, "Portrait mode detected. Rotating UI and swapping layout dimensions.");

            // Rotate the visual element
            cameraDisplay.rectTransform.localEulerAngles = new Vector3(0, 0, -rotationAngle);

            // Swap dimensions to prevent squashing: Width becomes Height, Height becomes Width
            cameraLayoutElement.preferredWidth = originalPreferredHeight;
            cameraLayoutElement.preferredHeight = originalPreferredWidth;
        }
        else
        {
            // Landscape video restores the scene's rotation and preferred size, so a feed
            // replacing a portrait one does not keep the swapped values.
            CustomLogger.Log(this, "Landscape mode detected. Resetting UI.");

            // Reset rotation
            cameraDisplay.rectTransform.localEulerAngles = Vector3.zero;

            // Reset dimensions
            cameraLayoutElement.preferredWidth = originalPreferredWidth;
            cameraLayoutElement.preferredHeight = originalPreferredHeight;
        }

        // Handle Mirroring (independent of rotation)
        cameraDisplay.uvRect = vertMirrored ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f);

        // Trigger Layout Rebuild on parent container (optional, helps UI snap faster)
        if (cameraDisplay.transform.parent != null)
        {
            // The parent is marked for rebuild so the changed preferred size takes effect in its
            // layout.
            LayoutRebuilder.MarkLayoutForRebuild(cameraDisplay.transform.parent.GetComponent<RectTransform>());
        }
    }

    private void Update()
    {
    }

    private void StopCamera()
    {
        CustomLogger.Log(this, $"Stopping camera: {activeCameraType}");
        // This also stops SetupCameraDisplay, so a setup still waiting on the old texture cannot
        // apply its layout after the reset below.
        StopAllCameraCoroutines();

        if (activeCameraType == CameraType.Integrated && webCamTexture != null)
        {
            webCamTexture.Stop();
            UnityEngine.Object.Destroy(webCamTexture);
            webCamTexture = null;
        }

        // Clear Frame Source
        if (frameSender != null)
        {
            // Both the WebCamTexture source and the USB texture are cleared on each stop.
            frameSender.SetSource(null);
            frameSender.SetUSBCameraTexture(null);
        }

        // Reset UI Display
        if (cameraDisplay != null)
        {
            // First, reset all transform properties
            cameraDisplay.texture = defaultDisplayTexture;
            cameraDisplay.transform.localEulerAngles = Vector3.zero;
            cameraDisplay.uvRect = new Rect(0, 0, 1, 1);

            // Then, restore LayoutElement settings (order matters!)
            if (cameraLayoutElement != null)
            {
                cameraLayoutElement.preferredWidth = originalPreferredWidth;
                cameraLayoutElement.preferredHeight = originalPreferredHeight;
            }
        }

        // After this, activeCameraType is None, which is what SetupCameraDisplay checks before
        // touching the display.
        activeCameraType = CameraType.None;
        hiddenPartOfCamera.SetActive(false);
    }

    /// <summary>
    /// StopAllCoroutines ends every coroutine on this component, including the permission check and
    /// delayed restarts, not only display setup.
    /// </summary>
    private void StopAllCameraCoroutines()
    {
        StopAllCoroutines();
    }

    private void OnDestroy()
    {
        // Releases the WebCamTexture and clears the frame sender's source when the object is
        // destroyed.
        StopCamera();
    }
}
