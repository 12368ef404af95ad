/*
 * Runs the viewer lobby. When it becomes SHOWING, it shows the top menu and either the single or
 * the multi view according to the saved split type, then starts a connection sequence unawaited.
 * The sequence finds the media server address, from the backend by class code when online or from
 * the saved offline config, then subscribes to the media service events and joins the room, taking
 * at least one second. Service events are then forwarded to whichever of the single, multi and
 * full views are shown. Any failure other than cancellation clears auto-enter, saves it and
 * returns to the title with a message key. Hiding or disposal cancels the sequence, drops the
 * subscriptions, leaves the room and hides every sub-view.
 */
using Cysharp.Threading.Tasks;
using LiveKit;
using LiveKit.Proto;
using R3;
using Sirenix.Serialization;
using System;
using System.Threading;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using VContainer;

namespace Telbenix.Client {
    public sealed class ClientLobbyVRViewerWorkSubSceneViewObject : ViewObjectBase {
        [OdinSerialize] private readonly TopMenuView _topMenuView;
        [OdinSerialize] private readonly SingleView _singleView;
        [OdinSerialize] private readonly MultiView _multiView;
        [OdinSerialize] private readonly FullView _fullView;

        [Inject] private readonly IObjectResolver _objectResolver;
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly IRootConnectedServerRepository _rootConnectedServerRepository;
        [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;
        [Inject] private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;
        [Inject] private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject] private readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;

        /// <summary>
        /// Source of the sequence run in progress. Each run replaces it, and only the run that
        /// still owns it, or OnHiding or disposal, clears it.
        /// </summary>
        private CancellationTokenSource _sequenceCTS;
        /// <summary>
        /// Subscriptions to the media service events, made by Sequence and disposed on failure,
        /// hiding or disposal before the room is left.
        /// </summary>
        private SafeCompositeDisposable _liveKitServiceDisposable;

        #region override
        protected override void OnInitialized() {
            base.OnInitialized();

            // Same teardown as OnHiding: the run is cancelled first so it stops before the room is
            // left, and the source is disposed last, after the sub-views are hidden.
            AddToFirstDisposable(Disposable.Create(() => {
                _sequenceCTS?.Cancel();

                _liveKitServiceDisposable?.Dispose();
                _liveKitServiceDisposable = null;
                _clientVRViewerLiveKitService.LeaveFromRoom();

                _fullView.Hide();
                _multiView.Hide();
                _singleView.Hide();
                _topMenuView.Hide();

                _sequenceCTS?.Dispose();
                _sequenceCTS = null;
            }));

            AddToFirstDisposable(CurrentVisualStatus.Subscribe((_status) => {
                switch (_status) {
                    case VisualStatus.SHOWING:
                        OnShowing();
                        break;
                    case VisualStatus.HIDING:
                        OnHiding();
                        break;
                }
            }));
        }
        #endregion
        /// <summary>
        /// Covers the screen with the transition, hides this view, shows the title, then uncovers.
        /// The message, given as a key, is toasted for 2 seconds only after that, and a null or
        /// empty one shows no toast.
        /// </summary>
        private async UniTask ChangeLobbyToTitle(string localizedMessage = null) {
            await _clientSceneTransitionMainSceneViewObject.Show();
            await this.Hide();
            await _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show();
            await _clientSceneTransitionMainSceneViewObject.Hide();

            if (!string.IsNullOrEmpty(localizedMessage)) {
                await _clientToastMessageMainSceneViewObject.ShowAndAutoHide(localizedMessage, 2f);
            }
        }

