/*
 * Loads, applies and saves graphics quality, frame-rate cap, screen resolution and fullscreen
 * through four UI controls, keeping choices in PlayerPrefs under GraphicsQuality, Framerate,
 * ResolutionIndex and Fullscreen. On first launch, hardware memory picks a quality and frame rate,
 * which are then saved. Awake applies saved values and fills the dropdowns, then sets
 * isUIInitialized and registers listeners only afterwards, so values set during setup fire no
 * handlers. Coroutines then reapply frame rate and quality a frame later and replay every handler
 * after 0.2 seconds. Frame rate and resolution are stored as dropdown indexes, not as values.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;

[ExecuteAlways]
public class GraphicsSettingsManager : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_Dropdown resolutionDropdown;
    public Toggle fullscreenToggle;
    public TMP_Dropdown qualityDropdown;
    public TMP_Dropdown framerateDropdown;

    private Resolution[] resolutions;
    private List<Resolution> filteredResolutions;
    
    private bool isUIInitialized = false;
    private bool isApplyingSettings = false;
    private float currentRefreshRate; 
    private int currentResolutionIndex; 

    void Awake()
    {
        LoadSettings();
        SetupQualityDropdown();
        SetupFramerateDropdown();
        // SetupResolutionDropdown must run before ApplySavedSettings, because ApplySavedSettings
        // uses the currentResolutionIndex computed here as its default saved index.
        SetupResolutionDropdown();
        ApplySavedSettings();
        // Set before listeners are added and before the coroutines start, so every deferred step
        // that checks it finds it true.
        isUIInitialized = true;

        resolutionDropdown.onValueChanged.AddListener(delegate { UpdateResolution(); });
        fullscreenToggle.onValueChanged.AddListener(delegate { UpdateFullscreen(); });
        qualityDropdown.onValueChanged.AddListener(delegate { UpdateQuality(); });
        framerateDropdown.onValueChanged.AddListener(delegate { UpdateFramerate(); });

        // Ensure framerate is set AFTER everything else has loaded
        StartCoroutine(ReapplyFramerateAfterDelay());

        Debug.Log("✅ Graphics settings initialized.");
    }

    IEnumerator ReapplyFramerateAfterDelay()
    {
        yield return new WaitUntil(() => isUIInitialized); // Ensure UI is ready
        // With no saved value the index defaults to 3, which GetFramerateValue maps to 120 FPS.
        int savedFramerateIndex = PlayerPrefs.GetInt("Framerate", 3);
        int targetFrameRate = GetFramerateValue(savedFramerateIndex);
        
        // Force apply framerate again **AFTER** everything else has loaded
        ApplyFramerate(targetFrameRate);
        Debug.Log($"✅ Framerate reapplied after delay: {targetFrameRate} FPS");
    }
    
    
    void OnEnable()
    {
        StartCoroutine(ApplySettingsAfterFirstFrame());
    }

    IEnumerator ApplySettingsAfterFirstFrame()
    {
        yield return null; // Wait one frame after enabling

        // If the flag is still false after the one-frame wait, nothing is applied.
        if (!isUIInitialized) yield break; // Ensure UI is ready before applying

        // ✅ ** Force apply Framerate **
        int savedFramerateIndex = PlayerPrefs.GetInt("Framerate", 3);
        int targetFrameRate = GetFramerateValue(savedFramerateIndex);
        // Only values that differ from the saved ones are reapplied, so a frame whose settings
        // already match changes nothing.
        if (Application.targetFrameRate != targetFrameRate)
        {
            ApplyFramerate(targetFrameRate);
        }

        // ✅ Apply Quality Level after first frame
        int savedQuality = PlayerPrefs.GetInt("GraphicsQuality", QualitySettings.GetQualityLevel());
        if (QualitySettings.GetQualityLevel() != savedQuality)
        {
            ForceApplyQualityLevel(savedQuality);
        }

        Debug.Log("🛠 Applied settings after first frame to fix FPS issue.");
    }

    void LoadSettings()
    {
        // Either key missing triggers detection, and AutoDetectQualityAndFramerate writes both
        // keys, so the reads that follow find the detected values.
        if (!PlayerPrefs.HasKey("GraphicsQuality") || !PlayerPrefs.HasKey("Framerate"))
        {
            AutoDetectQualityAndFramerate(); // Detect automatically ONLY at first launch
        }

        // ✅ ** Force Apply Saved Quality First **
        int savedQuality = PlayerPrefs.GetInt("GraphicsQuality", QualitySettings.GetQualityLevel());
        ForceApplyQualityLevel(savedQuality);

        // ✅ Apply Framerate
        int savedFramerateIndex = PlayerPrefs.GetInt("Framerate", 3);
        int targetFrameRate = GetFramerateValue(savedFramerateIndex);
        ApplyFramerate(targetFrameRate);

        // VSync is turned off as in ApplyFramerate, since targetFrameRate is ignored while
        // vSyncCount is nonzero.
        QualitySettings.vSyncCount = 0;
        Debug.Log($"Initial framerate set to: {targetFrameRate} FPS");
    }
    
    void ApplySavedSettings()
    {
        // ✅ Retrieve saved values (use indexes)
        int savedQuality = PlayerPrefs.GetInt("GraphicsQuality", QualitySettings.GetQualityLevel());
        int savedFramerate = GetFramerateValue(PlayerPrefs.GetInt("Framerate", 3));
        // By this point currentResolutionIndex holds the list index of the entry matching the
        // current screen size, or 0 if none matched.
        int savedResolutionIndex = PlayerPrefs.GetInt("ResolutionIndex", currentResolutionIndex);
        int savedFullscreen = PlayerPrefs.GetInt("Fullscreen", Screen.fullScreen ? 1 : 0);

        fullscreenToggle.isOn = (savedFullscreen == 1);

        // ✅ Apply Quality & Framerate immediately to avoid mismatches
        ForceApplyQualityLevel(savedQuality);
        ApplyFramerate(savedFramerate);

        // No listeners are registered yet, so setting the dropdown here does not resize the
        // screen; ApplyDelayedUIUpdates does that later.
        resolutionDropdown.value = savedResolutionIndex;
        
        StartCoroutine(ApplyDelayedUIUpdates());
    }

    IEnumerator ApplyDelayedUIUpdates()
    {
        // After this delay isUIInitialized is true and the listeners exist, so each handler
        // applies the current UI values. The resolution and fullscreen handlers always apply and
        // save, while the quality and frame-rate handlers return when nothing differs.
        yield return new WaitForSeconds(0.2f); // Small delay
        UpdateResolution();
        UpdateFullscreen();
        UpdateQuality();
        UpdateFramerate();
    }
    void SetupResolutionDropdown()
    {
        resolutionDropdown.ClearOptions();
        resolutions = Screen.resolutions;

        if (resolutions == null || resolutions.Length == 0)
        {
            Debug.LogError("⚠ No available resolutions found! Using fallback.");
            resolutions = new Resolution[] { Screen.currentResolution };
        }

        filteredResolutions = new List<Resolution>();
        // Only resolutions whose refresh rate exactly equals the current display rate, compared as
        // floats, are listed; with the single-entry fallback the list holds the current resolution
        // alone.
        currentRefreshRate = (float)Screen.currentResolution.refreshRateRatio.value;

        // ✅ Collect only resolutions that match the current refresh rate
        foreach (Resolution res in resolutions)
        {
            if ((float)res.refreshRateRatio.value == currentRefreshRate)
            {
                filteredResolutions.Add(res);
            }
        }

        // ✅ Sort resolutions correctly: First by width (descending), then by height (descending)
        filteredResolutions.Sort((a, b) =>
        {
            if (a.width != b.width)
                return b.width.CompareTo(a.width); // Larger width first
            return b.height.CompareTo(a.height);   // Larger height first (if width is the same)
        });

        List<string> options = new List<string>();
        for (int i = 0; i < filteredResolutions.Count; i++)
        {
            // A 59.94 Hz rate is shown as "59.94 Hz" and a 60 Hz rate as "60 Hz", since the format
            // drops trailing zeros.
            string option = $"{filteredResolutions[i].width}x{filteredResolutions[i].height} {filteredResolutions[i].refreshRateRatio.value:0.##} Hz";
            options.Add(option);

            // ✅ Match the current resolution (width, height, and refresh rate)
            if (filteredResolutions[i].width == Screen.width &&
                filteredResolutions[i].height == Screen.height &&
                (float)filteredResolutions[i].refreshRateRatio.value == currentRefreshRate)
            {
                // If several entries match, the last one wins; if none matches, the field keeps
                // its previous value, zero at first.
                currentResolutionIndex = i;
            }
        }

        resolutionDropdown.AddOptions(options);

        // ✅ Set the correct dropdown value when loading
        resolutionDropdown.value = PlayerPrefs.GetInt("ResolutionIndex", currentResolutionIndex);
        resolutionDropdown.RefreshShownValue();

        Debug.Log($"✅ Resolution dropdown updated with {options.Count} options.");
    }


    void UpdateResolution()
    {
        if (!isUIInitialized || isApplyingSettings || filteredResolutions == null || filteredResolutions.Count == 0) return;
        // While the flag is set, any handler reached during this apply returns early.
        isApplyingSettings = true;

        // The dropdown index maps straight into the sorted, filtered list, so the saved index
        // means a position in that list as built this session, not a fixed size.
        Resolution selectedResolution = filteredResolutions[resolutionDropdown.value];

        // ✅ Apply the selected resolution
        Screen.SetResolution(selectedResolution.width, selectedResolution.height, fullscreenToggle.isOn);
        Debug.Log($"Setting resolution to: {selectedResolution.width}x{selectedResolution.height}");

        // ✅ Save resolution index instead of width/height
        PlayerPrefs.SetInt("ResolutionIndex", resolutionDropdown.value);
        PlayerPrefs.Save();

        isApplyingSettings = false;
    }

    void SetupQualityDropdown()
    {
        qualityDropdown.ClearOptions();
        List<string> options = new List<string>(QualitySettings.names);
        qualityDropdown.AddOptions(options);

        // ✅ Ensure dropdown updates to saved value
        qualityDropdown.value = PlayerPrefs.GetInt("GraphicsQuality", QualitySettings.GetQualityLevel());
        qualityDropdown.RefreshShownValue();
    }

    void SetupFramerateDropdown()
    {
        framerateDropdown.ClearOptions();
        List<string> options = new List<string> { "30", "60", "90", "120" };
        framerateDropdown.AddOptions(options);

        // ✅ Ensure dropdown updates to saved value
        framerateDropdown.value = PlayerPrefs.GetInt("Framerate", 3);
        framerateDropdown.RefreshShownValue();
    }

    void UpdateFullscreen()
    {
        if (!isUIInitialized || isApplyingSettings) return; // Prevent recursion
        isApplyingSettings = true;
        Screen.fullScreen = fullscreenToggle.isOn;
        PlayerPrefs.SetInt("Fullscreen", fullscreenToggle.isOn ? 1 : 0);
        PlayerPrefs.Save();
        isApplyingSettings = false;
    }
    
    void UpdateQuality()
    {
        if (!isUIInitialized || isApplyingSettings) return;

        int selectedQualityIndex = qualityDropdown.value; // Get selected index

        // ✅ Prevent re-applying the same quality setting
        if (selectedQualityIndex == QualitySettings.GetQualityLevel())
        {
            return;
        }

        isApplyingSettings = true;

        // ✅ Apply Quality Level Instantly
        ForceApplyQualityLevel(selectedQualityIndex);

        // ✅ Save Quality Setting
        PlayerPrefs.SetInt("GraphicsQuality", selectedQualityIndex);
        PlayerPrefs.Save();

        Debug.Log("✅ Quality Level changed to: " + QualitySettings.names[selectedQualityIndex]);

        ApplyGraphicsChanges();

        isApplyingSettings = false;
    }

    void UpdateFramerate()
    {
        if (!isUIInitialized || isApplyingSettings) return; // Prevent recursion
        int[] framerateOptions = new int[] { 30, 60, 90, 120 };

        // The array matches the four dropdown options, so the dropdown value, 0 to 3, indexes it
        // without clamping.
        int selectedFramerate = framerateOptions[framerateDropdown.value];

        if (selectedFramerate == Application.targetFrameRate) return;

        isApplyingSettings = true;
        ApplyFramerate(selectedFramerate);
        PlayerPrefs.SetInt("Framerate", framerateDropdown.value); // Save index instead of actual FPS
        PlayerPrefs.Save();
        isApplyingSettings = false;
    }

    void ApplyFramerate(int targetFPS)
    {
        QualitySettings.vSyncCount = 0; // Ensure VSync is disabled
        Application.targetFrameRate = targetFPS;
        Debug.Log($"✅ Frame rate set to: {targetFPS} FPS");
    }

    void ApplyGraphicsChanges()
    {
        Debug.Log("✅ Graphics settings applied successfully!");
    }
    
    void ForceApplyQualityLevel(int qualityIndex)
    {
        if (QualitySettings.GetQualityLevel() == qualityIndex)
            return; // Prevent redundant calls

        // Passing true also applies the level's costly changes, such as anti-aliasing, at once.
        QualitySettings.SetQualityLevel(qualityIndex, true);
        ApplyUIQualitySettings(qualityIndex);
        Debug.Log("✅ Quality Level Set to: " + QualitySettings.names[qualityIndex]);
    }

    /// <summary>
    /// Adjusts UI appearance based on selected quality level.
    /// </summary>
    void ApplyUIQualitySettings(int qualityIndex)
    {
        // Only the first Canvas found is rescaled, and only if it has a CanvasScaler; otherwise
        // the UI scale is left as it is.
        Canvas canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {

            return;
        }        

        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler == null)
        {
            return;
        }

        // Adjust UI scaling based on quality
        switch (qualityIndex)
        {
            case 0: // Low
                scaler.scaleFactor = 0.75f;
                break;
            case 1: // Medium (Optimized Settings)
                scaler.scaleFactor = 0.85f;
                break;
            case 2: // High (Balanced Quality)
                scaler.scaleFactor = 1.0f;
                break;
            case 3: // Very High (Crisper UI)
                scaler.scaleFactor = 1.15f;
                break;
            // Every index outside 0 to 3, including levels above 3, gets the largest factor.
            default:
                scaler.scaleFactor = 1.25f;
                break;
        }

        Debug.Log($"✅ UI Quality adjusted to level {qualityIndex}");
    }
    
    int GetFramerateValue(int index)
    {
        int[] framerateOptions = new int[] { 30, 60, 90, 120 };
        // Out-of-range indexes are clamped: -1 gives 30, 2 gives 90 and 7 gives 120.
        return framerateOptions[Mathf.Clamp(index, 0, framerateOptions.Length - 1)];
    }

    void AutoDetectQualityAndFramerate()
    {
        // Prevent overwriting user settings
        if (PlayerPrefs.HasKey("GraphicsQuality") && PlayerPrefs.HasKey("Framerate"))
        {
            Debug.Log("✅ Skipping AutoDetect: User settings already exist.");
            return; 
        }

        int detectedQuality = 1; // Default to Medium
        int detectedFramerate = 3; // Default to 120 FPS

        // ✅ Pick settings by available system and graphics memory
        if (SystemInfo.systemMemorySize >= 8000 && SystemInfo.graphicsMemorySize >= 4000)
        {
            detectedQuality = 3;
            detectedFramerate = 3; // 120 FPS
        }
        else if (SystemInfo.systemMemorySize >= 4000 && SystemInfo.graphicsMemorySize >= 2000)
        {
            detectedQuality = 2;
            detectedFramerate = 2; // 90 FPS
        }
        else if (SystemInfo.systemMemorySize >= 2000 && SystemInfo.graphicsMemorySize >= 1000)
        {
            detectedQuality = 1;
            detectedFramerate = 1; // 60 FPS
        }
        else
        {
            detectedQuality = 0; // Low settings for low-end PCs
            detectedFramerate = 0; // 30 FPS for low performance
        }

        ForceApplyQualityLevel(detectedQuality);
        ApplyFramerate(GetFramerateValue(detectedFramerate));

        // ✅ Save settings so user changes are respected
        PlayerPrefs.SetInt("GraphicsQuality", detectedQuality);
        PlayerPrefs.SetInt("Framerate", detectedFramerate);
        PlayerPrefs.Save();
    }
}
