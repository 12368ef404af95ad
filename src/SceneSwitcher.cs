/*
 * Interactable that loads a named scene, first letting an optional SceneTriggerable run and call
 * back, then ends the interaction.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneSwitcher : BaseInteractable
{
    [SerializeField] private string sceneName;

    [SerializeField] private SceneTriggerable sceneTriggerable;

    private bool _isTransitioning = false;

    public override void OnInteractionStart()
    {
        // While waiting for the trigger's callback, further starts are ignored so only one load is
        // requested.
        if (_isTransitioning)
            return;

        base.OnInteractionStart();

        if (string.IsNullOrEmpty(sceneName))
        {
            Debug.LogWarning("Scene name is not set for SceneSwitcher.");
            // A missing scene name ends the interaction at once.
            OnInteractionEnd();
            return;
        }

        SwitchRoutine();
    }

    private void SwitchRoutine()
    {
        if (sceneTriggerable != null)
        {
            _isTransitioning = true;
            sceneTriggerable.Trigger(SwitchScene);
        }
        else
        {
            SwitchScene();
        }
    }

    private void SwitchScene()
    {
        Debug.Log($"Switching to scene: {sceneName}");
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        // The flag is cleared so this object could start another switch.
        _isTransitioning = false;
        OnInteractionEnd();
    }
}
