using UnityEngine;

public class Chair : BaseInteractable
{
	/// <summary> The position the player sits. Its forward heading is recorded and used for "facing the right way" while sitting. </summary>
	[SerializeField] private Transform sitPosition;

	/// <summary> The position the player should stand at after getting out. It should usually point towards the chair. </summary>
	[SerializeField] private Transform standPosition;

	/// <summary>
	/// Every enabled chair listens for the leave request; only the one currently interacting passes
	/// the base check and sends a move.
	/// </summary>
	private void OnEnable()
	{
		LocalInteractor.OnTryToLeaveInteraction += OnInteractionEnd;
	}

	private void OnDisable()
	{
		LocalInteractor.OnTryToLeaveInteraction -= OnInteractionEnd;
	}

	public override void OnInteractionStart()
	{
		// Sends the seat pose, including only the yaw, so the server can place and orient the
		// sitting player.
		var data = new Metaverse.PlayerSit
		{
			ChairId = InteractableId,
			X = sitPosition.position.x,
			Y = sitPosition.position.y,
			Z = sitPosition.position.z,
			RotY = sitPosition.rotation.eulerAngles.y
		};

		// Sent before the base marks the interaction active.
		FloorConnection.Instance.SendData(nameof(Metaverse.PlayerSit), data);

		base.OnInteractionStart();
	}

	public override bool OnInteractionEnd()
	{
		if (!base.OnInteractionEnd())
		{
			return false;
		}

		// Standing up is announced as an idle move to the stand position with its yaw.
		var data = new Metaverse.PlayerMove
		{
			X = standPosition.position.x,
			Y = standPosition.position.y,
			Z = standPosition.position.z,
			RotY = standPosition.rotation.eulerAngles.y,
			Status = Metaverse.PlayerStatus.Idle
		};

		FloorConnection.Instance.SendData(nameof(Metaverse.PlayerMove), data);

		return true;
	}

	// GIZMOS FOR THE SIT AND STAND POSITIONS + DIRECTION
	private void OnDrawGizmosSelected()
	{
		DrawPositionGizmo(sitPosition);
		DrawPositionGizmo(standPosition);
	}

	private void DrawPositionGizmo(Transform position)
	{
		if (position == null)
		{
			return;
		}

		Gizmos.color = Color.blue;
		Gizmos.DrawWireSphere(position.position, 0.2f); // Point
		Vector3 dir = position.forward; // Direction Arrow
		Gizmos.DrawLine(position.position, position.position + dir.normalized);
	}
}
