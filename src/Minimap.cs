/*
 * Draws a UI icon for every registered MinimapObject, placed by its offset from the local
 * character. Objects register and unregister themselves, which creates or destroys their icon, and
 * positions are refreshed on every physics step. An offset is scaled by the zoom level, clamped to
 * the minimap's half size, and optionally hides the icon when clamped to the edge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class Minimap : MonoBehaviour
{
	public static Minimap Instance => SceneSingleton<Minimap>.Instance;

	[SerializeField] private Vector2 minimapSize = new Vector2(280, 280);
	[SerializeField] private RectTransform minimapRectTransform;
	[SerializeField] private float zoomLevel = 1f;

	/// <summary>
	/// The list holds registration order, which sets draw order; the dictionary maps each object to
	/// its icon.
	/// </summary>
	private List<MinimapObject> minimapObjects = new List<MinimapObject>();
	private Dictionary<MinimapObject, Image> spawnedIcons = new Dictionary<MinimapObject, Image>();

	/// <summary>
	/// Registering twice is ignored, and the icon is placed at once instead of waiting for the next
	/// refresh.
	/// </summary>
	public void Subscribe(MinimapObject minimapObject)
	{
		if (minimapObjects.Contains(minimapObject))
		{
			return;
		}

		minimapObjects.Add(minimapObject);

		InstantiateMinimapObj(minimapObject);

		UpdateMinimap();
	}

	public void Unsubscribe(MinimapObject minimapObject)
	{
		if (!minimapObjects.Contains(minimapObject))
		{
			return;
		}

		minimapObjects.Remove(minimapObject);

		RemoveMinimapObj(minimapObject);

		UpdateMinimap();
	}

	private void InstantiateMinimapObj(MinimapObject minimapObject)
	{
		// Parented without keeping world position, so it lives in the minimap's local space.
		Image icon = new GameObject("MinimapIcon").AddComponent<Image>();
		icon.sprite = minimapObject.Icon;
		icon.rectTransform.SetParent(transform, false);
		icon.color = minimapObject.Color;

		spawnedIcons.Add(minimapObject, icon);
	}

	private void RemoveMinimapObj(MinimapObject minimapObject)
	{
		if (!spawnedIcons.TryGetValue(minimapObject, out Image icon))
		{
			return;
		}

		if (icon == null)
		{
			return;
		}

		spawnedIcons.Remove(minimapObject);

		Destroy(icon.gameObject);
	}

	private void FixedUpdate()
	{
		UpdateMinimap();
	}

	/// <summary>
	/// Nothing moves until a local character exists.
	/// </summary>
	private void UpdateMinimap()
	{
		if (!LocalCharacter.Instance)
		{
			return;
		}

		Vector3 characterPosition = LocalCharacter.Instance.transform.position;

		foreach (var minimapObject in minimapObjects)
		{
			if (spawnedIcons.TryGetValue(minimapObject, out Image icon))
			{
				// A destroyed icon is skipped.
				if (icon == null)
				{
					continue;
				}

				icon.rectTransform.sizeDelta = minimapObject.Size * (minimapObject.IsChangingSizeWithZoom ? zoomLevel : 1f);

				Vector3 distance = minimapObject.transform.position - characterPosition;

				// The divide and multiply by size cancel, so this is offset times zoom: 10 units
				// east at zoom 2 gives x = 20.
				Vector2 targetPos = new Vector2(
					distance.x / minimapSize.x * zoomLevel * minimapSize.x,
					distance.z / minimapSize.y * zoomLevel * minimapSize.y
				);

				if (minimapObject.IsRotating)
				{
					var rotation = minimapObject.transform.rotation;
					icon.rectTransform.localRotation = Quaternion.Euler(0, 0, -rotation.eulerAngles.y);
				}

				// With a 280 wide map, x is limited to -140 to 140.
				targetPos.x = Mathf.Clamp(targetPos.x, -minimapSize.x / 2, minimapSize.x / 2);
				targetPos.y = Mathf.Clamp(targetPos.y, -minimapSize.y / 2, minimapSize.y / 2);

				float xRange = minimapSize.x / 2;
				float yRange = minimapSize.y / 2;

				// If it needs to hide while on the edge, hide it when the scaled position reaches the min/max edge; otherwise keep it visible
				if (minimapObject.HideWhenOnEdge && (Math.Abs(targetPos.x) >= xRange || Math.Abs(targetPos.y) >= yRange))
				{
					icon.enabled = false;
				}
				else
				{
					icon.enabled = true;
				}

				icon.rectTransform.anchoredPosition = targetPos;
				// Done in list order, so icons registered later draw on top.
				icon.rectTransform.SetAsLastSibling();
			}
		}

		minimapRectTransform.localScale = new Vector3(zoomLevel, zoomLevel, 1);
	}

	void OnDrawGizmos()
	{
		Gizmos.color = Color.green;
		Gizmos.DrawWireCube(transform.position, new Vector3(minimapSize.x, minimapSize.y, 1));
	}
}
