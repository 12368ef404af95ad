/*
 * Drives one tile of a multi-user video grid. It mirrors a single remote user's join, leave and
 * video-track events into placeholder images, a name label and a video RawImage, and tells single
 * presses from double presses. None of the event methods checks the user id, so the caller must
 * send each tile only its own user's events. OnUserJoined stores the id that the voice buttons and
 * LateUpdate use to find the user in the LiveKit service's RemoteUsers. A single press toggles
 * selection and briefly reveals the voice control; a double press raises OnDoubleClicked.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;
using Object = UnityEngine.Object;
using RemoteUser = Telbenix.Client.ClientVRViewerLiveKitService.RemoteUser;

namespace Telbenix.Client
{
    public sealed class MultiViewUserItem : SerializedMonoBehaviour, IPointerDownHandler
    {
        #region Variables

        /// <summary>
        /// Window in seconds, used both to detect a second press and to delay the single-click
        /// action; 0.2 becomes a 200 ms delay below.
        /// </summary>
        private const float DOUBLE_CLICK_TIME = 0.2f;
        [OdinSerialize] private readonly Image _unpublishedImg = null;
        [OdinSerialize] private readonly Image _leavedImg = null;
        [OdinSerialize] private readonly RawImage _subscribedUserScreenRawImg = null;
        [OdinSerialize] private readonly AspectRatioFitter _subscribedUserScreenAspectRatioFitter = null;
        [OdinSerialize] private readonly TMP_Text _userNameText = null;
        [OdinSerialize] private readonly Button _voiceOffBtn = null;
        [OdinSerialize] private readonly Button _voiceOnBtn = null;
        [OdinSerialize] private readonly Image _selectedImg = null;
        /// <summary>
        /// Supplies RemoteUsers, which the voice buttons and LateUpdate search by id each time
        /// instead of holding on to a user object.
        /// </summary>
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService = null;

        private DateTime _joinedAt = DateTime.MinValue;
        /// <summary>
        /// Set only by OnUserJoined; the voice buttons and LateUpdate match remote users against
        /// it.
        /// </summary>
        private string _userId = string.Empty;
        private string _name = string.Empty;

        /// <summary>
        /// The pending single-click wait, or null when none is pending; each new first press
        /// replaces it.
        /// </summary>
        private CancellationTokenSource _clickCTS = null;
        /// <summary>
        /// Unscaled time of the last press that started a wait. It is reset to 0 after a double
        /// press, so a third quick press starts a new pair. Because it starts at 0, a press within
        /// the first 0.2 s of unscaled time counts as a second press.
        /// </summary>
        private float _lastClickTime = 0;

        private readonly float MAX_VOICE_SHOW_TIME = 5f;
        /// <summary>
        /// Seconds left to keep the voice-off button visible while the user is muted; any negative
        /// value hides it, and LateUpdate counts it down.
        /// </summary>
        private float _voiceShowTime = -1f;

        #endregion


        #region External Properties

        public DateTime JoinedAt => _joinedAt;
        public string UserId => _userId;
        public string Name => _name;

        /// <summary>
        /// Selection has no backing field: the state is whether the highlight image is active, so
        /// activating that object directly changes this value too.
        /// </summary>
        public bool Selected
        {
            get => _selectedImg.gameObject.activeSelf;
            set => _selectedImg.gameObject.SetActive(value);
        }

        #endregion


        #region Actions

        /// <summary>
        /// Public delegate field, not an event; invoked with this tile when a double press is
        /// detected.
        /// </summary>
        public Action<MultiViewUserItem> OnDoubleClicked;

        #endregion


        #region Private Methods

        /// <summary>
        /// Cancels any earlier pending wait, then waits 200 ms and applies the single click unless
        /// a second press cancels it first.
        /// </summary>
        private async UniTaskVoid WaitAndProcessSingleClick()
        {
            _clickCTS?.Cancel();
            _clickCTS = null;

            CancellationTokenSource currentClickCTS = new();
            _clickCTS = currentClickCTS;

            try
            {
                // With cancelImmediately false, the cancellation is picked up by the delay's own
                // checks. The resulting OperationCanceledException is swallowed below, so a
                // cancelled wait ends quietly.
                await UniTask.Delay(TimeSpan.FromMilliseconds(DOUBLE_CLICK_TIME * 1000),
                    cancellationToken: currentClickCTS.Token, cancelImmediately: false);

                OnSingleClick();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // A newer press may already have installed its own source, so the field is cleared
                // only if it still holds this call's source; this call's own source is always
                // disposed.
                if (ReferenceEquals(_clickCTS, currentClickCTS))
                {
                    _clickCTS = null;
                }

                currentClickCTS.Dispose();
            }
        }

        /// <summary>
        /// Example: a press at 3.00 s stores 3.00 and starts the wait. A press at 3.15 s gives 0.15
        /// ≤ 0.2, so the wait is cancelled and OnDoubleClick runs. A press at 3.25 s would instead
        /// give 0.25 and start a fresh wait.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            // Unscaled time, so changing timeScale does not alter what counts as a double press.
            float currentTime = Time.unscaledTime;

            if (currentTime - _lastClickTime <= DOUBLE_CLICK_TIME)
            {
                _clickCTS?.Cancel();
                _clickCTS = null;
                _lastClickTime = 0;
                OnDoubleClick();
            }
            else
            {
                _lastClickTime = currentTime;
                WaitAndProcessSingleClick().Forget();
            }
        }

        private void OnSingleClick()
        {
            // Toggling selection also arms the 5 s voice-control reveal that LateUpdate uses.
            Selected = !Selected;
            _voiceShowTime = MAX_VOICE_SHOW_TIME;
        }

        private void OnDoubleClick()
        {
            OnDoubleClicked?.Invoke(this);
        }

        /// <summary>
        /// Unmutes this tile's user and mutes every other remote user, so only this user is heard,
        /// and ends the countdown. LateUpdate recomputes both buttons the next frame from
        /// IsAudioMuted, overriding the states set here.
        /// </summary>
        public void OnVoiceOffBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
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
        /// Mutes only this tile's user and leaves the others as they were. It restarts the 5 s
        /// window so the voice-off button stays reachable while the user is muted.
        /// </summary>
        public void OnVoiceOnBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach((_remoteUser) =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
                {
                    _remoteUser.SetAudioMuted(true);
                }
            });

            _voiceShowTime = MAX_VOICE_SHOW_TIME;

            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Resets the tile for a new or returning user. It shows the unpublished placeholder until
        /// a video track arrives, blanks the video image and clears the selection.
        /// </summary>
        public void OnUserJoined((RemoteUser remoteUser, bool isRejoined) remoteUser_isRejoined)
        {
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _joinedAt = remoteUser_isRejoined.remoteUser.JoinedAt;
            _userId = remoteUser_isRejoined.remoteUser.Id;
            _name = remoteUser_isRejoined.remoteUser.Name;

            _subscribedUserScreenRawImg.texture = null;
            // A clear color hides the RawImage completely while it has no texture.
            _subscribedUserScreenRawImg.color = Color.clear;

            _userNameText.text = remoteUser_isRejoined.remoteUser.Name;

            _selectedImg.gameObject.SetActive(false);
        }

        /// <summary>
        /// A user who only left keeps the name, the left image and the selection. A destroyed user
        /// leaves a blank, unselected tile with no placeholders.
        /// </summary>
        public void OnUserLeft((RemoteUser remoteUser, bool isDestroyed) remoteUser_isDestroyed)
        {
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(remoteUser_isDestroyed.isDestroyed == false);

            _userNameText.text = remoteUser_isDestroyed.isDestroyed ? string.Empty : remoteUser_isDestroyed.remoteUser.Name;

            _subscribedUserScreenRawImg.texture = null;
            _subscribedUserScreenRawImg.color = Color.clear;

            Selected = (remoteUser_isDestroyed.isDestroyed == false) && Selected;
        }

        public void OnVideoTrackSubscribed(RemoteUser _)
        {
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        public void OnVideoTrackTextureReceived((RemoteUser remoteUser, Texture texture) remoteUser_texture)
        {
            _subscribedUserScreenRawImg.texture = remoteUser_texture.texture;
            // A null texture blanks the image and skips the layout step below.
            _subscribedUserScreenRawImg.color = remoteUser_texture.texture == null ? Color.clear : Color.white;

            if (_subscribedUserScreenRawImg.texture != null)
            {
                // Quest devices fill the area and crop the frame (EnvelopeParent); others fit
                // inside it (FitInParent). The model comparison ignores case.
                _subscribedUserScreenAspectRatioFitter.aspectMode = string.Equals(remoteUser_texture.remoteUser.GetAttributeValue("deviceModel"), "quest", System.StringComparison.OrdinalIgnoreCase) ? AspectRatioFitter.AspectMode.EnvelopeParent : AspectRatioFitter.AspectMode.FitInParent;
                // The float cast makes this a real division; for example, 1920×1080 gives about
                // 1.78.
                _subscribedUserScreenAspectRatioFitter.aspectRatio = (float)_subscribedUserScreenRawImg.texture.width / _subscribedUserScreenRawImg.texture.height;
                // Without a decoded frame the rotation is unknown, and the same rect as rotation 0
                // is used.
                _subscribedUserScreenRawImg.uvRect = remoteUser_texture.remoteUser.VideoFrame != null ? GetUvRect(remoteUser_texture.remoteUser.VideoFrame.Rotation) : new Rect(1, 1, -1, -1);
            }
        }

        /// <summary>
        /// Keeps the user's tile but shows the unpublished placeholder again.
        /// </summary>
        public void OnVideoTrackUnsubscribed(RemoteUser _)
        {
            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _subscribedUserScreenRawImg.texture = null;
            _subscribedUserScreenRawImg.color = Color.clear;
        }

        public void OnAudioTrackSubscribed(RemoteUser _)
        {
        }

        public void OnAudioTrackUnsubscribed(RemoteUser _)
        {
        }

        /// <summary>
        /// Picks the RawImage uvRect for a frame rotation, where a negative width or height mirrors
        /// that axis. (1,1,-1,-1) flips both axes, (1,0,-1,1) flips only horizontally, and
        /// (0,0,1,1) leaves the image as is. Rotations 0 and 270 and any other value share the
        /// both-axes flip.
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
            // Button listeners are attached in code, once, when the object awakes.
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        private void LateUpdate()
        {
            // The user is looked up every frame, so mute changes made anywhere show up without an
            // event.
            RemoteUser _remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault((_remoteUser) => string.Equals(_remoteUser.Id, _userId));

            if (_remoteUser == null)
            {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(false);
            }
            else
            {
                // An audible user always shows voice-on. A muted user shows voice-off only while
                // the countdown runs, then neither button.
                if (_remoteUser.IsAudioMuted == false)
                {
                    _voiceOffBtn.gameObject.SetActive(false);
                    _voiceOnBtn.gameObject.SetActive(true);
                }
                else
                {
                    if (_voiceShowTime >= 0)
                    {
                        // Scaled delta time: starting at 5 at 60 fps, the button stays for about
                        // 300 frames.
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
