using UnityEngine;
using UnityEngine.UI; // For ScrollRect
using Coffee.UISoftMask; // For SoftMask

/// <summary>
/// Controls the SoftMask component on a Scroll View's mask.
/// The mask switches to 'Normal' mode when the content is scrolled to the very top
/// and reverts to soft masking when scrolled down,
/// ensuring content doesn't appear cut off during the transition from masked to unmasked.
/// </summary>
public class ScrollViewSoftMaskController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The ScrollRect component to monitor.")]
    public ScrollRect scrollRect;
    [Tooltip("The SoftMask component to control.")]
    public SoftMask softMask;

    [Header("Settings")]
    [Tooltip("The threshold for 'almost at the top'. When verticalNormalizedPosition is above this, mask becomes Normal.")]
    [Range(0.8f, 1.0f)]
    public float topThreshold = 0.98f; // Very close to 1.0, but allows for minor floating point differences

    private SoftMask.MaskingMode _originalSoftMaskMode; // Mode to restore when scrolled down
    /// <summary>
    /// Tracks the mode set last, so maskingMode is written only when the threshold is crossed, not
    /// on every scroll event.
    /// </summary>
    private bool _isCurrentlyNormalMode; // To prevent redundant updates

    void Start()
    {
        if (scrollRect == null)
        {
            Debug.LogError("ScrollViewSoftMaskController: ScrollRect is not assigned!", this);
            // With either reference missing, the component turns itself off before subscribing, so
            // the handler never runs against null.
            enabled = false; return;
        }
        if (softMask == null)
        {
            Debug.LogError("ScrollViewSoftMaskController: SoftMask is not assigned!", this);
            enabled = false; return;
        }

        // Mode to restore when scrolled down
        _originalSoftMaskMode = SoftMask.MaskingMode.SoftMasking;

        // Subscribe to the onValueChanged event of the ScrollRect
        scrollRect.onValueChanged.AddListener(OnScrollValueChanged);

        // Run once in case initial position is at the top
        OnScrollValueChanged(scrollRect.normalizedPosition);
    }

    void OnDestroy()
    {
        // Remove listener to prevent memory leaks
        if (scrollRect != null)
        {
            scrollRect.onValueChanged.RemoveListener(OnScrollValueChanged);
        }
    }

    private void OnScrollValueChanged(Vector2 normalizedPosition)
    {
        if (softMask == null) return;

        // Check if the content is scrolled to the very top
        if (normalizedPosition.y >= topThreshold)
        {
            // If not already in Normal mode, switch to it
            if (!_isCurrentlyNormalMode)
            {
                softMask.maskingMode = SoftMask.MaskingMode.Normal;
                _isCurrentlyNormalMode = true;
            }
        }
        else // If scrolled down from the top
        {
            // If currently in Normal mode, revert to original mode
            if (_isCurrentlyNormalMode)
            {
                softMask.maskingMode = _originalSoftMaskMode;
                _isCurrentlyNormalMode = false;
            }
        }
    }

    // Optional: If you need to reinitialize at runtime or set references
    public void Initialize(ScrollRect sr, SoftMask sm)
    {
        scrollRect = sr;
        softMask = sm;
        // Start reads the new references and adds the listener again, so this is meant for
        // references set after the first Start.
        Start(); // Re-run subscription and initial check
    }
}
