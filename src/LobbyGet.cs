/*
 * Fetches the user's floors from the backend on Start, keeps only the floors marked allowed and
 * broadcasts them. It then waits for a floor to be chosen and, after a delay, loads the scene
 * named by that floor's id. This class and FloorsPanelUI listen to each other's static events:
 * fetch results go to the panel, and the chosen id comes back here.
 */
using System;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LobbyGet : MonoBehaviour
{
    public static Action<ValueResult<FloorValue[]>> OnFetchFloorsSuccess;
    public static Action<ValueResult<FloorValue[]>> OnFetchFloorsFailure;

    [SerializeField]
    private float delayToChangeScene = 5f;

    private FloorValue[] floorValues;
    public FloorValue[] FloorValues => floorValues;

    [SerializeField]
    private ElevatorDoorController elevatorDoorController;

    private void OnEnable()
    {
        FloorsPanelUI.OnFloorSelected += HandleFloorSelected;
    }

    private void OnDisable()
    {
        FloorsPanelUI.OnFloorSelected -= HandleFloorSelected;
    }

    private async void Start()
    {
        ValueResult<FloorValue[]> res = await FetchFloors();

        if (!res.IsSuccess)
            Debug.LogError("LobbyManager: Failed to fetch floors: " + res.ErrorMessage);
        else
            Debug.Log("LobbyManager: Successfully fetched floor data.");
    }

    public async Task<ValueResult<FloorValue[]>> FetchFloors()
    {
        Debug.Log("LobbyManager: Fetching floor data from backend.");
        var result = await LazySingleton<AuthManager>.Instance.HttpRequest.GetAsync<FloorValue[]>("maps/user/floors");
        if (!result.IsSuccess)
        {
            // Listeners are told of the failure before the same failure is returned to the caller.
            OnFetchFloorsFailure?.Invoke(ValueResult<FloorValue[]>.Failure(result.ErrorMessage));
            return ValueResult<FloorValue[]>.Failure(result.ErrorMessage);
        }

        // Keep only floors that are allowed
        floorValues = result.Value.Where(f => f.isAllowed).ToArray();
        OnFetchFloorsSuccess?.Invoke(ValueResult<FloorValue[]>.Success(floorValues));
        return ValueResult<FloorValue[]>.Success(result.Value);
    }

    private void HandleFloorSelected(string floorId)
    {
        Debug.Log($"LobbyManager: Floor selected with ID: {floorId}. Changing scene in {delayToChangeScene} seconds...");
        StartCoroutine(ChangeToSceneAfterDelay(floorId, delayToChangeScene));
    }

    private IEnumerator ChangeToSceneAfterDelay(string sceneName, float delay)
    {
        if (elevatorDoorController)
        {
            // The doors open at once, and the scene change waits for the delay that follows.
            elevatorDoorController.Open();
        }
        Debug.Log($"LobbyManager: Changing to scene '{sceneName}' in {delay} seconds...");
        yield return new WaitForSeconds(delay);
        // The floor id is used directly as the scene name, so it must match a scene included in
        // the build.
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
    }
}
