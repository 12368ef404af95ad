using UnityEngine;
using System.Collections;
using Utils;

/// <summary>
/// Fades the assigned Canvas through a CanvasGroup on that canvas, not on this object.
/// </summary>
public class UIFadeController : MonoBehaviour
{
    public Canvas canvas;
    private CanvasGroup canvasGroup;
    public float fadeDuration = 1.0f;

    void Awake()
    {
        // Without a canvas, canvasGroup stays null and the first alpha write in a fade throws.
        if (canvas != null)
        {
            canvasGroup = canvas.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            }
        }
        else
        {
           CustomLogger.LogError(this, new []{"Canvas is not assigned in the Inspector."});
        }
    }

    void Update()
    {
    }
    public void ShowUI()
    {
        // A fade-out still running would otherwise fight this fade and then hide the canvas.
        StopAllCoroutines();
        if (canvas != null)
        {
            // The canvas is activated before fading. The coroutine runs on this component, so this
            // object must also be active.
            canvas.gameObject.SetActive(true);
        }
       
        StartCoroutine(FadeIn());
        
        // After showing, asks a CanvasResolutionAdjuster, if one exists, to refresh its canvas
        // settings.
        CanvasResolutionAdjuster canvasResolutionAdjuster = FindFirstObjectByType<CanvasResolutionAdjuster>();
        
        if (canvasResolutionAdjuster != null)
        {
            canvasResolutionAdjuster.UpdateCanvasSettings();
        }
    }

    public void HideUI()
    {
        // Does not activate the canvas. The fade runs anyway and ends by deactivating it; a
        // fade-in still running is stopped so the two do not fight.
        StopAllCoroutines();
        StartCoroutine(FadeOut());
    }

    private IEnumerator FadeIn()
    {
        // Starts from 0 regardless of the current alpha. A fadeDuration of 0 or less snaps to 1.
        float elapsedTime = 0.0f;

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
        if (canvas != null)
        {
            canvas.gameObject.SetActive(false);
        }
    }
}
