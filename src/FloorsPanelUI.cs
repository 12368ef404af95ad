/*
 * Builds one clickable button per floor under a container whenever LobbyGet reports a fetch, and
 * reports the clicked floor's id through a static event. It listens to LobbyGet's static events
 * only while enabled, so a fetch that finishes while it is disabled leaves the panel unchanged. A
 * failed fetch empties the panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FloorsPanelUI : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Transform contentParent;
    [SerializeField] private GameObject buttonPrefab;

    /// <summary>
    /// Static, so listeners such as LobbyGet subscribe without a reference to this panel. The
    /// string passed is the floor id.
    /// </summary>
    public static Action<string> OnFloorSelected;

    private void OnEnable()
    {
        LobbyGet.OnFetchFloorsSuccess += HandleFetchSuccess;
        LobbyGet.OnFetchFloorsFailure += HandleFetchFailure;
    }

    private void OnDisable()
    {
        LobbyGet.OnFetchFloorsSuccess -= HandleFetchSuccess;
        LobbyGet.OnFetchFloorsFailure -= HandleFetchFailure;
    }

    private void HandleFetchFailure(ValueResult<FloorValue[]> res)
    {
        ClearContent();
        Debug.LogWarning("FloorsPanel: failed to fetch floors: " + res.ErrorMessage);
    }

    private void HandleFetchSuccess(ValueResult<FloorValue[]> res)
    {
        // This receives the allowed floors only.
        Populate(res.Value);
    }

    private void Populate(FloorValue[] floors)
    {
        ClearContent();
        // Null or empty input leaves the panel empty, because the old buttons were already
        // removed.
        if (floors == null || floors.Length == 0) return;

        for (int i = 0; i < floors.Length; i++)
        {
            var f = floors[i];
            var item = Instantiate(buttonPrefab, contentParent);
            item.name = $"FloorButton ({i})";

            var txt = item.GetComponentInChildren<TMP_Text>();
            if (txt != null) txt.text = f.name;

            // Copied into a local so that each button's listener keeps its own floor's id.
            var fid = f.id;
            var btn = item.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.AddListener(() => {
                    OnFloorSelected?.Invoke(fid);
                    Debug.Log("FloorsPanel: clicked floor id=" + fid);
                });
            }
        }
    }

    private void ClearContent()
    {
        if (contentParent == null) return;
        // Walks from the last child down, so a child removed at once by DestroyImmediate does not
        // shift the indices still to be visited.
        for (int i = contentParent.childCount - 1; i >= 0; i--)
        {
            var child = contentParent.GetChild(i);
            if (Application.isPlaying) Destroy(child.gameObject);
            else DestroyImmediate(child.gameObject);
        }
    }
}
