using System;
using UnityEngine;

/// <summary>
/// Abstract base class for all objects that the local player can interact with. Must be attached to a collider.
/// </summary>
[RequireComponent(typeof(Collider))]
public abstract class BaseInteractable : MonoBehaviour
{
	[SerializeField] private float interactionDistance = 3f;

	private bool isInteracting = false;
	private Action endInteractionCallback;

	/// <summary>
	/// Id is built from name and world position, so moving or renaming the object changes it;
	/// commas are replaced so locales with decimal commas yield the same id as dot locales.
	/// </summary>
	public string InteractableId => $"{transform.name}_{transform.position.x}_{transform.position.y}_{transform.position.z}".Replace(",", ".");
	public bool IsInteracting => isInteracting;

	/// <summary>
	/// Called by the LocalInteractor when a valid interaction is initiated.
	/// </summary>
	public virtual void OnInteractionStart()
	{
		Debug.Log($"Interaction started with {InteractableId}.");
		isInteracting = true;
	}

	/// <summary>
	/// Called by the LocalInteractor when player starts trying to exit the interaction (by pressing E key).
	/// </summary>
	/// <returns>Returns false if the interaction can't be exited at the moment, for example, if it's not active</returns>
	public virtual bool OnInteractionEnd()
	{
		if (!isInteracting)
		{
			// Returning false lets subclasses skip their own exit work when nothing was in
			// progress.
			return false;
		}

		Debug.Log($"Interaction ended with {InteractableId}.");
		isInteracting = false;
		// The callback stays stored after invoking; a later OnClick replaces it.
		endInteractionCallback?.Invoke();
		return true;
	}

	/// <summary>
	/// Called when the player clicks on the interactable.
	/// </summary>
	/// <param name="callback">Action to perform when the interaction ends</param>
	public virtual bool OnClick(Action callback = null)
	{
		var localTransform = LocalCharacter.Instance?.transform;

		if (!localTransform)
		{
			return false;
		}

		// Distance is measured between pivots, not collider surfaces.
		if (Vector3.Distance(localTransform.position, transform.position) > interactionDistance)
		{
			Debug.Log("Interação recusada: Muito longe.");
			return false;
		}

		OnInteractionStart();
		// Set after OnInteractionStart, so an override that ends the interaction synchronously
		// runs the previous callback, not this one.
		endInteractionCallback = callback;

		return true;
	}

	// GIZMOS FOR THE INTERACTION DISTANCE
	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		Gizmos.DrawWireSphere(transform.position, interactionDistance);
	}
}
