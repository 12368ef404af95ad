using UnityEngine;
using UnityEngine.UI; // Required for UI elements like Button
using UnityEngine.SceneManagement; // Required for Scene management

/// <summary>
/// This class's name hides Unity's own SceneManager, so the reload below has to call it through the
/// full UnityEngine.SceneManagement name.
/// </summary>
public class SceneManager : MonoBehaviour
{
    [Header("References (Optional - Auto-find if on same GameObject)")]
    public Button myButton; // Assign your Button here in the Inspector
    private int currentClickCount = 0;
    private float lastClickTime = 0f;

    [Header("Click Settings")]
    public int requiredClicks = 5; // Number of clicks required
    /// <summary>
    /// The limit is measured between consecutive taps, not across the whole sequence: five taps 0.9
    /// s apart take 3.6 s and still reload.
    /// </summary>
    public float maxTimeBetweenClicks = 1.0f; // Max time allowed between clicks (in seconds)

    void Start()
    {
        // Attempt to get the Button component if not assigned
        if (myButton == null)
        {
            myButton = GetComponent<Button>();
        }

        // Add a listener to the standard Button's onClick event, if the button is valid
        if (myButton != null)
        {
            myButton.onClick.AddListener(HandleButtonClick);
        }
        else
        {
            Debug.LogError("SceneManager (Custom Script): TMP_Button not found or assigned!");
            // Disabling also stops Update, and no listener is ever added.
            enabled = false; // Disable script if button is missing
        }
    }

    void Update()
    {
        // Continuously check if the button has been clicked recently.
        // If the maximum timeBetweenClicks has passed since the last click,
        // the click count resets, requiring a new sequence.
        if (currentClickCount > 0 && Time.unscaledTime - lastClickTime > maxTimeBetweenClicks)
        {
            Debug.Log("Click sequence timed out. Resetting click count.");
            currentClickCount = 0; // Reset count if too much time has passed
        }
    }

    /// <summary>
    /// This method is called every time the Button is clicked.
    /// It handles the click timing and scene reload logic.
    /// </summary>
    public void HandleButtonClick()
    {
        // Check if this click came quickly enough after the last one OR if this is the first click
        if (Time.unscaledTime - lastClickTime <= maxTimeBetweenClicks || currentClickCount == 0)
        {
            // The zero-count check lets the first tap start a sequence however long ago
            // lastClickTime was set.
            currentClickCount++; // Increment the click counter
            Debug.Log($"Button clicked! Current count: {currentClickCount}/{requiredClicks}");
        }
        else
        {
            // If the click was too slow, reset the count and start a new sequence.
            Debug.Log("Click was too slow, starting new sequence.");
            currentClickCount = 1; // This click becomes the first of a new sequence
        }

        // Unscaled time keeps the tap window working while Time.timeScale is zero.
        lastClickTime = Time.unscaledTime; // Record the time of this click, regardless of whether it was fast enough

        // Check if the required click count has been reached
        if (currentClickCount >= requiredClicks)
        {
            Debug.Log($"Required {requiredClicks} clicks reached! Resetting scene.");
            // LoadScene finishes on a later frame, so the reset below still runs on this object.
            ResetCurrentScene();
            // Reset count after successful scene reload
            currentClickCount = 0;
        }
    }

    /// <summary>
    /// Reloads the currently active scene, effectively resetting it.
    /// </summary>
    private void ResetCurrentScene()
    {
        // LoadScene("SceneName") reloads the scene based on its name.
        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Cleans up the event listener when the GameObject with this script is destroyed.
    /// This is crucial to prevent memory leaks, as the standard Button's onClick event
    /// will hold a reference to this script if not removed.
    /// </summary>
    void OnDestroy()
    {
        // Unity's overloaded null check is also true for a Button already destroyed earlier in the
        // same unload.
        if (myButton != null)
        {
            // Using onClick.RemoveListener() for the standard Button.
            myButton.onClick.RemoveListener(HandleButtonClick);
        }
    }
}
