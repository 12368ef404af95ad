/*
 * Maintains a row of user tiles inside a scroll view, one per remote user of the LiveKit service,
 * keyed by user id. Initialize rebuilds the row from the service's current users by replaying the
 * same join, track and leave handlers that live events use. Those handlers find the tile by id and
 * forward to it, ignoring ids that have no tile. The selection callback wired in AddUserItem
 * clears the other tiles' highlights when one is selected and hands the selection to a neighbour
 * when one is deselected. After each join, leave or rebuild, the first tile is selected if none
 * is, and tiles are ordered by the saved sorting type.
 */
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;
using static Telbenix.Client.ClientVRViewerLiveKitService;

namespace Telbenix.Client
{
  public sealed class SingleViewUsers : SerializedMonoBehaviour
  {
    [OdinSerialize] private readonly SingleViewUserItem _userItemPrefab;
    [OdinSerialize] private readonly ScrollRect _userScrollRect;

    [Inject] private readonly IObjectResolver _objectResolver;
    [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
    [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

    private readonly List<SingleViewUserItem> _userItems = new List<SingleViewUserItem>();

    public System.Action<SingleViewUserItem,bool> OnSelected;

    public void Initialize()
    {
      // Destroys any tiles from an earlier build, so the replay below starts from an empty list.
      RemoveUserItems();

      foreach (var remoteUser in _clientVRViewerLiveKitService.RemoteUsers)
      {
        OnUserJoined((remoteUser, false));

        if (remoteUser.VideoStream != null)
        {
          OnVideoTrackSubscribed(remoteUser);

          if (remoteUser.VideoStream.Texture != null)
          {
            OnVideoTrackTextureReceived((remoteUser, remoteUser.VideoStream.Texture));
          }
        }

        if (remoteUser.AudioStream != null)
        {
          OnAudioTrackSubscribed(remoteUser);
        }

        // A user with no Participant is kept as a left tile rather than removed, because
        // IsDestroyed is passed as false.
        if (remoteUser.Participant == null)
        {
          OnUserLeft((remoteUser, false));
        }
      }

      UpdateFirstSelectedUser();
    }

    public void Clear()
    {
      // Drops the external listener together with the tiles, so a later Initialize needs
      // OnSelected assigned again to report selections.
      OnSelected = null;
      RemoveUserItems();
    }

    private SingleViewUserItem AddUserItem()
    {
      var newUserItem = Instantiate(_userItemPrefab.gameObject, _userScrollRect.content).GetComponent<SingleViewUserItem>();
      _objectResolver.Inject(newUserItem);
      newUserItem.OnSelected += (_selectedItem,_isSelected)=>
      {
        if (_isSelected)
        {
          // Other tiles are unhighlighted without events, so clearing them does not re-enter this
          // handler or trigger the neighbour logic below.
          _userItems.Where(_userItem => _userItem != _selectedItem).ForEach(_item => _item.SetSelectWithoutEvent(false));
          // A tile hidden by the collect view is shown once the selection moves to it.
          _selectedItem.gameObject.SetActive(true);
          OnSelected(_selectedItem,true);
        }
        else
        {
          // The deselected tile's position picks a neighbour, and the next tile wins over the
          // previous one. Deselecting index 2 of 5 selects index 3, and deselecting index 4 of 5
          // also selects index 3. The neighbour's own selection event then reports to OnSelected.
          var selectedIndex = _userItems.FindIndex(_userItem => _userItem == _selectedItem);
          if (selectedIndex is -1)
          {
            OnSelected?.Invoke(_selectedItem, false);
            return;
          }
          
          // Find the next selected item
          if ((selectedIndex + 1) < _userItems.Count)
          {
            _userItems[selectedIndex + 1].Selected = true;
          }
          // Find the previous selected item
          else if ((selectedIndex - 1) >= 0)
          {
            _userItems[selectedIndex - 1].Selected = true;
          }
          // No neighbour is left to take the selection, so the deselect is reported.
          else
          {
            OnSelected?.Invoke(_selectedItem, false);
          }
        }
      };
      
      newUserItem.gameObject.SetActive(true);
      _userItems.Add(newUserItem);
      return newUserItem;
    }

    private void RemoveUserItem(string userId)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, userId));

      if (userItem == null)
      {
        return;
      }
      
      // Deselecting while the tile is still in the list lets the selection handler find its index
      // and move the highlight to a neighbour before removal.
      if (userItem.Selected)
      {
        userItem.Selected = false;
      }
      
      _userItems.Remove(userItem);
      Destroy(userItem.gameObject);
    }

