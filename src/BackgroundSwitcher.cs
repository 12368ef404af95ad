/*
 * Switches the scene between a Normal look and a Customize look, and moves a chat panel and
 * settings UI to match. In Normal, the background follows the screen's shape; in Customize, a
 * plain white or black backdrop is shown. Start restores the saved mode from PlayerPrefs, samples
 * the screen, then calls ApplyMode once. Later changes go through SetMode, either from the public
 * toggles or from a quick burst of button clicks. ApplyMode clears every background, then enables
 * the ones for the current state, and hands the Normal background choice to UpdateOrientation.
 * While in Normal mode, Update polls screen size and derived orientation and re-runs
 * UpdateOrientation on any change.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils;
using TMPro;
using Utils;
using TMPro;
using System.Collections;

/// <summary>
/// With this attribute the component also runs in edit mode, not only in Play mode, so its
/// callbacks can toggle scene objects while editing.
/// </summary>
[ExecuteAlways]
/// <summary>
/// 전역 배경 전환 스크립트입니다.
/// 
/// 버튼 클릭으로 Normal/Customize 모드(상세: 화이트/블랙) 전환이 가능 (5클릭 시작).
/// Normal 모드 시 방향(세로/가로)에 따라 배경 이미지 활성화.
/// Customize 모드(Normal -> White -> Black)의 배경 타입 순환은 버튼 5회 클릭으로만 가능.
/// 모드 및 Customize 배경 타입 상태는 PlayerPrefs에 저장/복원.
/// </summary>
public class BackgroundSwitcher : MonoBehaviour
{
    [Header("Button Click Settings")]
    public Button modeToggleButton;

    /// <summary>
    /// Number of qualifying clicks in the current burst; it returns to zero when the timeout
    /// coroutine finishes or once requiredClicks is reached.
    /// </summary>
    private int currentClicks = 0;

    /// <summary>
    /// Handle of the pending timeout, so that each new click can cancel it and start a fresh one;
    /// null when no timeout is pending.
    /// </summary>
    private Coroutine resetClicksCoroutine = null;

    /// <summary>
    /// At most one of the two Normal backgrounds is active, and only in Normal mode;
    /// UpdateOrientation picks it from lastDeviceOrientation.
    /// </summary>
    [Header("Normal Backgrounds (Orientation-Based)")]
    public GameObject normalPortraitBackground;
    public GameObject normalLandscapeBackground;

    [Header("Customize Backgrounds (No Orientation Change)")]
    public GameObject whiteBackground;
    /// <summary>
    /// ApplyMode enables whichever of these matches customizeType, and only while in Customize
    /// mode.
    /// </summary>
    public GameObject blackBackground;

    [Header("UI Elements")]
    public GameObject canvasSettings;
    /// <summary>
    /// Active only in Normal mode: ApplyMode switches it off first and back on only in the Normal
    /// branch.
    /// </summary>
    public GameObject inputField;
    public TMP_InputField inputFields;

    [Header("References")]
    public ChatPanelAdjuster chatPanelAdjuster; // Optional

    /// <summary>
    /// Taken from canvasSettings in Start; all showing and hiding of the settings UI goes through
    /// it, so when it is missing ApplyCanvasVisibility only logs a warning.
    /// </summary>
    private CanvasGroup canvasGroup;

    /// <summary>
    /// ApplyMode writes its Y position and height for each mode, keeping the current X and width.
    /// </summary>
    public RectTransform chatPanelRectTransform; // 채팅 패널의 RectTransform
    /// <summary>
    /// Serialized, so the inspector values act as defaults whenever LoadPreferences finds no saved
    /// key.
    /// </summary>
    [SerializeField]
    private ModeState currentMode = ModeState.Normal;
    /// <summary>
    /// Survives a trip to Normal mode, because SetMode overwrites it only when the target mode is
    /// Customize.
    /// </summary>
    [SerializeField]
    private CustomizeType customizeType = CustomizeType.White;

    // === ADDED FOR RESOLUTION GUARD ===
    private Vector2 lastResolution = Vector2.zero;
    private Utils.LoggerColor loggerColor = Utils.LoggerColor.Teal;
    // ==================================

    private DeviceOrientation lastDeviceOrientation; // Store last orientation

    // PlayerPrefs key
    private const string PREFS_MODE_STATE_KEY = "BackgroundSwitcher_ModeState";
    private const string PREFS_CUSTOMIZE_TYPE_KEY = "BackgroundSwitcher_CustomizeType";
    /// <summary>
    /// Length of the click burst that advances the mode cycle; at 5, the fifth click of an unbroken
    /// chain triggers it.
    /// </summary>
    public int requiredClicks = 5;
    /// <summary>
    /// Maximum gap in seconds between successive clicks, not a total window: with 1, five clicks
    /// 0.8 s apart (3.2 s in all) still complete a burst.
    /// </summary>
    public float clickResetTime = 1f;

    // Stores whether Normal mode UI should be visible (toggled by single button click)
    private bool normalUiVisible = true;

    /// <summary>
    /// Stored in PlayerPrefs as these integers, so renumbering the members would change how
    /// existing saved values are read back.
    /// </summary>
    public enum CustomizeType
    {
        White = 0,
        Black = 1,
    }

    /// <summary>
    /// Persisted as its integer under PREFS_MODE_STATE_KEY, so these numbers must stay stable for
    /// saved state to load as intended.
    /// </summary>
    public enum ModeState
    {
        Normal = 0,
        Customize = 1,
    }

    void Start()
    {
        Utils.CustomLogger.Log(this, "BackgroundSwitcher: Initializing.");

        if (canvasSettings != null)
        {
            // A missing CanvasGroup leaves canvasGroup null; mode switching still works, but the
            // settings UI can no longer be shown or hidden.
            canvasGroup = canvasSettings.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: canvasSettings does not have a CanvasGroup component.");
            }
        }
        else
        {
            Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: canvasSettings is not assigned.");
        }

        // Load saved state or determine default
        LoadPreferences();

        // === ADDED FOR RESOLUTION GUARD INIT ===
        lastResolution = new Vector2(Screen.width, Screen.height); // 둘이 포지션 차이가 있으니..
        // =====================================

        lastDeviceOrientation = GetCurrentDeviceOrientation(); // Initialize orientation check
        // Must come after canvasGroup, the saved prefs and lastDeviceOrientation are set, since
        // ApplyMode reads all three.
        ApplyMode(); // Apply the loaded or default mode initially


        // Add listener for button click
        if (modeToggleButton != null)
        {
            // Clicks feed the burst counter in OnModeButtonClick instead of switching mode
            // directly.
            modeToggleButton.onClick.AddListener(OnModeButtonClick);
        }
        else
        {
            Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: modeToggleButton is not assigned.");
        }
    }

    /// <summary>
    /// Polls only in Normal mode, so rotations during Customize mode are not recorded. After
    /// returning, ApplyMode uses the last stored orientation until this method next sees the
    /// difference and re-runs UpdateOrientation.
    /// </summary>
    void Update()
    {
        // Check for orientation change ONLY in Normal mode
        if (currentMode == ModeState.Normal)
        {
            DeviceOrientation currentDeviceOrientation = GetCurrentDeviceOrientation();
            // === ADDED FOR RESOLUTION GUARD MID-UPDATE CHECK ===
            Vector2 currentResolution = new Vector2(Screen.width, Screen.height);
            // Either check below can set this flag, so UpdateOrientation runs once per frame even
            // when size and orientation change together.
            bool change = false;
            // =================================================

            if (currentDeviceOrientation != DeviceOrientation.Unknown && currentDeviceOrientation != lastDeviceOrientation) // 어찌하든 이전과 현재 orientation이 다르면?
            {
                // Unknown readings are skipped by the condition above, so the last known
                // orientation is kept.
                lastDeviceOrientation = currentDeviceOrientation;
                change = true;
                Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Device orientation changed to {currentDeviceOrientation}.");
            }


            // === ADDED FOR RESOLUTION GUARD ===
            if (currentResolution != lastResolution)
            {
                // A size change alone also triggers a refresh, for example 1920x1080 to 1280x720;
                // UpdateOrientation then simply re-enables the same landscape background.
                lastResolution = currentResolution;
                change = true;
                Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Resolution changed to {currentResolution}, queueing orientation update.");
            }
            if (change)
            {
                UpdateOrientation();
            }
            // ==================================
        }
    }

    /// <summary>
    /// Derives orientation from the screen's pixel size rather than a sensor: 1920x1080 gives
    /// LandscapeLeft and 1080x1920 gives Portrait, never LandscapeRight. Only a square screen falls
    /// back to Screen.orientation, and a value there that is neither portrait nor landscape yields
    /// Unknown.
    /// </summary>
    private DeviceOrientation GetCurrentDeviceOrientation()
    {

        //Autorotation 이면 얘로 체크해서 잡아줘야함. 모델 오리엔테이션은 보통 자동이긴함. 설정을 한번은 해줘야하긴 하는데..
        ScreenOrientation unityScreenOrientation = Screen.orientation;
        DeviceOrientation deviceOrientation = DeviceOrientation.Unknown;

        // Prioritize resolution for determining orientation in editor
        if (Screen.width > Screen.height)
        {
            deviceOrientation = DeviceOrientation.LandscapeLeft;
        }
        else if (Screen.height > Screen.width)
        {
            deviceOrientation = DeviceOrientation.Portrait;
        }
        else // Square or fallback to Unity's orientation
        {
            if (unityScreenOrientation == ScreenOrientation.Portrait ||
                unityScreenOrientation == ScreenOrientation.PortraitUpsideDown)
            {
                deviceOrientation = DeviceOrientation.Portrait;
            }
            else if (unityScreenOrientation == ScreenOrientation.LandscapeLeft ||
                     unityScreenOrientation == ScreenOrientation.LandscapeRight)
            {
                deviceOrientation = DeviceOrientation.LandscapeLeft; // Or LandscapeRight
            }
        }
        return deviceOrientation;
    }

    /// <summary>
    /// A missing key leaves the serialized default in place; a stored integer is cast straight back
    /// to its enum.
    /// </summary>
    private void LoadPreferences()
    {
        if (PlayerPrefs.HasKey(PREFS_MODE_STATE_KEY))
        {
            currentMode = (ModeState)PlayerPrefs.GetInt(PREFS_MODE_STATE_KEY);
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Loaded ModeState from PlayerPrefs: {currentMode}");
        }
        else
        {
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: No saved ModeState found, using default: {currentMode}");
        }

        if (PlayerPrefs.HasKey(PREFS_CUSTOMIZE_TYPE_KEY))
        {
            customizeType = (CustomizeType)PlayerPrefs.GetInt(PREFS_CUSTOMIZE_TYPE_KEY);
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Loaded CustomizeType from PlayerPrefs: {customizeType}");
        }
        else
        {
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: No saved CustomizeType found, using default: {customizeType}");
        }
    }

    /// <summary>
    /// Writes both keys even when only one value changed, so they are always saved as a pair.
    /// </summary>
    private void SavePreferences()
    {
        PlayerPrefs.SetInt(PREFS_MODE_STATE_KEY, (int)currentMode);
        PlayerPrefs.SetInt(PREFS_CUSTOMIZE_TYPE_KEY, (int)customizeType);
        PlayerPrefs.Save(); // Ensure changes are written to disk
        Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Saved preferences - Mode: {currentMode}, CustomizeType: {customizeType}");
    }

    /// <summary>
    /// The type argument is ignored when newMode is Normal, so the previous customizeType is kept
    /// in memory and in PlayerPrefs. Example: Customize/Black then SetMode(Normal) saves
    /// Normal/Black.
    /// </summary>
    public void SetMode(ModeState newMode, CustomizeType newCustomizeTypeIfApplicable = CustomizeType.White)
    {
        Utils.CustomLogger.Log(this, $"BackgroundSwitcher: SetMode called. Current: {currentMode}/{customizeType}. Target: {newMode}/{newCustomizeTypeIfApplicable}");

        bool modeChanged = currentMode != newMode;
        // A type change counts only for Customize targets; a call with the current mode and type
        // skips saving but still re-applies the visuals below.
        bool customizeTypeChanged = (newMode == ModeState.Customize && customizeType != newCustomizeTypeIfApplicable);

        currentMode = newMode;

        if (currentMode == ModeState.Customize)
        {
            customizeType = newCustomizeTypeIfApplicable;
        }

        if (modeChanged || customizeTypeChanged)
        {
            SavePreferences();
        }

        // When switching away from Normal mode, hide the Normal UI
        if (newMode != ModeState.Normal)
        {
            // Nothing here sets the flag back to true, so after returning to Normal the settings
            // canvas stays hidden until ToggleUIInNormal flips it.
            normalUiVisible = false;
        }
        ApplyMode();
    }

    /// <summary>
    /// Entering Customize this way always starts at White, whatever customizeType was saved.
    /// </summary>
    public void ToggleMode()
    {
        if (currentMode == ModeState.Normal)
        {
            SetMode(ModeState.Customize, CustomizeType.White);
        }
        else
        {
            SetMode(ModeState.Normal, CustomizeType.White);
        }
    }

    public void ToggleCustomizeBackground()
    {
        if (currentMode == ModeState.Customize)
        {
            CustomizeType nextType = (customizeType == CustomizeType.White) ? CustomizeType.Black : CustomizeType.White;
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Toggling Customize background via direct call: {customizeType} -> {nextType}");
            SetMode(ModeState.Customize, nextType);
        }
        else
        {
            Utils.CustomLogger.Log(this, "BackgroundSwitcher: Cannot toggle customize backgrounds if not in Customize mode.");
        }
    }


    /// <summary>
    /// Changes only the canvas visibility, not the backgrounds; the flag it flips is what the next
    /// Normal ApplyMode restores.
    /// </summary>
    public void ToggleUIInNormal()
    {
        if (currentMode == ModeState.Normal)
        {
            normalUiVisible = !normalUiVisible;
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: ToggleUIInNormal -> {normalUiVisible}");
            ApplyCanvasVisibility(normalUiVisible);
        }
        else
        {
            Utils.CustomLogger.Log(this, "BackgroundSwitcher: Attempted ToggleUI, but not in Normal mode.");
        }
    }

    /// <summary>
    /// Deactivates every background and the input field before enabling the set for the current
    /// mode, so nothing from the previous mode stays visible; unassigned objects are skipped.
    /// </summary>
    private void ApplyMode()
    {
        Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Applying Mode: {currentMode}, CustomizeType: {customizeType}");

        // Ensure all background objects are initially inactive
        if (normalPortraitBackground != null) normalPortraitBackground.SetActive(false);
        if (normalLandscapeBackground != null) normalLandscapeBackground.SetActive(false);
        if (whiteBackground != null) whiteBackground.SetActive(false);
        if (blackBackground != null) blackBackground.SetActive(false);
        if (inputField != null) inputField.SetActive(false);

        switch (currentMode)
        {
            case ModeState.Normal:
                UpdateOrientation(); // Handles activating correct Normal background

                // Always activate the InputField when switching to Normal mode
                if (inputField != null)
                {
                    inputField.SetActive(true); // Always activate InputField in Normal mode
                }

                // Apply the stored Normal-mode UI visibility
                ApplyCanvasVisibility(normalUiVisible);

                if (chatPanelRectTransform != null)
                {
                    // Normal layout puts the panel at Y 362 with height 1800; the Customize branch
                    // below raises it to Y 1000 and shortens it to 1250.
                    chatPanelRectTransform.anchoredPosition = new Vector2(chatPanelRectTransform.anchoredPosition.x, 362f);
                    chatPanelRectTransform.sizeDelta = new Vector2(chatPanelRectTransform.sizeDelta.x, 1800f);
                    Utils.CustomLogger.Log(this, "BackgroundSwitcher: Chat Panel set for Normal mode (Y: 362, H: 1800).");
                }
                break;

            case ModeState.Customize:
                // If the matching backdrop is unassigned, there is no fallback to the other one,
                // so no Customize background is active.
                if (customizeType == CustomizeType.White && whiteBackground != null)
                {
                    whiteBackground.SetActive(true);
                    Utils.CustomLogger.Log(this, "BackgroundSwitcher: Customize -> White active.");
                }
                else if (customizeType == CustomizeType.Black && blackBackground != null)
                {
                    blackBackground.SetActive(true);
                    Utils.CustomLogger.Log(this, "BackgroundSwitcher: Customize -> Black active.");
                }
                // Hide UI in Customize mode
                ApplyCanvasVisibility(false);

                if (chatPanelRectTransform != null)
                {
                    chatPanelRectTransform.anchoredPosition = new Vector2(chatPanelRectTransform.anchoredPosition.x, 1000f);
                    chatPanelRectTransform.sizeDelta = new Vector2(chatPanelRectTransform.sizeDelta.x, 1250f);
                    Utils.CustomLogger.Log(this, "BackgroundSwitcher: Chat Panel set for Customize mode (Y: 1000, H: 1250).");
                }
                break;
        }
    }

    // Checks device orientation and activates only the correct Normal background
    private void UpdateOrientation()
    {
        // Ensure we are only operating in Normal mode
        if (currentMode != ModeState.Normal)
        {
            // Leaves both orientation backgrounds inactive, as ApplyMode set them, while a
            // Customize backdrop is shown.
            return;
        }

        // 1. Deactivate both Normal backgrounds first
        if (normalPortraitBackground != null) normalPortraitBackground.SetActive(false);
        if (normalLandscapeBackground != null) normalLandscapeBackground.SetActive(false);

        // 2. Determine and activate the correct one based on last detected orientation
        //    lastDeviceOrientation is updated reliably by Update()

        if (lastDeviceOrientation == DeviceOrientation.LandscapeLeft || lastDeviceOrientation == DeviceOrientation.LandscapeRight)
        {
            if (normalLandscapeBackground != null)
            {
                normalLandscapeBackground.SetActive(true);
                Utils.CustomLogger.Log(this, "BackgroundSwitcher: Normal (Landscape) active.");
            }
            else
            {
                Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: normalLandscapeBackground is null.");
            }
        }
        else // Default to Portrait for Unknown, Portrait, PortraitUpsideDown
        {
            // Unknown reaches this branch only through Start, which stores the raw reading without
            // the Unknown filter that Update applies.
            if (normalPortraitBackground != null)
            {
                normalPortraitBackground.SetActive(true);
                Utils.CustomLogger.Log(this, "BackgroundSwitcher: Normal (Portrait) active.");
            }
            else
            {
                Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: normalPortraitBackground is null.");
            }
        }
    }

    // Helper method to toggle CanvasGroup visibility
    private void ApplyCanvasVisibility(bool visible)
    {
        if (canvasGroup != null)
        {
            // Alpha 0 together with disabled interaction and raycasts hides the canvas while
            // keeping it active and laid out, and lets clicks pass through to what lies behind it.
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: UI canvas visibility -> {visible} (Alpha: {canvasGroup.alpha})");
        }
        else
        {
            Utils.CustomLogger.LogWarning(this, "BackgroundSwitcher: CanvasGroup is null, cannot set visibility.");
        }
    }

    public void OnModeButtonClick()
    {
        // A null SetupSettings counts as disabled, so clicks are ignored and the counter stays
        // untouched until that setting exists and is true.
        if (!(ScriptManager.SetupSettings?.NeedChangeBackgound ?? false))
        {
            return; // Admin setting disabled; skip switching logic
        }
        currentClicks++;
        Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Button clicked, current clicks: {currentClicks}/{requiredClicks}");

        if (resetClicksCoroutine != null)
        {
            StopCoroutine(resetClicksCoroutine);
        }
        // Cancelling and restarting the timeout keeps the count alive for as long as clicks keep
        // coming.
        resetClicksCoroutine = StartCoroutine(ResetClicksAfterDelay());

        if (currentClicks >= requiredClicks)
        {
            Utils.CustomLogger.Log(this, $"BackgroundSwitcher: Required clicks ({requiredClicks}) met. Current state: {currentMode}, CustomizeType: {customizeType}");

            // Cycle order is Normal, then Customize White, then Customize Black, then back to
            // Normal; from Customize, the next step depends only on customizeType.
            if (currentMode == ModeState.Normal)
            {
                Utils.CustomLogger.Log(this, "BackgroundSwitcher: Button cycle: Normal -> Customize (White)");
                SetMode(ModeState.Customize, CustomizeType.White);
            }
            else if (customizeType == CustomizeType.White)
            {
                Utils.CustomLogger.Log(this, "BackgroundSwitcher: Button cycle: Customize (White) -> Customize (Black)");
                SetMode(ModeState.Customize, CustomizeType.Black);
            }
            else
            {
                Utils.CustomLogger.Log(this, "BackgroundSwitcher: Button cycle: Customize (Black) -> Normal");
                SetMode(ModeState.Normal, CustomizeType.White);
            }

            // Resets the count and cancels the timeout, so a sixth quick click starts a new burst
            // rather than advancing again.
            currentClicks = 0;
            if (resetClicksCoroutine != null)
            {
                StopCoroutine(resetClicksCoroutine);
                resetClicksCoroutine = null;
            }
        }
    }

    /// <summary>
    /// Finishes only if no further click cancels it first; the partial burst is then discarded and
    /// the handle cleared, so the next click counts as one.
    /// </summary>
    IEnumerator ResetClicksAfterDelay()
    {
        yield return new WaitForSeconds(clickResetTime);

        if (currentClicks > 0)
        {
            Utils.CustomLogger.Log(this, "BackgroundSwitcher: Click sequence timed out, resetting counter.");
            currentClicks = 0;
        }
        resetClicksCoroutine = null;
    }
}
