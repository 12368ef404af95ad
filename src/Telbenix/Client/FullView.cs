/*
 * Shows one remote user's video at full size, tracked by _userId, and keeps the view in step with
 * callbacks from ClientVRViewerLiveKitService. Show stores the id and replays the user's current
 * state through OnUserJoined, which then passes the current texture to
 * OnVideoTrackTextureReceived. Every later callback first compares the incoming user's id with
 * _userId and ignores any other user. Pointer presses are split into single clicks, which reveal
 * the voice button for a few seconds, and double clicks, which call Hide. LateUpdate polls the
 * user's mute state each frame and picks which voice button is visible.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit.Proto;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    public sealed class FullView :
        SerializedMonoBehaviour,
        IPointerDownHandler
    {
        public string UserId => _userId;

        [OdinSerialize] private readonly AnimationUI _animationUI;
        [OdinSerialize] private readonly GameObject _root;
        [OdinSerialize] private readonly Image _unpublishedImg;
        [OdinSerialize] private readonly Image _leavedImg;
        [OdinSerialize] private readonly RawImage _userScreenRawImage;
        [OdinSerialize] private readonly AspectRatioFitter _userScreenAspectRatioFitter;
        [OdinSerialize] private readonly Button _returnBtn;
        [OdinSerialize] private readonly Button _voiceOffBtn;
        [OdinSerialize] private readonly Button _voiceOnBtn;

        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

        /// <summary>
        /// Window in seconds, measured on unscaled time, within which a second press counts as a
        /// double click; the same value is how long a single click waits before it runs.
        /// </summary>
        private const float DOUBLE_CLICK_TIME = 0.2f;

        /// <summary>
        /// Cancels the pending single-click wait; null when no wait is pending.
        /// </summary>
        private CancellationTokenSource _clickCTS;
        /// <summary>
        /// Empty while nothing is shown, so the id checks in the event handlers skip every user
        /// whose id is not empty.
        /// </summary>
        private string _userId = string.Empty;

        private readonly float MAX_VOICE_SHOW_TIME = 5f;
        /// <summary>
        /// Seconds left to show the voice-off button while the user is muted. Any negative value
        /// means hidden, and LateUpdate counts it down by frame time.
        /// </summary>
        private float _voiceShowTime = -1;
        /// <summary>
        /// Unscaled time of the last press that could start a double click; reset to 0 after a
        /// double click or Hide.
        /// </summary>
        private float _lastClickTime;

        private void Awake()
        {
            _returnBtn.onClick.AddListener(OnReturnBtnClicked);
            _voiceOffBtn.onClick.AddListener(OnVoiceOffBtnClicked);
            _voiceOnBtn.onClick.AddListener(OnVoiceOnBtnClicked);
        }

        public bool IsShow()
        {
            // Visibility is read from _root, not from this component's own GameObject; Hide checks
            // both.
            return _root.activeSelf;
        }

        public void Show(string userId)
        {
            _userId = userId;

            // Both voice buttons start hidden, and LateUpdate chooses which one to show on the
            // next frame.
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);
            var remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser =>
                string.Equals(_remoteUser.Id, userId));
            if (remoteUser != null)
            {
                // Reuses the join handler with IsRejoined false to set the placeholder images and
                // the current texture; _userId is already set, so its id check passes.
                OnUserJoined((remoteUser, false));
            }
            else
            {
                Debug.LogError("failed to show full view because user not found.\nUserId: " + userId);
            }

            // The show animation plays even when the user was not found.
            _animationUI.Play("SHOW_FULL_VIEW", true);
        }

        public void Hide()
        {
            // Does nothing while either this object or _root is inactive, so repeated calls have
            // no effect.
            if (!gameObject.activeSelf ||
                !_root.activeSelf)
                return;

            _voiceShowTime = -1;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(false);
            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);

            // Cancelling the pending wait stops a queued single click from restarting the voice
            // timer after the view has closed.
            _clickCTS?.Cancel();
            _clickCTS?.Dispose();
            _clickCTS = null;
            _lastClickTime = 0f;

            _animationUI.Play("HIDE_FULL_VIEW", true);

            // Clearing the id makes later callbacks for this user fail their id check. The texture
            // is dropped and made transparent, so the previous user's frame is not drawn if the
            // view is shown again before a new texture arrives.
            _userId = string.Empty;
            _userScreenRawImage.texture = null;
            _userScreenRawImage.color = Color.clear;
        }

        /// <summary>
        /// Waits DOUBLE_CLICK_TIME and then runs the single-click action, unless a second press
        /// cancels it first. Any earlier pending wait is cancelled, and each call owns and disposes
        /// its own token source. The finally block clears _clickCTS only if it still holds this
        /// call's source, so a newer call's source is kept.
        /// </summary>
        private async UniTaskVoid WaitAndProcessSingleClick()
        {
            _clickCTS?.Cancel();
            _clickCTS = null;

            var currentClickCTS = new CancellationTokenSource();
            _clickCTS = currentClickCTS;

            try
            {
                await UniTask.Delay(TimeSpan.FromSeconds(DOUBLE_CLICK_TIME), cancellationToken: currentClickCTS.Token);

                OnSingleClick();
            }
            catch (OperationCanceledException)
            {
                // ignore cancellation
            }
            finally
            {
                if (_clickCTS == currentClickCTS)
                {
                    _clickCTS = null;
                }

                currentClickCTS.Dispose();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsShow())
                return;

            // Example: presses at 10.00 s and 10.15 s are 0.15 apart, which is within 0.2, so the
            // pending single click is cancelled and the view hides. Presses 0.3 s apart each
            // schedule a single click instead.
            if (Time.unscaledTime - _lastClickTime <= DOUBLE_CLICK_TIME)
            {
                _clickCTS?.Cancel();
                _clickCTS = null;
                // Resetting to 0 stops a third quick press from pairing with the press that just
                // completed a double click.
                _lastClickTime = 0f;

                OnDoubleClick();
                return;
            }

            _lastClickTime = Time.unscaledTime;

            // Started without awaiting; the task handles its own cancellation.
            WaitAndProcessSingleClick().Forget();
        }

        private void OnSingleClick()
        {
            // If the user is muted, LateUpdate shows the voice-off button for five seconds of
            // frame time.
            _voiceShowTime = MAX_VOICE_SHOW_TIME;
        }

        private void OnDoubleClick()
        {
            Hide();
        }

        private void OnReturnBtnClicked()
        {
            Hide();
        }

        /// <summary>
        /// Unmutes the shown user and mutes every other remote user, so only this user is heard. It
        /// then stops the timer and switches to the voice-on button.
        /// </summary>
        public void OnVoiceOffBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach(_remoteUser =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
                    _remoteUser.SetAudioMuted(false);
                else
                    _remoteUser.SetAudioMuted(true);
            });

            _voiceShowTime = -1;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Mutes only the shown user, leaves the others unchanged and restarts the five-second
        /// timer. While the mute holds, LateUpdate then swaps the voice-on button for the voice-off
        /// button.
        /// </summary>
        public void OnVoiceOnBtnClicked()
        {
            _clientVRViewerLiveKitService.RemoteUsers.ForEach(_remoteUser =>
            {
                if (string.Equals(_remoteUser.Id, _userId))
                    _remoteUser.SetAudioMuted(true);
            });

            _voiceShowTime = MAX_VOICE_SHOW_TIME;
            _voiceOffBtn.gameObject.SetActive(false);
            _voiceOnBtn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Sets the placeholders from the user's state. The unpublished image shows when the user
        /// has really joined but has no video stream, the left image shows when the user has not
        /// really joined, and neither shows otherwise. It then passes on the current texture, which
        /// may be null, so the screen is filled or cleared in one place.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser RemoteUser, bool IsRejoined) remoteUser_isRejoined)
        {
            if (!string.Equals(_userId, remoteUser_isRejoined.RemoteUser.Id))
                return;

            _unpublishedImg.gameObject.SetActive(remoteUser_isRejoined.RemoteUser.IsRealJoined && remoteUser_isRejoined.RemoteUser.VideoStream == null);
            _leavedImg.gameObject.SetActive(!remoteUser_isRejoined.RemoteUser.IsRealJoined);

            OnVideoTrackTextureReceived((
                remoteUser_isRejoined.RemoteUser,
                remoteUser_isRejoined.RemoteUser.VideoStream?.Texture
            ));
        }

        /// <summary>
        /// A user who left but still exists keeps the view open, with the left image and a blank
        /// screen; a destroyed user closes the view.
        /// </summary>
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser RemoteUser, bool IsDestroyed) remoteUser_isDestroyed)
        {
            if (!string.Equals(_userId, remoteUser_isDestroyed.RemoteUser.Id))
                return;

            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(!remoteUser_isDestroyed.IsDestroyed);

            if (!remoteUser_isDestroyed.IsDestroyed)
            {
                _userScreenRawImage.texture = null;
                _userScreenRawImage.color = Color.clear;
                return;
            }

            Hide();
        }

        /// <summary>
        /// A subscribed track clears both placeholders; the picture itself arrives through
        /// OnVideoTrackTextureReceived.
        /// </summary>
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (!string.Equals(_userId, remoteUser.Id))
                return;

            _unpublishedImg.gameObject.SetActive(false);
            _leavedImg.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the texture, or a transparent blank when the texture is null. The fitter uses
        /// EnvelopeParent when the user's deviceModel attribute equals quest in any letter case,
        /// and FitInParent otherwise. The aspect ratio is width over height, so 1920 by 1080 gives
        /// about 1.78.
        /// </summary>
        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser RemoteUser, UnityEngine.Texture) remoteUser_texture)
        {
            if (!string.Equals(_userId, remoteUser_texture.RemoteUser.Id))
                return;

            _userScreenRawImage.texture = remoteUser_texture.Item2;
            _userScreenRawImage.color = remoteUser_texture.Item2 == null ? Color.clear : Color.white;

            if (_userScreenRawImage.texture != null)
            {
                _userScreenAspectRatioFitter.aspectMode = string.Equals(
                    remoteUser_texture.RemoteUser.GetAttributeValue("deviceModel"),
                    "quest",
                    StringComparison.OrdinalIgnoreCase
                ) ? AspectRatioFitter.AspectMode.EnvelopeParent : AspectRatioFitter.AspectMode.FitInParent;
                _userScreenAspectRatioFitter.aspectRatio = (float)_userScreenRawImage.texture.width / _userScreenRawImage.texture.height;
                // The UV rect comes from the latest frame's rotation. Without a frame, the rect
                // used for rotation 0 applies.
                _userScreenRawImage.uvRect = remoteUser_texture.RemoteUser.VideoFrame != null
                                             ? ConvertVideoRotationToRect(remoteUser_texture.RemoteUser.VideoFrame.Rotation)
                                             : new UnityEngine.Rect(1, 1, -1, -1);
            }
        }

        /// <summary>
        /// Losing the video track shows the unpublished placeholder and blanks the screen.
        /// </summary>
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
            if (!string.Equals(_userId, remoteUser.Id))
                return;

            _unpublishedImg.gameObject.SetActive(true);
            _leavedImg.gameObject.SetActive(false);

            _userScreenRawImage.texture = null;
            _userScreenRawImage.color = Color.clear;
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
        }

        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser)
        {
        }

        /// <summary>
        /// Runs every frame while the view is shown. If the user is gone, both voice buttons hide.
        /// A muted user shows the voice-off button while _voiceShowTime is not negative, and then
        /// neither button. An unmuted user always shows the voice-on button. Example: a single
        /// click sets the timer to 5, and at 60 frames per second it drops below 0 after about 300
        /// frames.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsShow())
                return;

            var remoteUser = _clientVRViewerLiveKitService.RemoteUsers.FirstOrDefault(_remoteUser =>
                string.Equals(_remoteUser.Id, _userId));

            if (remoteUser == null)
            {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(false);

                return;
            }

            if (remoteUser.IsAudioMuted)
            {
                if (_voiceShowTime >= 0)
                {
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
            else
            {
                _voiceOffBtn.gameObject.SetActive(false);
                _voiceOnBtn.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Maps a frame rotation to the RawImage UV rect. A negative width or height samples that
        /// axis in reverse, so (1,1,-1,-1) mirrors both axes, (1,0,-1,1) mirrors only the
        /// horizontal axis and (0,0,1,1) mirrors neither. Any value not listed falls back to the
        /// rotation 0 rect.
        /// </summary>
        internal static UnityEngine.Rect ConvertVideoRotationToRect(VideoRotation rotation)
        {
            switch (rotation)
            {
                case VideoRotation._0:
                    return new UnityEngine.Rect(1, 1, -1, -1);
                case VideoRotation._90:
                    return new UnityEngine.Rect(0, 0, 1, 1);
                case VideoRotation._180:
                    return new UnityEngine.Rect(1, 0, -1, 1);
                case VideoRotation._270:
                    return new UnityEngine.Rect(1, 1, -1, -1);
                default:
                    return new UnityEngine.Rect(1, 1, -1, -1);
            }
        }
    }
}
