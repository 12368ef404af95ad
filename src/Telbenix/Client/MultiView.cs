/*
 * Shows every remote user as a MultiViewUserItem in a scrollable grid and passes connection and
 * track callbacks to the matching item, found by user id. Show rebuilds the list from the
 * service's current users by replaying the callbacks the service would send, so the items end up
 * in the same state as if they had been there from the start. _userItems holds the items in
 * display order and is re-sorted by the saved sorting type whenever a user joins. Double clicks on
 * any item go to the callback given to Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    public sealed class MultiView : SerializedMonoBehaviour
    {
        [OdinSerialize] private readonly MultiViewUserItem _userItemPrefab;
        [OdinSerialize] private readonly ScrollRect _userScrollRect;
        [OdinSerialize] private readonly GridLayoutGroup _userGridLayoutGroup;

        [Inject] private readonly IObjectResolver _objectResolver;
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

        /// <summary>
        /// Items in the order they appear in the grid; lookups by user id take the first match.
        /// </summary>
        private readonly List<MultiViewUserItem> _userItems = new List<MultiViewUserItem>();
        /// <summary>
        /// Each item's handler reads this field when clicked, so it can be replaced or cleared
        /// without touching the items.
        /// </summary>
        private Action<MultiViewUserItem> _onDoubleClicked;

        public bool IsShow() => gameObject.activeSelf;

        public void Show(
            SplitScreenType splitScreenType,
            Action<MultiViewUserItem> onDoubleClicked)
        {
            // Starts from an empty list, so items from an earlier Show are not duplicated.
            RemoveUserItems();

            foreach (var remoteUser in _clientVRViewerLiveKitService.RemoteUsers)
            {
                // Replay order matters. The join creates the item, the video subscription and
                // texture then apply to it, and a user with no Participant is finally marked as
                // left without being removed.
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

                if (remoteUser.Participant == null)
                {
                    OnUserLeft((remoteUser, false));
                }
            }

            _userGridLayoutGroup.constraintCount = SplitScreen.ConvertSplitScreenTypeToConstraintCount(splitScreenType);

            gameObject.SetActive(true);
            // Assigned after the items exist; their handlers read this field at click time, so
            // they still reach it.
            _onDoubleClicked = onDoubleClicked;
        }

        public void Hide()
        {
            _onDoubleClicked = null;

            gameObject.SetActive(false);
            // Items are destroyed on hide, so the next Show rebuilds them from the service's
            // current state.
            RemoveUserItems();
        }

        private MultiViewUserItem AddUserItem()
        {
            var userItem = UnityEngine
                .Object
                .Instantiate(_userItemPrefab.gameObject, _userScrollRect.content)
                .GetComponent<MultiViewUserItem>();

            // Plain Instantiate does not go through the container, so the resolver fills the new
            // item's dependencies here.
            _objectResolver.Inject(userItem);

            userItem.OnDoubleClicked += _userItem =>
            {
                _onDoubleClicked?.Invoke(_userItem);
            };

            // Activated explicitly, so the item shows even if the prefab asset is saved inactive.
            userItem.gameObject.SetActive(true);

            _userItems.Add(userItem);

            return userItem;
        }

        private void RemoveUserItem(string userId)
        {
            // Only the first item with this id is removed; an unknown id is ignored.
            var removeItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, userId));

            if (removeItem == null)
            {
                return;
            }

            _userItems.Remove(removeItem);
            // Unity destroys the object at the end of the frame, but it is already out of the
            // list, so lookups made later in this frame skip it.
            Destroy(removeItem.gameObject);
        }

        private void RemoveUserItems()
        {
            _userItems.ForEach(_item => { Destroy(_item.gameObject); });
            _userItems.Clear();
        }

        /// <summary>
        /// Any sorting type other than the two handled leaves the order unchanged.
        /// </summary>
        private void SortUserItems(SortingType sortingType)
        {
            switch (sortingType)
            {
                case SortingType.JOINED_TIME:
                {
                    // Earliest join first, by JoinedAt; List.Sort is not stable, so items with
                    // equal times may swap places.
                    _userItems.Sort((_userItem1, _userItem2) => _userItem1.JoinedAt.CompareTo(_userItem2.JoinedAt));

                    // Sorting the list alone moves nothing on screen, because the grid lays out
                    // children in hierarchy order; each sibling index is set to the item's new
                    // list position.
                    for (var i = 0; i < _userItems.Count; i++)
                    {
                        _userItems[i].transform.SetSiblingIndex(i);
                    }

                    break;
                }

                case SortingType.NAME_ASC:
                {
                    // Ascending by Name, using the culture-sensitive string.CompareTo.
                    _userItems.Sort((_userItem1, _userItem2) => _userItem1.Name.CompareTo(_userItem2.Name));

                    for (var i = 0; i < _userItems.Count; i++)
                    {
                        _userItems[i].transform.SetSiblingIndex(i);
                    }

                    break;
                }
            }
        }

        public void OnSplitScreenTypeChanged(SplitScreenType splitScreenType)
        {
            // Only the column count changes; the items stay as they are.
            _userGridLayoutGroup.constraintCount = SplitScreen.ConvertSplitScreenTypeToConstraintCount(splitScreenType);
        }

        public void OnSortingTypeChanged(SortingType sortingType)
        {
            SortUserItems(sortingType);
        }

        /// <summary>
        /// Turning on keeps the selected items, clears their selection and hides the rest. Turning
        /// off shows the hidden items unselected and marks every item that stayed visible as
        /// selected. An on then off pair therefore restores the earlier selection if nothing
        /// changed in between.
        /// </summary>
        public void OnCollectViewToggleValueChanged(bool isOn)
        {
            if (isOn)
            {
                _userItems.ForEach(_item => {
                    if (_item.Selected)
                        _item.Selected = false;
                    else
                        _item.gameObject.SetActive(false);
                });
            }
            else
            {
                _userItems.ForEach(_item => {
                    if (!_item.gameObject.activeSelf)
                    {
                        _item.gameObject.SetActive(true);
                        _item.Selected = false;
                    }
                    else
                        _item.Selected = true;
                });
            }
        }

        /// <summary>
        /// A rejoining user keeps their existing item, and a new user gets one. The list is
        /// re-sorted with the saved sorting type after every join, so a newcomer takes its place in
        /// order.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser RemoteUser, bool IsRejoined) remoteUser_isRejoined)
        {
            var userItem = _userItems.FirstOrDefault(
                _userItem => string.Equals(_userItem.UserId, remoteUser_isRejoined.RemoteUser.Id)
            );

            if (userItem == null)
            {
                userItem = AddUserItem();
            }

            userItem.OnUserJoined(remoteUser_isRejoined);

            SortUserItems(_rootSavedDataRepository.GetSavedData().displayInfo.sortingType);
        }

        /// <summary>
        /// A user who left but was not destroyed keeps their item, which shows the left state; a
        /// destroyed user's item is removed after it has handled the event.
        /// </summary>
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser RemoteUser, bool IsDestroyed) remoteUser_isDestroyed)
        {
            var userItem = _userItems.FirstOrDefault(
                _userItem => string.Equals(_userItem.UserId, remoteUser_isDestroyed.RemoteUser.Id)
            );
            if (userItem == null)
                return;

            userItem.OnUserLeft(remoteUser_isDestroyed);
            if (remoteUser_isDestroyed.IsDestroyed)
            {
                RemoveUserItem(remoteUser_isDestroyed.RemoteUser.Id);
            }
        }

        /// <summary>
        /// This and the remaining track handlers pass the event to the user's item and ignore users
        /// without one.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
                return;

            userItem.OnVideoTrackSubscribed(remoteUser);
        }

        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser RemoteUser, UnityEngine.Texture) _remoteUser_texture)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, _remoteUser_texture.RemoteUser.Id));
            if (userItem == null)
                return;

            userItem.OnVideoTrackTextureReceived(_remoteUser_texture);
        }

        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
                return;

            userItem.OnVideoTrackUnsubscribed(remoteUser);
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
                return;

            userItem.OnAudioTrackSubscribed(remoteUser);
        }

        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            var userItem = _userItems.FirstOrDefault(_userItem => string.Equals(_userItem.UserId, remoteUser.Id));
            if (userItem == null)
                return;

            userItem.OnAudioTrackUnsubscribed(remoteUser);
        }
    }
}
