/*
 * Gives each player spawned by PlayerFactory its own emoji tag that follows the character, and
 * destroys the tag when that player is removed.
 */
using System.Collections.Generic;
using UnityEngine;

public class EmojiTagFactory : MonoBehaviour
{
    [SerializeField] private EmojiTag emojiTagPrefab;

	private readonly List<EmojiTag> emojiTags = new List<EmojiTag>();

	private void OnEnable()
	{
		PlayerFactory.OnPlayerSpawned += HandlePlayerSpawned;
		PlayerFactory.OnPlayerRemoved += HandlePlayerRemoved;
	}

	private void OnDisable()
	{
		PlayerFactory.OnPlayerSpawned -= HandlePlayerSpawned;
		PlayerFactory.OnPlayerRemoved -= HandlePlayerRemoved;
	}

	private void HandlePlayerSpawned(LiveKit.Participant participant, CharacterBase character)
	{
		EmojiTag tag = Instantiate(emojiTagPrefab, Vector3.zero, Quaternion.identity);
		tag.SetParticipant(participant);
		tag.SetTarget(character.transform);
		// An empty emoji starts the tag hidden until a message arrives.
		tag.SetEmoji(string.Empty);
		emojiTags.Add(tag);
	}

	private void HandlePlayerRemoved(LiveKit.Participant participant, CharacterBase character)
	{
		// Matches on identity string, so the first tag with that identity is removed; an unknown
		// player is ignored.
		var emojiTag = emojiTags.Find(tag => tag.Participant.Identity == participant.Identity);
		if (emojiTag == null)
		{
			return;
		}

		emojiTags.Remove(emojiTag);
		Destroy(emojiTag.gameObject);
	}
}
