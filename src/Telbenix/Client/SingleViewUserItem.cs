/*
 * Renders one remote user as a selectable tile with a video surface, a name label, overlays for
 * the unpublished and left states, and a highlight that marks selection. The owning list forwards
 * connection events to the On methods. A join resets the tile to the unpublished state, a video
 * subscribe clears the overlays, each received texture is drawn with its aspect and orientation,
 * and an unsubscribe or leave clears the picture again. Selection changes made through Selected,
 * including a pointer click, are reported through OnSelected.
 */
using System;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Telbenix.Client.ClientVRViewerLiveKitService;
using Rect = UnityEngine.Rect;

namespace Telbenix.Client
{
  public sealed class SingleViewUserItem : SerializedMonoBehaviour, IPointerClickHandler
  {
    [OdinSerialize] private readonly Image _unpublishedImg;
    [OdinSerialize] private readonly Image _leavedImg;
    [OdinSerialize] private readonly RawImage _subscribedUserScreenRawImg;
    [OdinSerialize] private readonly AspectRatioFitter _subscribedUserScreenAspectRatioFitter;
    [OdinSerialize] private readonly TMP_Text _userNameText;
    [OdinSerialize] private readonly Image _selectedImg;

    /// <summary>
    /// This stays MinValue until the first join, so a tile that has not joined yet sorts first when
    /// the list orders by join time.
    /// </summary>
    private DateTime _joinedAt = DateTime.MinValue;
    private string _userId = string.Empty;
    private string _name = string.Empty;

    public Action<SingleViewUserItem, bool> OnSelected;

    public DateTime JoinedAt => _joinedAt;

    public string UserId => _userId;

    public string Name => _name;

    public bool Selected
    {
      get => _selectedImg.gameObject.activeSelf;
      set
      {
        // Raises OnSelected only on an actual change, so assigning the current value again fires
        // no event.
        if (value && !Selected || !value && Selected)
        {
          _selectedImg.gameObject.SetActive(value);
          OnSelected?.Invoke(this,value);
        }
      }
    }

    /// <summary>
    /// Changes the highlight without raising OnSelected, so the list can clear other tiles without
    /// re-entering its own handler.
    /// </summary>
    public void SetSelectWithoutEvent(bool isSelected) { _selectedImg.gameObject.SetActive(isSelected); }

    /// <summary>
    /// Clicking a tile that is already selected changes nothing, because the Selected setter
    /// ignores an unchanged value.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData) { Selected = true; }

    public void OnUserJoined((RemoteUser RemoteUser, bool IsRejoined) remoteUser_isRejoined)
    {
      // The tile starts in the unpublished state with no picture. The highlight is cleared
      // directly, so a rejoin raises no OnSelected.
      _unpublishedImg.gameObject.SetActive(true);
      _leavedImg.gameObject.SetActive(false);
      _joinedAt = remoteUser_isRejoined.RemoteUser.JoinedAt;
      _userId = remoteUser_isRejoined.RemoteUser.Id;
      _name = remoteUser_isRejoined.RemoteUser.Name;
      _subscribedUserScreenRawImg.texture = null;
      _subscribedUserScreenRawImg.color = Color.clear;
      _userNameText.text = remoteUser_isRejoined.RemoteUser.Name;
      _selectedImg.gameObject.SetActive(false);
    }

    public void OnUserLeft((RemoteUser RemoteUser, bool IsDestroyed) remoteUser_isDestroyed)
    {
      _unpublishedImg.gameObject.SetActive(false);
      // A destroyed user shows neither overlay and loses its name. A user who only left keeps the
      // name and gets the left overlay.
      _leavedImg.gameObject.SetActive(!remoteUser_isDestroyed.IsDestroyed);
      _userNameText.text = remoteUser_isDestroyed.IsDestroyed ? string.Empty : remoteUser_isDestroyed.RemoteUser.Name;
      _subscribedUserScreenRawImg.texture = null;
      _subscribedUserScreenRawImg.color = Color.clear;
      // For a destroyed user this sets false and, if the tile was selected, raises
      // OnSelected(this, false). Otherwise it reassigns the current value and raises nothing.
      Selected = !remoteUser_isDestroyed.IsDestroyed && Selected;
    }

    public void OnVideoTrackSubscribed(RemoteUser remoteUser)
    {
      _unpublishedImg.gameObject.SetActive(false);
      _leavedImg.gameObject.SetActive(false);
    }

    public void OnVideoTrackTextureReceived((RemoteUser RemoteUser, Texture Texture) remoteUser_texture)
    {
      _subscribedUserScreenRawImg.texture = remoteUser_texture.Texture;
      // A null texture leaves the image transparent instead of drawing a white block.
      _subscribedUserScreenRawImg.color = remoteUser_texture.Texture == null ? Color.clear : Color.white;

      if (_subscribedUserScreenRawImg.texture != null)
      {
        // A sender whose deviceModel attribute equals quest, in any letter case, fills the parent
        // and crops the overflow. Any other sender fits inside the parent with bars.
        _subscribedUserScreenAspectRatioFitter.aspectMode = string.Equals(remoteUser_texture.RemoteUser.GetAttributeValue("deviceModel"), "quest", StringComparison.OrdinalIgnoreCase) ? AspectRatioFitter.AspectMode.EnvelopeParent : AspectRatioFitter.AspectMode.FitInParent;
        // The ratio is width over height as floats, so 1920 by 1080 gives about 1.78.
        _subscribedUserScreenAspectRatioFitter.aspectRatio = ((float)_subscribedUserScreenRawImg.texture.width) / _subscribedUserScreenRawImg.texture.height;
        // Without a VideoFrame, the same flip on both axes used for rotation 0 is applied.
        _subscribedUserScreenRawImg.uvRect = remoteUser_texture.RemoteUser.VideoFrame != null ? ToUVRect(remoteUser_texture.RemoteUser.VideoFrame.Rotation) : new Rect(1, 1, -1, -1);
      }
    }

    public void OnVideoTrackUnsubscribed(RemoteUser remoteUser)
    {
      _unpublishedImg.gameObject.SetActive(true);
      _leavedImg.gameObject.SetActive(false);
      _subscribedUserScreenRawImg.texture = null;
      _subscribedUserScreenRawImg.color = Color.clear;
    }

    public void OnAudioTrackSubscribed(RemoteUser remoteUser) { }

    public void OnAudioTrackUnsubscribed(RemoteUser remoteUser) { }

    /// <summary>
    /// A UV rect with a negative width or height samples the texture backwards. Rect(1,1,-1,-1)
    /// flips both axes, Rect(1,0,-1,1) flips only horizontally, and Rect(0,0,1,1) leaves the image
    /// as is. Rotations 0 and 270 and any unlisted value share the flip on both axes.
    /// </summary>
    internal static Rect ToUVRect(VideoRotation rotation)
    {
      switch (rotation)
      {
        case VideoRotation._0:
          return new Rect(1, 1, -1, -1);
        case VideoRotation._90:
          return new Rect(0, 0, 1, 1);
        case VideoRotation._180:
          return new Rect(1, 0, -1, 1);
        case VideoRotation._270:
          return new Rect(1, 1, -1, -1);
        default:
          return new Rect(1, 1, -1, -1);
      }
    }
  }
}