    private void RemoveUserItems()
    {
      // Destroy takes effect later in the frame, so the list is cleared at once to keep lookups
      // away from tiles that are being destroyed.
      _userItems.ForEach(_item => Destroy(_item.gameObject));
      _userItems.Clear();
    }

    private void UpdateFirstSelectedUser()
    {
      // The first tile is selected only when none is selected, so an existing choice survives
      // joins and leaves.
      if (_userItems.FirstOrDefault(_userItem=>_userItem.Selected) != null)
      {
        return;
      }
      
      var userItem = _userItems.FirstOrDefault();
      if (userItem != null)
      {
        userItem.Selected = true;
      }
    }

    private void SortUserItems(SortingType sortingType)
    {
      if (sortingType is SortingType.JOINED_TIME)
      {
        // Orders by earliest join first. Each tile's position in the list is then copied to its
        // sibling index, so the layout shows the same order.
        _userItems.Sort((_userItem1, _userItem2) => _userItem1.JoinedAt.CompareTo(_userItem2.JoinedAt));
        
        for (int i = 0; i < _userItems.Count; i++)
        {
          _userItems[i].transform.SetSiblingIndex(i);
        }
      }
      else if (sortingType is SortingType.NAME_ASC)
      {
        // This uses string.CompareTo, which compares by the current culture. Sorting types other
        // than these two leave the order unchanged.
        _userItems.Sort((_userItem1, _userItem2) => _userItem1.Name.CompareTo(_userItem2.Name));
        
        for (int i = 0; i < _userItems.Count; i++)
        {
          _userItems[i].transform.SetSiblingIndex(i);
        }
      }
    }

    public void OnSortingTypeChanged(SortingType sortingType)
    {
      SortUserItems(sortingType);
    }

    public void OnCollectViewToggleValueChanged(bool isOn)
    {
      if (isOn)
      {
        // Only the highlight decides visibility here. Selecting a hidden tile later re-activates
        // it in the selection handler.
        _userItems.ForEach(_item =>
        {
          if (!_item.Selected)
          {
            _item.gameObject.SetActive(false);
          }
        });
      }
      else
      {
        _userItems.ForEach(_item =>
        {
          if (!_item.gameObject.activeSelf)
          {
            _item.gameObject.SetActive(true);
          }
        });
      }
    }

    public void OnUserJoined((RemoteUser RemoteUser, bool IsRejoined) remoteUser_isRejoined)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isRejoined.RemoteUser.Id));
      if (userItem == null)
      {
        // A rejoin reuses the tile with the same id, so only a first join creates one.
        userItem = AddUserItem();
      }
      
      userItem.OnUserJoined(remoteUser_isRejoined);
      // Each join re-sorts by the saved sorting type, so the new tile lands in its place.
      SortUserItems(_rootSavedDataRepository.GetSavedData().displayInfo.sortingType);
      UpdateFirstSelectedUser();
    }

    public void OnUserLeft((RemoteUser RemoteUser, bool IsDestroyed) remoteUser_isDestroyed)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser_isDestroyed.RemoteUser.Id));
      
      if (userItem == null)
      {
        return;
      }
      
      // The tile's own leave handling deselects a destroyed user first, which moves the selection
      // to a neighbour, so RemoveUserItem then finds the tile unselected.
      userItem.OnUserLeft(remoteUser_isDestroyed);

      if (remoteUser_isDestroyed.IsDestroyed)
      {
        RemoveUserItem(remoteUser_isDestroyed.RemoteUser.Id);
      }
      
      UpdateFirstSelectedUser();
    }

    public void OnVideoTrackSubscribed(RemoteUser remoteUser)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));

      if (userItem == null)
      {
        return;
      }
      
      userItem.OnVideoTrackSubscribed(remoteUser);
    }

    public void OnVideoTrackTextureReceived((RemoteUser RemoteUser, Texture Texture) _remoteUser_texture)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, _remoteUser_texture.RemoteUser.Id));

      if (userItem == null)
      {
        return;
      }
      
      userItem.OnVideoTrackTextureReceived(_remoteUser_texture);
    }

    public void OnVideoTrackUnsubscribed(RemoteUser remoteUser)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));

      if (userItem == null)
      {
        return;
      }
      
      userItem.OnVideoTrackUnsubscribed(remoteUser);
    }

    public void OnAudioTrackSubscribed(RemoteUser remoteUser)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));

      if (userItem == null)
      {
        return;
      }
      
      userItem.OnAudioTrackSubscribed(remoteUser);
    }

    public void OnAudioTrackUnsubscribed(RemoteUser remoteUser)
    {
      var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));

      if (userItem == null)
      {
        return;
      }
      
      userItem.OnAudioTrackUnsubscribed(remoteUser);
    }
  }
}