        private async UniTask Sequence(CancellationToken cancellationToken = default) {
            // Any earlier run is cancelled, and the new source is linked to the caller's token, so
            // a later call, OnHiding or the caller's token can each stop this run.
            _sequenceCTS?.Cancel();
            var currentSequenceCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _sequenceCTS = currentSequenceCTS;

            // The saved data object is read once, and autoEnter is set on it directly before each
            // save.
            var savedData = _rootSavedDataRepository.GetSavedData();
            try {
                await _clientCircleProgressMainSceneViewObject.Show(currentSequenceCTS.Token);

                if (savedData.connectionMode == ConnectionMode.ONLINE) { // from class code.
                    // A return here still passes through finally, which hides the progress circle;
                    // the title change runs unawaited.
                    if (!savedData.onlineInfo.IsValidInfo()) {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        ChangeLobbyToTitle("NOT_SETUP_SERVER_INFO").Forget();
                        return;
                    }

                    var (_isSuccess, _response) = await BackendUtility.GetAppAccessInfo(savedData.onlineInfo.classCode, currentSequenceCTS.Token);
                    if (!_isSuccess) {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        ChangeLobbyToTitle("FAILED_GET_APP_ACCESS_INFO").Forget();
                        return;
                    }
                    _rootConnectedServerRepository.SetServerIp(_response.data.access_host);
                    // A null port from the backend is stored as 0.
                    _rootConnectedServerRepository.SetServerPort(_response.data.access_port ?? 0);
                    _rootConnectedServerRepository.SetClassCode(savedData.onlineInfo.classCode);
                } else { // from offline config.
                    if (!savedData.offlineInfo.IsValidInfo()) {
                        savedData.autoEnter = false;
                        _rootSavedDataRepository.SaveSavedData();

                        ChangeLobbyToTitle("NOT_SETUP_SERVER_INFO").Forget();
                        return;
                    }
                    _rootConnectedServerRepository.SetServerIp(savedData.offlineInfo.serverIp);
                    _rootConnectedServerRepository.SetServerPort(savedData.offlineInfo.serverPort);
                    _rootConnectedServerRepository.SetClassCode(savedData.offlineInfo.classCode);
                }

                // Receives the join result from the callback, or false if the join call throws.
                var joinCompletionSource = new UniTaskCompletionSource<bool>();
                // The delay starts before the join, so the sequence lasts at least one second. For
                // example, a join result after 0.3 s still waits until 1 s, while a result after 2
                // s adds no wait. Cancelling the run ends the delay with
                // OperationCanceledException.
                var minimumWait = UniTask.Delay(TimeSpan.FromSeconds(1f), cancellationToken: currentSequenceCTS.Token);

                try {
                    // The events are subscribed before joining, so events raised while the join is
                    // in progress reach the views.
                    _liveKitServiceDisposable = new SafeCompositeDisposable {
                        _clientVRViewerLiveKitService.OnUserJoined.Subscribe(OnUserJoined),
                        _clientVRViewerLiveKitService.OnUserLeft.Subscribe(OnUserLeft),
                        _clientVRViewerLiveKitService.OnVideoTrackSubscribed.Subscribe(OnVideoTrackSubscribed),
                        _clientVRViewerLiveKitService.OnVideoTrackTextureReceived.Subscribe(OnVideoTrackTextureReceived),
                        _clientVRViewerLiveKitService.OnVideoTrackUnsubscribed.Subscribe(OnVideoTrackUnsubscribed),
                        _clientVRViewerLiveKitService.OnAudioTrackSubscribed.Subscribe(OnAudioTrackSubscribed),
                        _clientVRViewerLiveKitService.OnAudioTrackUnsubscribed.Subscribe(OnAudioTrackUnsubscribed),
                    };

                    var client = _clientVRViewerLiveKitService;
                    var ip = _rootConnectedServerRepository.GetServerIp();
                    var port = _rootConnectedServerRepository.GetServerPort();
                    var roomName = _rootConnectedServerRepository.GetClassCode();
                    // A fresh GUID after the device id gives each join its own user id, even from
                    // the same device.
                    var userId = $"{SystemInfo.deviceUniqueIdentifier}_{Guid.NewGuid()}";
                    var userName = $"Viewer_{ClientNetworkUtility.GetLocalIp()}";
                    // The join result arrives through the callback. TrySetResult keeps only the
                    // first result, so if the callback already reported, the catch below cannot
                    // override it.
                    await client.JoinToRoom(ip,
                        port, 
                        roomName,
                        userId, 
                        userName,
                        new() {
                            { "deviceModel", "windows" },
                            { "role", "viewer" },
                        },
                        (_isSuccess) => joinCompletionSource.TrySetResult(_isSuccess), 
                        currentSequenceCTS.Token);
                } catch (Exception _e) {
                    Debug.LogError(_e);
                    joinCompletionSource.TrySetResult(false);
                }

                // Both the join result and the minimum delay must finish before the result is
                // read.
                await UniTask.WhenAll(joinCompletionSource.Task, minimumWait);

                // The task is complete here, so GetResult returns the bool at once. False becomes
                // an exception handled by the outer catch, which leaves the room and returns to
                // the title.
                if (!joinCompletionSource.Task.GetAwaiter().GetResult()) {
                    throw new Exception("failed to connect to media server");
                }

                // The toast is not awaited, so the sequence ends and hides the progress circle
                // while the toast is showing.
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("CONNECTED_TO_MEDIA_SERVER", 2f, currentSequenceCTS.Token).Forget();
            } catch (Exception _e) {
                // Cancellation still goes through the cleanup, but it is not logged as an error. A
                // cancelled run does not return to the title: whoever cancelled it moved the screen on.
                if (_e is not OperationCanceledException) {
                    Debug.LogError($"failed to sequence.\n" +
                        $"exception: {_e}");
                }

                // The subscriptions are dropped first, and the room is left whether or not the
                // join got that far.
                _liveKitServiceDisposable?.Dispose();
                _liveKitServiceDisposable = null;
                _clientVRViewerLiveKitService.LeaveFromRoom();

                // A cancelled run stops after the cleanup, without touching the saved data.
                if (currentSequenceCTS.IsCancellationRequested) {
                    return;
                }

                savedData.autoEnter = false;
                _rootSavedDataRepository.SaveSavedData();

                ChangeLobbyToTitle("FAILED_TO_CONNECT_TO_MEDIA_SERVER").Forget();
            } finally {
                // The progress circle is hidden whether or not the run was cancelled, so the run's
                // token (possibly already disposed by OnHiding) is not passed. The source is
                // disposed only after the ownership check.
                await _clientCircleProgressMainSceneViewObject.Hide();

                // For example, if run B started while run A was still finishing, the field already
                // points to B and A must not clear it. A still disposes its own source.
                if (_sequenceCTS == currentSequenceCTS) {
                    _sequenceCTS = null;
                }
                currentSequenceCTS.Dispose();
            }
        }

