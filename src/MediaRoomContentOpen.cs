/*
 * Interactable that opens the current room's content in the system browser. It finds the room from
 * a RoomDetector collider overlapping this object, asks the backend for that room's content URL
 * using the authenticated client, and opens it. The interaction is marked active straight away and
 * stays so until the player leaves it, even if the lookup or request fails.
 */
using System;
using UnityEngine;

public class MediaRoomContentOpen : BaseInteractable
{
	[SerializeField] private float mediaRoomDetectionRadius = .2f;

	private void OnEnable()
	{
		LocalInteractor.OnTryToLeaveInteraction += OnInteractionEnd;
	}

	private void OnDisable()
	{
		LocalInteractor.OnTryToLeaveInteraction -= OnInteractionEnd;
	}

	/// <summary>
	/// Opens the content and marks the interaction active, so E (OnInteractionEnd) leaves it.
	/// </summary>
	public override void OnInteractionStart()
	{
		OpenContentUrl();
		base.OnInteractionStart();
	}

	/// <summary>
	/// Runs without being awaited, so the interaction starts before the request finishes and
	/// OnInteractionStart never waits on the network.
	/// </summary>
	private async void OpenContentUrl()
	{
		string currentRoomId = GetCurrentRoomId();

		if (string.IsNullOrEmpty(currentRoomId))
		{
			Debug.LogError($"[MediaRoomContentOpen] Error: This object '{gameObject.name}' is not colliding with any RoomDetector.");
			return;
		}

		// For a room id of "A1" the request path is "media-room/user/content/open/A1".
		string path = $"media-room/user/content/open/{currentRoomId}";

		ValueResult<ContentRequestResponse> openResponse = await AuthManager.Instance.HttpRequest.GetAsync<ContentRequestResponse>(path);

		if (!openResponse.IsSuccess)
		{
			Debug.LogError("Failed to get content URL: " + openResponse.ErrorMessage);
			return;
		}

		Application.OpenURL(openResponse.Value.contentUrl);
	}

	private string GetCurrentRoomId()
	{
		// The mask checks all layers and includes triggers, since room detectors are colliders; the
		// first detector found wins.
		Collider[] hitColliders = Physics.OverlapSphere(transform.position, mediaRoomDetectionRadius, Physics.AllLayers, QueryTriggerInteraction.Collide);

		foreach (var hitCollider in hitColliders)
		{
			if (hitCollider.TryGetComponent(out RoomDetector roomDetector))
			{
				return roomDetector.RoomId;
			}
		}

		return null;
	}

	/// <summary>
	/// Only passes through the base result; no extra work is done when leaving.
	/// </summary>
	public override bool OnInteractionEnd()
	{
		if (!base.OnInteractionEnd())
		{
			return false;
		}

		return true;
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = new Color(0, 1, 0, 0.4f);
		Gizmos.DrawSphere(transform.position, mediaRoomDetectionRadius);
	}
}
