using UnityEngine;
using System.Collections;

/// <summary>
/// Fades this object through its CanvasGroup and deactivates it once a fade-out ends.
/// </summary>
public class GameObjectFadeController : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    public float fadeDuration = 1.0f;
    /// <summary>
    /// The running fade-out; while set, the object counts as hidden. Cleared when it deactivates.
    /// </summary>
    private Coroutine fadeOutRoutine;

    void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Instant toggle with fade effect (button click event).
    /// </summary>
    public void ToggleObject()
    {
        // A coroutine cannot start on an inactive object, so the inactive branch activates the
        // object before FadeIn starts. An object still fading out counts as hidden, and each fade
        // stops the one running so the two do not fight.
        StopAllCoroutines();
        if (gameObject.activeSelf && fadeOutRoutine == null)
        {
            // If active, play fade-out and deactivate when complete
            fadeOutRoutine = StartCoroutine(FadeOut());
        }
        else
        {
            // If inactive, activate immediately and fade in
            fadeOutRoutine = null;
            gameObject.SetActive(true);
            StartCoroutine(FadeIn());
        }
    }

    /// <summary>
    /// Controlled fade: always plays either FadeIn or FadeOut.
    /// </summary>
    public void FadeToggle(bool fadeIn)
    {
        // Covers a call that arrives before Awake, since Awake does not run while the object is
        // inactive.
        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        if (fadeIn)
        {
            // A fade-out still running would otherwise deactivate the object after this fade-in.
            StopAllCoroutines();
            fadeOutRoutine = null;
            if (!gameObject.activeSelf)
            {
                // Alpha is zeroed before activation so the first visible frame is not fully
                // opaque.
                canvasGroup.alpha = 0f;          // start invisible
                gameObject.SetActive(true);      // activate first
                StartCoroutine(FadeIn());        // fade in
            }
            else
            {
                // FadeIn restarts from 0, not from the current alpha.
                if (canvasGroup.alpha < 1f)
                    StartCoroutine(FadeIn());    // fade up if still transparent
            }
        }
        else
        {
            if (gameObject.activeSelf && fadeOutRoutine == null)
            {
                StopAllCoroutines();
                fadeOutRoutine = StartCoroutine(FadeOut());       // fade out, then deactivate
            }
        }
    }

    void OnDisable()
    {
        fadeOutRoutine = null;
    }

    private IEnumerator FadeIn()
    {
        float elapsedTime = 0.0f;

        // With fadeDuration 1 at 60 FPS, alpha rises about 0.017 per frame. A zero or negative
        // duration skips the loop and snaps alpha to the end value.
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(0, 1, elapsedTime / fadeDuration);
            yield return null;
        }

        canvasGroup.alpha = 1;
    }

    private IEnumerator FadeOut()
    {
        float elapsedTime = 0.0f;

        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(1, 0, elapsedTime / fadeDuration);
            yield return null;
        }

        canvasGroup.alpha = 0;
        // Deactivating also stops any coroutine still running on this object.
        gameObject.SetActive(false);
    }
}