        private void OnShowing() {
            var savedData = _rootSavedDataRepository.GetSavedData();

            _topMenuView.Show();

            // Type _1 uses the single view. Any other type uses the multi view with that type, and
            // a double click there opens the full view.
            if (savedData.displayInfo.splitScreenType == SplitScreenType._1) {
                _singleView.Show();
                _multiView.Hide();
            } else {
                _singleView.Hide();
                _multiView.Show(savedData.displayInfo.splitScreenType, OnMultiViewDoubleClicked);
            }
            _fullView.Hide();

            // The run is started unawaited with RunCT as its outer token; OnHiding cancels it
            // through _sequenceCTS.
            Sequence(RunCT).Forget();
        }

        private void OnHiding() {
            // Cancelling first makes a running Sequence end through its cancellation path, which
            // skips the title change.
            _sequenceCTS?.Cancel();

            _liveKitServiceDisposable?.Dispose();
            _liveKitServiceDisposable = null;
            _clientVRViewerLiveKitService.LeaveFromRoom();

            _fullView.Hide();
            _multiView.Hide();
            _singleView.Hide();
            _topMenuView.Hide();

            _sequenceCTS?.Dispose();
            _sequenceCTS = null;
        }

        /// <summary>
        /// Opens the full view for the double-clicked user's id; the multi view is not hidden.
        /// </summary>
        private void OnMultiViewDoubleClicked(MultiViewUserItem userItem) {
            _fullView.Show(userItem.UserId);
        }

