using Metaverse;
using TMPro;
using UnityEngine;

/// <summary>
/// Floats an emoji label over one remote player's character and follows it every frame; hidden
/// whenever the emoji is empty.
/// </summary>
public class EmojiTag : MonoBehaviour
{
	[SerializeField] private Vector3 offset = new Vector3(0, 0.5f, 0);
	[SerializeField] private bool offsetInTargetLocalSpace = true; 	
	[SerializeField] private TextMeshProUGUI emojiText;

	[SerializeField] private AutoLook autoLook; 	

	private Transform targetTransform;
	private MessageSubscription<PlayerState> emojiSubscription;

	public LiveKit.Participant Participant { get; private set; }

	private void Awake()
	{
		// We subscribe to all the emoji messages, and then filter by player ID.
		emojiSubscription = new MessageSubscription<PlayerState>(OnEmojiMessage, msg => msg.Id);

	}

	private void OnEnable()
	{
		// Paired with the unsubscribe in OnDisable, so a disabled tag receives no PlayerState
		// messages.
		FloorConnection.Instance.SubscribeMessage("PlayerState", emojiSubscription);
	}

	private void OnDisable()
	{
		// During scene teardown the connection singleton may already be destroyed; skipping avoids
		// touching it.
		if (!FloorConnection.Instance)
		{
			return;
		}

		FloorConnection.Instance.UnsubscribeMessage("PlayerState", emojiSubscription);
	}

	private void OnEmojiMessage(LiveKit.Room room, PlayerState state)
	{
		// Until SetParticipant has run there is no identity to match, so every message is ignored.
		if (string.IsNullOrEmpty(Participant.Identity))
		{
			return;
		}

		if (state.Id != Participant.Identity)
		{
			return;
		}

		SetEmoji(state.Emoji);
	}

	/// <summary>
	/// This helper method expects a valid LiveKit participant.
	/// </summary>
	public void SetParticipant(LiveKit.Participant participant)
	{
		Participant = participant;
	}

	public void SetEmoji(string emoji)
	{
		bool isVisible = !string.IsNullOrEmpty(emoji);

		if (emojiText != null)
		{
			emojiText.text = isVisible ? emoji : string.Empty;
			emojiText.gameObject.SetActive(isVisible);
		}

		// Toggled only on change to avoid redundant activation calls each message; AutoLook is optional.
		if (autoLook != null && autoLook.gameObject.activeSelf != isVisible)
		{
			autoLook.gameObject.SetActive(isVisible);
		}

		// If showing, update position immediately to prevent lag
		if (isVisible)
		{
			UpdatePositionImmediate();
		}
	}

	public void SetTarget(Transform target)
	{
		targetTransform = target;

		// Configure AutoLook if available
		if (autoLook != null)
		{
			autoLook.SetTarget(targetTransform);
		}

		UpdatePositionImmediate();
	}

	private void LateUpdate()
	{
		// Runs after movement in Update so the tag reflects the character's final position this
		// frame.
		UpdatePositionImmediate();
	}

	private void UpdatePositionImmediate()
	{
		if (targetTransform == null)
		{
			return;
		}

		// Calculate offset direction
		Vector3 finalOffset = offsetInTargetLocalSpace ? targetTransform.TransformVector(offset) : offset;
		
		transform.position = targetTransform.position + finalOffset;
	}
}
