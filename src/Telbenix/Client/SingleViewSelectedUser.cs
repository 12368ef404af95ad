/*
 * Shows one selected remote user's video large, with placeholder images for unpublished or left
 * states and a pair of voice buttons. An empty _userId means nothing is selected. SelectUser
 * stores an id only if the service currently lists that user, and every event handler returns
 * early unless the event's user id matches. LateUpdate reads the user's mute state each frame to
 * choose the visible voice button, using a countdown armed by a press on the panel.
 */
using System.Linq;
using LiveKit;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;
using RemoteUser = Telbenix.Client.ClientVRViewerLiveKitService.RemoteUser;

namespace Telbenix.Client
{
    public sealed class SingleViewSelectedUser : SerializedMonoBehaviour, IPointerDownHandler
    {
        #region Variables

        /// <summary>
        /// Shown while the selected user is present but has no video.
        /// </summary>
        [OdinSerialize] private readonly Image _unpublishedImg;
        [OdinSerialize] private readonly Image _leavedImg;
        [OdinSerialize] private readonly RawImage _selectedUserScreenRawImage;
        [OdinSerialize] private readonly AspectRatioFitter _selectedUserScreenAspectRatioFitter;
        [OdinSerialize] private readonly Button _voiceOffBtn = null;
        [OdinSerialize] private readonly Button _voiceOnBtn = null;

        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService = null;
        /// <summary>
        /// Empty means no selection; UnselectUser is the only method that resets it.
        /// </summary>
        private string _userId = string.Empty;
        private readonly float MAX_VOICE_SHOW_TIME = 5f;
        /// <summary>
        /// Seconds left to show the voice-off button while the user is muted; a negative value
        /// hides it.
        /// </summary>
        private float _voiceShowTime = -1;

        #endregion

        #region External Properties

        public string UserId => _userId;

        /// <summary>
        /// Always clears the previous selection first, so an id that is not listed leaves nothing
        /// selected.
        /// </summary>
        public void SelectUser(string userId)
        {
            UnselectUser();

            var _remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault((_remoteUser) =>
                string.Equals(_remoteUser.Id, userId));

            if (_remoteUser == null)
            {
                return;
            }

            _userId = userId;

            // The id is set before this call so the handler's id check passes. A user with no
            // video stream passes null, which blanks the image. The unpublished image stays
            // hidden, because UnselectUser turned it off.
            OnVideoTrackTextureReceived((_remoteUser, _remoteUser.VideoStream?.Texture));
        }

        public void UnselectUser()
        {
            _userId = string.Empty;

            // Hides every overlay and button, so an empty panel shows nothing.
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);

