/*
 * Keeps the CanvasScaler on this object matched to screen orientation and shifts the object tagged
 * "Character" sideways with it. Update compares Screen.width with Screen.height every frame, in
 * edit mode too because of ExecuteAlways, and calls UpdateCanvasSettings only when the orientation
 * flips.
 */
using UnityEngine;
using UnityEngine.UI;
using Utils;

[ExecuteAlways]
public class CanvasResolutionAdjuster : MonoBehaviour
{
    private CanvasScaler canvasScaler;
    /// <summary>
    /// Starts false, so Awake applies portrait settings first; the first Update switches to
    /// landscape if the screen is wider than tall.
    /// </summary>
    private bool isLandscape;
    private Transform Kristy;
    private LoggerColor loggerColor = LoggerColor.Teal;

    void Awake()
    {

        canvasScaler = GetComponent<CanvasScaler>();
        // Looked up once in Awake; it stays null when no object has the tag, and both branches
        // below then skip moving it.
        Kristy = GameObject.FindGameObjectWithTag("Character")?.transform;

        CustomLogger.Log(this, $"Kristy found: {Kristy != null}");

        UpdateCanvasSettings();
    }

    void Update()
    {
        // Check if screen orientation has changed
        bool currentOrientation = Screen.width > Screen.height;

        if (currentOrientation != isLandscape)
        {
            isLandscape = currentOrientation;
            UpdateCanvasSettings();
        }
    }

    /// <summary>
    /// Adjusts reference resolution, matchWidthOrHeight, and positions Kristy.
    /// </summary>
    public void UpdateCanvasSettings()
    {
        // Landscape matches a 5632x3168 reference on height (match 1), portrait matches 2560x1440
        // on width (match 0); only the character's x position changes, to -0.6 or 0.
        if (isLandscape)
        {
            // Landscape Settings
            canvasScaler.referenceResolution = new Vector2(5632f, 3168f);
            canvasScaler.matchWidthOrHeight = 1f;

            if (Kristy != null)
            {
                //move horizontally
                Kristy.position = new Vector3(-0.6f, Kristy.position.y, Kristy.position.z);
                CustomLogger.Log(this, "Kristy repositioned for Landscape.");
            }
        }
        else
        {
            // Portrait Settings
            canvasScaler.referenceResolution = new Vector2(2560f, 1440f);
            canvasScaler.matchWidthOrHeight = 0f;

            if (Kristy != null)
            {
                Kristy.position = new Vector3(0, Kristy.position.y, Kristy.position.z);
                CustomLogger.Log(this, "Kristy repositioned for Portrait.");
            }
            else
            {
                CustomLogger.Log(this, "Skipping Kristy (null).");
            }
        }

        CustomLogger.Log(this, $"Reference Resolution Updated: {canvasScaler.referenceResolution}, Match: {canvasScaler.matchWidthOrHeight}");
    }
}
