/*
 * Runs a single-view panel that pairs a user list with one enlarged selected-user panel. Show
 * wires list selections to the panel and initializes the list before activating; Hide deactivates
 * and then clears both. Every LiveKit event is passed to the list first and then to the panel,
 * which ignores events for users other than the selected one.
 */
using Cysharp.Threading.Tasks;
using LiveKit;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using VContainer;
using RemoteUser = Telbenix.Client.ClientVRViewerLiveKitService.RemoteUser;

namespace Telbenix.Client
{
    public sealed class SingleView : SerializedMonoBehaviour
    {
        [OdinSerialize] private readonly SingleViewUsers users = null;
        [OdinSerialize] private readonly SingleViewSelectedUser selectedUser = null;

        #region Variables

        #endregion

        #region External Properties

        public bool IsShow()
        {
            // Reports the object's own active flag, not whether it is active in the hierarchy.
            return gameObject.activeSelf;
        }

        public void Show()
        {
            // Each Show adds another handler. Only selections are forwarded, so deselecting an
            // item leaves the panel showing that user.
            users.OnSelected += (_selectedUserItem, _isSelected) =>
            {
                if (_isSelected)
                {
                    selectedUser.SelectUser(_selectedUserItem.UserId);
                }
            };

            // The handler is attached before Initialize, so any selection raised during it also
            // reaches the panel.
            users.Initialize();

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            // The panel is deactivated before the clearing, so the clearing happens off screen.
            gameObject.SetActive(false);

            selectedUser.Clear();
            users.Clear();
        }

        public void OnSortingTypeChanged(Root.SortingType sortingType)
        {
            users.OnSortingTypeChanged(sortingType);
        }

        public void OnCollectViewToggleValueChanged(bool isOn)
        {
            users.OnCollectViewToggleValueChanged(isOn);
        }

        public void OnUserJoined((RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            users.OnUserJoined(remoteUser_isRejoined);
            selectedUser.OnUserJoined(remoteUser_isRejoined);
        }

        public void OnUserLeft((RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            users.OnUserLeft(remoteUser_isDestroyed);
            selectedUser.OnUserLeft(remoteUser_isDestroyed);
        }

        public void OnVideoTrackSubscribed(RemoteUser remoteUser)
        {
            users.OnVideoTrackSubscribed(remoteUser);
            selectedUser.OnVideoTrackSubscribed(remoteUser);
        }

        public void OnVideoTrackTextureReceived((RemoteUser remoteUser, Texture texture) remoteUser_texture)
        {
            users.OnVideoTrackTextureReceived(remoteUser_texture);
            selectedUser.OnVideoTrackTextureReceived(remoteUser_texture);
        }

        public void OnVideoTrackUnsubscribed(RemoteUser remoteUser)
        {
            users.OnVideoTrackUnsubscribed(remoteUser);
            selectedUser.OnVideoTrackUnsubscribed(remoteUser);
        }

        public void OnAudioTrackSubscribed(RemoteUser remoteUser)
        {
            users.OnAudioTrackSubscribed(remoteUser);
            selectedUser.OnAudioTrackSubscribed(remoteUser);
        }

        public void OnAudioTrackUnsubscribed(RemoteUser remoteUser)
        {
            users.OnAudioTrackUnsubscribed(remoteUser);
            selectedUser.OnAudioTrackUnsubscribed(remoteUser);
        }

        #endregion

        #region Unity Methods

        #endregion
    }
}
