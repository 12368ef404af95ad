/*
 * Shows a sprite for one participant's connection quality. While enabled it listens to the room
 * connection's quality events and ignores those for any participant other than the one held by
 * userIdBase. It then sets the Image to the sprite mapped to that quality.
 */
using LiveKit;
using LiveKit.Proto;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One inspector row that pairs a quality level with the sprite to show for it.
/// </summary>
[System.Serializable]
public class ConnectionQualitySprite
{
    [SerializeField] private ConnectionQuality connectionQuality;
    [SerializeField] private Sprite connectionQualitySprite;

    public ConnectionQuality ConnectionQuality => connectionQuality;
    public Sprite ConnectionQualitySpriteData => connectionQualitySprite;
}

[RequireComponent(typeof(Image))]
public class ConnectionQualityUI : MonoBehaviour
{
    [SerializeField] UserIdBase userIdBase;
    [SerializeField] private List<ConnectionQualitySprite> connectionQualitySprite;

    Image image;

    void Awake()
    {
        image = GetComponent<Image>();
    }

    void OnEnable()
    {
        RoomConnection.Instance.OnConnectionQualityChanged += HandleConnectionQualityChanged;
    }

    void OnDisable()
    {
        if (!RoomConnection.Instance) return;

        RoomConnection.Instance.OnConnectionQualityChanged -= HandleConnectionQualityChanged;
    }

    void HandleConnectionQualityChanged(ConnectionQuality quality, Participant participant)
    {
        // Quality events for other participants are dropped by comparing identities.
        if (participant.Identity != userIdBase.Participant.Identity) return;

        // The first matching entry sets the sprite and returns. If no entry matches, the sprite
        // ends up null. An empty list leaves the sprite unchanged.
        foreach (var cqs in connectionQualitySprite)
        {
            if (cqs.ConnectionQuality == quality)
            {
                image.sprite = cqs.ConnectionQualitySpriteData;
                return;
            }
            else
            {
                image.sprite = null;
            }
        }
    }
}