            _selectedUserScreenRawImage.texture = null;
            _selectedUserScreenRawImage.color = Color.clear;

            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);
        }

        public void Clear()
        {
            UnselectUser();
        }

        /// <summary>
        /// A press on the panel with a user selected shows the voice-off button for 5 s, if that
        /// user is muted.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(UserId))
                return;

            _voiceShowTime = MAX_VOICE_SHOW_TIME;
        }

        /// <summary>
        /// Makes the selected user the only one heard by unmuting it and muting every other remote
        /// user, and ends the countdown. LateUpdate resets the buttons from IsAudioMuted the next
        /// frame.
        /// </summary>
        public void OnVoiceOffBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, UserId))
                {
                    _remoteUser.SetAudioMuted(false);
                }
                else
                {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = -1;

            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Mutes only the selected user and restarts the 5 s window, so the user can be unmuted
        /// again.
        /// </summary>
        public void OnVoiceOnBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, UserId))
                {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = MAX_VOICE_SHOW_TIME;

            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        public void OnUserJoined((RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            // Ignores joins of other users. On a match, it shows the unpublished image and
            // reapplies any texture the stream already has.
            if (string.Equals(UserId, remoteUser_isRejoined.remoteUser.Id) == false)
                return;

            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            OnVideoTrackTextureReceived((remoteUser_isRejoined.remoteUser,
                remoteUser_isRejoined.remoteUser.VideoStream?.Texture));
        }

        /// <summary>
        /// A user who only left stays selected behind the left image, so the rejoin handler still
        /// matches; a destroyed user is unselected.
        /// </summary>
        public void OnUserLeft((RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            if (string.Equals(UserId, remoteUser_isDestroyed.remoteUser.Id) == false)
                return;

            // For a user who only left, the left image replaces the video; for a destroyed user,
            // both placeholders go and UnselectUser clears the rest.
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(remoteUser_isDestroyed.isDestroyed == false);

            if (!remoteUser_isDestroyed.isDestroyed)
            {
                _selectedUserScreenRawImage.texture = null;
                _selectedUserScreenRawImage.color = Color.clear;
                return;
            }

            UnselectUser();
        }

        public void OnVideoTrackSubscribed(RemoteUser remoteUser)
        {
            // A new video track hides both placeholders; the frame itself arrives through
            // OnVideoTrackTextureReceived.
            if (string.Equals(UserId, remoteUser.Id) == false)
                return;

            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        public void OnVideoTrackTextureReceived((RemoteUser remoteUser, Texture texture) remoteUser_texture)
        {
            // Also called from SelectUser and OnUserJoined with the stream's current texture,
            // which may be null.
            if (string.Equals(UserId, remoteUser_texture.remoteUser.Id) == false)
                return;

            _selectedUserScreenRawImage.texture = remoteUser_texture.texture;
            _selectedUserScreenRawImage.color = remoteUser_texture.texture == null ? Color.clear : Color.white;

            if (_selectedUserScreenRawImage.texture != null)
            {
                // Quest feeds fill the area and crop; others fit inside it. The match ignores
                // case.
                _selectedUserScreenAspectRatioFitter.aspectMode = string.Equals(remoteUser_texture.remoteUser.GetAttributeValue("deviceModel"), "quest", System.StringComparison.OrdinalIgnoreCase) ? AspectRatioFitter.AspectMode.EnvelopeParent : AspectRatioFitter.AspectMode.FitInParent;
                // Width over height as floats; for example, 1280×720 gives about 1.78.
                _selectedUserScreenAspectRatioFitter.aspectRatio = (float)_selectedUserScreenRawImage.texture.width / _selectedUserScreenRawImage.texture.height;
                // Without a decoded frame, the same mirrored rect as rotation 0 is used.
                _selectedUserScreenRawImage.uvRect = remoteUser_texture.remoteUser.VideoFrame != null ? GetUvRect(remoteUser_texture.remoteUser.VideoFrame.Rotation) : new Rect(1, 1, -1, -1);
            }
        }

        public void OnVideoTrackUnsubscribed(RemoteUser remoteUser)
        {
            // The selection is kept, and the placeholder returns until a track is subscribed
            // again.
            if (string.Equals(UserId, remoteUser.Id) == false)
                return;

            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _selectedUserScreenRawImage.texture = null;
            _selectedUserScreenRawImage.color = Color.clear;
        }

        public void OnAudioTrackSubscribed(RemoteUser _)
        {
        }

        public void OnAudioTrackUnsubscribed(RemoteUser _)
        {
        }

        /// <summary>
        /// A negative width or height mirrors that axis. Rotation 90 is the only unmirrored case,
        /// 180 mirrors horizontally only, and 0, 270 and any other value mirror both axes.
        /// </summary>
        internal static Rect GetUvRect(VideoRotation rotation)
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

        #endregion


        #region Unity Methods

        private void Awake()
        {
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        private void LateUpdate()
        {
            // Looked up each frame so mute changes made elsewhere are reflected; if no listed user
            // has the id, both buttons hide.
            RemoteUser _remoteUser =
                _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault((_remoteUser) =>
                    string.Equals(_remoteUser.Id, UserId));

            if (_remoteUser == null)
            {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(false);
            }
            else
            {
                // An audible user always shows voice-on; a muted one shows voice-off only while
                // the countdown runs.
                if (_remoteUser.IsAudioMuted == false)
                {
                    _voiceOffBtn.gameObject.SetActive(false);
                    _voiceOnBtn.gameObject.SetActive(true);
                }
                else
                {
                    if (_voiceShowTime >= 0)
                    {
                        // Counts down in scaled seconds, so 5 lasts about 300 frames at 60 fps.
                        _voiceShowTime -= Time.deltaTime;
                        _voiceOffBtn.gameObject.SetActive(true);
                        _voiceOnBtn.gameObject.SetActive(false);
                    }
                    else
                    {
                        _voiceOffBtn.gameObject.SetActive(false);
                        _voiceOnBtn.gameObject.SetActive(false);
                    }
                }
            }
        }

        #endregion
    }
}
