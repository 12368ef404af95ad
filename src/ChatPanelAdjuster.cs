using UnityEngine;
using Utils;

[ExecuteAlways]
public class ChatPanelAdjuster : MonoBehaviour
{
    public RectTransform chatPanel;

    public float mobileHeight = 1800;
    public float tabletHeight = 1600;
    public float defaultHeight = 2780;

    [Tooltip("If true, the chat panel height will not automatically update when screen resolution changes.")]
    public bool disableAutoUpdate = false; // Checkbox for toggling auto-update

    private int lastScreenWidth;
    private int lastScreenHeight;

    /// <summary>
    /// The screen size is stored after the first adjustment, so Update reacts only to later
    /// resolution changes.
    /// </summary>
    void Start()
    {
        AdjustHeight();
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
    }

    void Update()
    {
        // With auto-update off, the height set at Start stays until the next Start.
        if (disableAutoUpdate) return;

        // Check for screen resolution changes
        if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
        {
            AdjustHeight();
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
        }
    }

    private void AdjustHeight()
    {
        if (chatPanel == null)
        {
            // Only log if in play mode to avoid spamming in Editor until script run
            if (Application.isPlaying)
                CustomLogger.LogError(this, "ChatPanel is not assigned!");
            return;
        }

        float screenWidth = Screen.width;
        float screenHeight = Screen.height;
        // Width over height, for example 1080/2400 = 0.45 on a portrait phone.
        float aspectRatio = screenWidth / screenHeight;

        // --- Detection Logic ---
        if (IsMobile(aspectRatio))
        {
            // Mobile (short height aspect ratio)
            chatPanel.sizeDelta = new Vector2(chatPanel.sizeDelta.x, mobileHeight);
            if (Application.isPlaying) CustomLogger.Log(this, "Mobile View Detected: Height set to " + mobileHeight);
        }
        else if (IsTablet(screenWidth, screenHeight, aspectRatio))
        {
            // Tablet (large display, aspect ratio between mobile & desktop)
            chatPanel.sizeDelta = new Vector2(chatPanel.sizeDelta.x, tabletHeight);
            if (Application.isPlaying) CustomLogger.Log(this, "Tablet View Detected: Height set to " + tabletHeight);
        }
        else
        {
            // Desktop (large width, proper aspect ratio)
            chatPanel.sizeDelta = new Vector2(chatPanel.sizeDelta.x, defaultHeight);
            if (Application.isPlaying) CustomLogger.Log(this, "Desktop/Other View Detected: Height set to " + defaultHeight);
        }
    }

    private bool IsMobile(float aspectRatio)
    {
        // Only portrait screens at 7:10 or taller qualify, for example 1080x1920 gives 0.5625.
        return aspectRatio <= 0.7f;  // Mobile aspect ratio detection
    }

    private bool IsTablet(float width, float height, float aspectRatio)
    {
        float dpi = Screen.dpi;

        // If DPI is 0 (common in editor), fallback to 96 to allow testing in Editor
        if (dpi == 0 && !Application.isPlaying) dpi = 96f;

        // Uses the physical size in inches, for example 1920x1200 at 240 dpi gives 8 by 5, which
        // fails the strict height-under-5 test.
        bool isTabletPhysicalSize = dpi > 0 && (width / dpi > 7) && (height / dpi > 4) && (height / dpi < 5);

        // Common tablet resolutions (width x height)
        if ((width == 1536 && height == 2048) ||
            (width == 1620 && height == 2160) ||
            (width == 1640 && height == 2360) ||
            (width == 1668 && height == 2388) ||
            (width == 1668 && height == 2224) ||
            (width == 2048 && height == 2732) ||
            (width == 1200 && height == 1920) ||
            (width == 1600 && height == 2560) ||
            (width == 1752 && height == 2800) ||
            (width == 1920 && height == 1280) ||
            (width == 2880 && height == 1920))
        {
            return true; // Detected common tablet resolutions
        }

        // Check aspect ratio and screen size for tablets
        return width > 1200 && width <= 2000 && aspectRatio < 1.6f && isTabletPhysicalSize;
    }
}