        /// <summary>
        /// The IsShow checks avoid showing or hiding a sub-view twice. When the multi view is
        /// already shown, it is told the new type instead of being shown again.
        /// </summary>
        public void OnSplitScreenTypeChanged(SplitScreenType splitScreenType) {
            if (splitScreenType == SplitScreenType._1) {
                if (_multiView.IsShow()) {
                    _multiView.Hide();
                }
                if (!_singleView.IsShow()) {
                    _singleView.Show();
                }
            } else {
                if (_singleView.IsShow()) {
                    _singleView.Hide();
                }
                if (!_multiView.IsShow()) {
                    _multiView.Show(splitScreenType, OnMultiViewDoubleClicked);
                } else {
                    _multiView.OnSplitScreenTypeChanged(splitScreenType);
                }
            }
        }
        /// <summary>
        /// Only the single and multi views take sort and collect-view changes; the full view does
        /// not receive them.
        /// </summary>
        public void OnSortingTypeChanged(SortingType sortingType) {
            if (_singleView.IsShow()) {
                _singleView.OnSortingTypeChanged(sortingType);
            }
            if (_multiView.IsShow()) {
                _multiView.OnSortingTypeChanged(sortingType);
            }
        }
        public void OnCollectViewToggleValueChanged(bool isOn) {
            if (_singleView.IsShow()) {
                _singleView.OnCollectViewToggleValueChanged(isOn);
            }
            if (_multiView.IsShow()) {
                _multiView.OnCollectViewToggleValueChanged(isOn);
            }
        }

        /// <summary>
        /// Each event goes to every sub-view that is shown at that moment, so the full view and the
        /// multi view can both receive it, and hidden views receive nothing.
        /// </summary>
        public void OnUserJoined((ClientVRViewerLiveKitService.RemoteUser _remoteUser, bool _isRejoined) remoteUser_isRejoined) {
            if (_singleView.IsShow()) {
                _singleView.OnUserJoined(remoteUser_isRejoined);
            }
            if (_multiView.IsShow()) {
                _multiView.OnUserJoined(remoteUser_isRejoined);
            }
            if (_fullView.IsShow()) {
                _fullView.OnUserJoined(remoteUser_isRejoined);
            }
        }
        public void OnUserLeft((ClientVRViewerLiveKitService.RemoteUser _remoteUser, bool _isDestroyed) remoteUser_isDestroyed) {
            if (_singleView.IsShow()) {
                _singleView.OnUserLeft(remoteUser_isDestroyed);
            }
            if (_multiView.IsShow()) {
                _multiView.OnUserLeft(remoteUser_isDestroyed);
            }
            if (_fullView.IsShow()) {
                _fullView.OnUserLeft(remoteUser_isDestroyed);
            }
        }
        public void OnVideoTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (_singleView.IsShow()) {
                _singleView.OnVideoTrackSubscribed(remoteUser);
            }
            if (_multiView.IsShow()) {
                _multiView.OnVideoTrackSubscribed(remoteUser);
            }
            if (_fullView.IsShow()) {
                _fullView.OnVideoTrackSubscribed(remoteUser);
            }
        }
        public void OnVideoTrackTextureReceived((ClientVRViewerLiveKitService.RemoteUser _remoteUser, Texture _texture) remoteUser_texture) {
            if (_singleView.IsShow()) {
                _singleView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
            if (_multiView.IsShow()) {
                _multiView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
            if (_fullView.IsShow()) {
                _fullView.OnVideoTrackTextureReceived(remoteUser_texture);
            }
        }
        public void OnVideoTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (_singleView.IsShow()) {
                _singleView.OnVideoTrackUnsubscribed(remoteUser);
            }
            if (_multiView.IsShow()) {
                _multiView.OnVideoTrackUnsubscribed(remoteUser);
            }
            if (_fullView.IsShow()) {
                _fullView.OnVideoTrackUnsubscribed(remoteUser);
            }
        }

        public void OnAudioTrackSubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (_singleView.IsShow()) {
                _singleView.OnAudioTrackSubscribed(remoteUser);
            }
            if (_multiView.IsShow()) {
                _multiView.OnAudioTrackSubscribed(remoteUser);
            }
            if (_fullView.IsShow()) {
                _fullView.OnAudioTrackSubscribed(remoteUser);
            }
        }
        public void OnAudioTrackUnsubscribed(ClientVRViewerLiveKitService.RemoteUser remoteUser) {
            if (_singleView.IsShow()) {
                _singleView.OnAudioTrackUnsubscribed(remoteUser);
            }
            if (_multiView.IsShow()) {
                _multiView.OnAudioTrackUnsubscribed(remoteUser);
            }
            if (_fullView.IsShow()) {
                _fullView.OnAudioTrackUnsubscribed(remoteUser);
            }
        }
    }
}
