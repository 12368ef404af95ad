/*
 * Joins a LiveKit room as a subscribe-only viewer and keeps an observable list of remote users,
 * with one record per participant identity. Participants whose role attribute is teacher or viewer
 * are skipped. JoinToRoom signs a token with the generator built in OnInitialized, so
 * initialization has to come first. It then wires room callbacks that create, update or drop
 * RemoteUser records and raise the matching subjects. Each RemoteUser owns its video stream, the
 * coroutine that drives it and an audio GameObject. With KeepRemoteUsers on, a disconnected user
 * stays listed without a participant, so a reconnect with the same identity reuses the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit;
using ObservableCollections;
using R3;
using Telbenix.Root;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientVRViewerLiveKitService : Telbenix.Core.ServiceBase
    {
        [Inject] private readonly VRViewerConfig _config = null;
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository = null;

        /// <summary>
        /// Created in OnInitialized from the config key and secret and set to null when the service
        /// is torn down; JoinToRoom depends on it, so it has to run after OnInitialized.
        /// </summary>
        private LiveKitTokenGenerator _liveKitTokenGenerator = null;
        
        /// <summary>
        /// Each subject below is raised from the room callbacks set up in JoinToRoom or from
        /// RemoteUser, and each is exposed read-only as an Observable.
        /// </summary>
        private readonly R3.Subject<LiveKit.Proto.ConnectionState> _onConnectionStateChanged = new();
        public R3.Observable<LiveKit.Proto.ConnectionState> OnConnectionStateChanged => _onConnectionStateChanged;

        /// <summary>
        /// rejoin is true when a kept record for that identity gets a participant again after a
        /// disconnect, and false when a new record is created.
        /// </summary>
        private readonly R3.Subject<(RemoteUser remoteUser, bool rejoin)> _onUserJoined = new();
        public R3.Observable<(RemoteUser remoteUser, bool rejoin)> OnUserJoined => _onUserJoined;

        /// <summary>
        /// destroyed is true when the record was disposed and removed, and false when it stays
        /// listed with its tracks detached and its participant cleared.
        /// </summary>
        private readonly R3.Subject<(RemoteUser remoteUser, bool destroyed)> _onUserLeft = new();
        public R3.Observable<(RemoteUser remoteUser, bool destroyed)> OnUserLeft => _onUserLeft;

        private readonly R3.Subject<RemoteUser> _onVideoTrackSubscribed = new();
        public R3.Observable<RemoteUser> OnVideoTrackSubscribed => _onVideoTrackSubscribed;

        /// <summary>
        /// Raised from each user's VideoStream TextureReceived handler, paired with the user that
        /// owns the stream.
        /// </summary>
        private readonly R3.Subject<(RemoteUser remoteUser, UnityEngine.Texture texture)> _onVideoTrackTextureReceived = new();
        public R3.Observable<(RemoteUser remoteUser, UnityEngine.Texture texture)> OnVideoTrackTextureReceived => _onVideoTrackTextureReceived;

        private readonly Subject<RemoteUser> _onVideoTrackUnsubscribed = new();
        public R3.Observable<RemoteUser> OnVideoTrackUnsubscribed => _onVideoTrackUnsubscribed;

        private readonly Subject<RemoteUser> _onAudioTrackSubscribed = new();
        public R3.Observable<RemoteUser> OnAudioTrackSubscribed => _onAudioTrackSubscribed;

        private readonly Subject<RemoteUser> _onAudioTrackUnsubscribed = new();
        public R3.Observable<RemoteUser> OnAudioTrackUnsubscribed => _onAudioTrackUnsubscribed;

        /// <summary>
        /// Replaced by every JoinToRoom call and set to null by LeaveFromRoom.
        /// </summary>
        private LiveKit.Room _room = null;
        public LiveKit.Room Room => _room;
        
        /// <summary>
        /// Holds one record per identity, found by comparing Id with the participant Identity;
        /// SortRemoteUsers orders it at each insert.
        /// </summary>
        private readonly ObservableList<RemoteUser> _remoteUsers = new();
        public IReadOnlyObservableList<RemoteUser> RemoteUsers => _remoteUsers;

        /// <summary>
        /// When true, a disconnect keeps the user's record with its participant cleared instead of
        /// disposing it.
        /// </summary>
        private bool _keepRemoteUsers = false;
        public bool KeepRemoteUsers => _keepRemoteUsers;

        /// <summary>
        /// Turning keeping off purges only the records that have no participant, that is users who
        /// disconnected while keeping was on; connected users stay. Turning it on changes nothing
        /// right away.
        /// </summary>
        public void SetKeepRemoteUsers(bool keepRemoteUsers)
        {
            _keepRemoteUsers = keepRemoteUsers;
            if (!keepRemoteUsers)
            {
                // Iterates a ToList snapshot because records are removed from the list inside the
                // loop.
                foreach (var _remoteUser in _remoteUsers.ToList())
                {
                    if (null == _remoteUser.Participant)
                    {
                        // Raised before Dispose so handlers still see the record's Id, which
                        // Dispose blanks.
                        _onUserLeft.OnNext((_remoteUser, true));
                        _remoteUser.Dispose();
                        _remoteUsers.Remove(_remoteUser);
                    }
                }
            }
        }
        
        public async UniTask JoinToRoom(
            string serverIp, 
            int serverPort, 
            string roomName, 
            string userId, 
            string name, 
            Dictionary<string, string> attributes, 
            Action<bool> onResult, 
            CancellationToken cancellationToken = default
        )
        {
            // Cancels the connect wait when either the service's RunCT or the caller's token is
            // cancelled; the source is disposed when the method returns.
            using var _linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);

            try
            {
                // Handlers are attached before Connect is called so they are in place for events
                // raised while connecting.
                _room = new Room();
                _room.ConnectionStateChanged += _connectionState =>
                {
                    UnityEngine.Debug.Log($"livekit server : Connection state changed: {_connectionState}");
                    _onConnectionStateChanged.OnNext(_connectionState);
                };
                _room.ParticipantConnected += _participant =>
                {
                    // Only remote participants get records; any other participant is ignored.
                    if (_participant is not LiveKit.RemoteParticipant _remoteParticipant)
                    {
                        return;
                    }

                    // A missing role leaves _roleValue null, which matches neither string, so
                    // participants without a role are listed.
                    _remoteParticipant.Attributes.TryGetValue("role", out var _roleValue);
                    if (string.Equals(_roleValue, "teacher", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(_roleValue, "viewer", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    
                    // A record found here is one kept after an earlier disconnect with the same
                    // identity. It takes the new participant and the rejoin flag, so no second
                    // entry is added.
                    var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                    if (null == _foundRemoteUser)
                    {
                        _foundRemoteUser = new RemoteUser(this);
                        _foundRemoteUser.SetParticipant(_remoteParticipant);
                        _remoteUsers.Add(_foundRemoteUser);
                        // Sorting happens only when a record is added, so a rejoin that changes
                        // the name leaves the order as it was.
                        SortRemoteUsers();
                        
                        _onUserJoined.OnNext((_foundRemoteUser, false));
                    }
                    else
                    {
                        _foundRemoteUser.SetParticipant(_remoteParticipant);
                        _onUserJoined.OnNext((_foundRemoteUser, true));
                    }
                };
                _room.ParticipantDisconnected += _participant =>
                {
                    if (_participant is not LiveKit.RemoteParticipant _remoteParticipant)
                    {
                        return;
                    }
                    
                    var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                    if (null != _foundRemoteUser)
                    {
                        // Without keeping, the record is disposed and removed. With keeping, its
                        // tracks are released and its participant cleared, so IsRealJoined turns
                        // false while Name and the join time remain for a reconnect.
                        if (!_keepRemoteUsers)
                        {
                            _onUserLeft.OnNext((_foundRemoteUser, true));
                            _foundRemoteUser.Dispose();
                            _remoteUsers.Remove(_foundRemoteUser);
                        }
                        else
                        {
                            // Raised before detaching, so handlers can still read the streams that
                            // are about to be released.
                            _onUserLeft.OnNext((_foundRemoteUser, false));
                            _foundRemoteUser.DetachAudioTrack();
                            _foundRemoteUser.DetachVideoTrack();
                            _foundRemoteUser.ClearParticipant();
                        }
                    }
                };
                // A track can arrive for a participant that has no record yet. Both track kinds
                // then create one under the same role rule and raise OnUserJoined before the track
                // event.
                _room.TrackSubscribed += (_track, _publication, _participant) =>
                {
                    if (_track is RemoteVideoTrack _remoteVideoTrack)
                    {
                        // With a null participant the lookup compares each Id with null, and the
                        // null check below stops a record from being created.
                        var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant?.Identity));
                        if (null == _foundRemoteUser && null != _participant)
                        {
                            // A participant without a role is kept, as on the join and audio paths.
                            _participant.Attributes.TryGetValue("role", out var _roleValue);
                            if (!string.Equals(_roleValue, "teacher", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(_roleValue, "viewer", StringComparison.OrdinalIgnoreCase))
                            {
                                _foundRemoteUser = new RemoteUser(this);
                                _foundRemoteUser.SetParticipant(_participant);
                                _remoteUsers.Add(_foundRemoteUser);
                                SortRemoteUsers();
                                _onUserJoined.OnNext((_foundRemoteUser, false));
                            }
                        }
                            
                        // Teacher and viewer participants never get a record, so their tracks are
                        // subscribed but never attached.
                        if (null != _foundRemoteUser)
                        {
                            _foundRemoteUser.AttachVideoTrack(_remoteVideoTrack);
                            _onVideoTrackSubscribed.OnNext(_foundRemoteUser);
                        }
                    }
                    else if (_track is RemoteAudioTrack _remoteAudioTrack)
                    {
                        var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant?.Identity));
                        // Applies the same role rule as the video path in one condition: a record
                        // is created unless the role attribute exists and is teacher or viewer.
                        if (null == _foundRemoteUser && null != _participant
                            && !(_participant.Attributes.TryGetValue("role", out var _roleValue) && (string.Equals(_roleValue, "teacher", StringComparison.OrdinalIgnoreCase) || string.Equals(_roleValue, "viewer", StringComparison.OrdinalIgnoreCase))))
                        {
                            _foundRemoteUser = new RemoteUser(this);
                            _foundRemoteUser.SetParticipant(_participant);
                            _remoteUsers.Add(_foundRemoteUser);
                            SortRemoteUsers();
                            _onUserJoined.OnNext((_foundRemoteUser, false));
                        }
                        
                        if (null != _foundRemoteUser)
                        {
                            // AttachAudioTrack reads the record's participant Identity to name the
                            // audio GameObject.
                            _foundRemoteUser.AttachAudioTrack(_remoteAudioTrack);
                            _onAudioTrackSubscribed.OnNext(_foundRemoteUser);
                        }
                        
                    }
                };
                // Unsubscribe events are raised before detaching, so handlers can still read the
                // user's VideoStream, VideoFrame or AudioSource.
                _room.TrackUnsubscribed += (_track, _publication, _participant) =>
                {
                    if (_track is RemoteVideoTrack _remoteVideoTrack)
                    {
                        var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant?.Identity));
                        if (null != _foundRemoteUser)
                        {
                            _onVideoTrackUnsubscribed.OnNext(_foundRemoteUser);
                            _foundRemoteUser.DetachVideoTrack();
                        }
                    }
                    else if (_track is RemoteAudioTrack _remoteAudioTrack)
                    {
                        var _foundRemoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant?.Identity));
                        if (null != _foundRemoteUser)
                        {
                            _onAudioTrackUnsubscribed.OnNext(_foundRemoteUser);
                            _foundRemoteUser.DetachAudioTrack();
                        }
                    }
                };
                
                // The grant is subscribe-only and valid for 24 hours: the viewer can receive
                // tracks but cannot publish media or data.
                var jwt = _liveKitTokenGenerator.GenerateToken(roomName, userId, name, attributes, canPublish: false, canSubscribe: true, canPublishData: false, TimeSpan.FromHours(24));
                
                // Connects over plain ws to the given address. AutoSubscribe delivers published
                // tracks through TrackSubscribed without explicit subscribe calls, and JoinRetries
                // lets the SDK retry the join up to 10 times.
                var _connectInstruction = _room.Connect($"ws://{serverIp}:{serverPort}", jwt, new RoomOptions
                {
                    AutoSubscribe = true,
                    Dynacast = false,
                    AdaptiveStream = false,
                    JoinRetries = 10
                });
                
                // Checks the connect instruction on each player-loop update. Cancellation throws
                // OperationCanceledException and exceeding 10 seconds makes Timeout throw
                // TimeoutException; both reach the catch below.
                await UniTask.WaitUntil(() => _connectInstruction.IsDone, cancellationToken: _linkedCTS.Token).Timeout(TimeSpan.FromSeconds(10));

                // A connect that finished but failed is turned into an exception so it takes the
                // same cleanup path.
                if (_connectInstruction.IsError)
                {
                    throw new Exception("connection error.");
                }
                
                // onResult is only ever called with true; a failure surfaces as the rethrown
                // exception instead.
                onResult?.Invoke(true);

            }
            catch
            {
                // On any failure, disconnects and discards the partly set-up room and its users
                // before rethrowing.
                LeaveFromRoom();
                throw;
            }
        }

        /// <summary>
        /// Disposes every record, kept ones included, without raising OnUserLeft, and leaves the
        /// list empty; with no room it only clears the list.
        /// </summary>
        public void LeaveFromRoom()
        {
            _room?.Disconnect();
            _room = null;
            
            _remoteUsers.ForEach(_remoteUser => {
                _remoteUser.Dispose();
            });
            _remoteUsers.Clear();
        }

        /// <summary>
        /// JOINED_TIME sorts by construction time ascending, and NAME_ASC by name through
        /// culture-sensitive string.CompareTo. Any other sorting type keeps insertion order, so new
        /// users end up last.
        /// </summary>
        private void SortRemoteUsers()
        {
            if (SortingType.JOINED_TIME == _rootSavedDataRepository.GetSavedData().displayInfo.sortingType)
            {
                _remoteUsers.Sort(Comparer<RemoteUser>.Create((_remoteUser1, _remoteUser2) => _remoteUser1._joinedAt.CompareTo(_remoteUser2._joinedAt)));
            }
            else if (SortingType.NAME_ASC == _rootSavedDataRepository.GetSavedData().displayInfo.sortingType)
            {
                _remoteUsers.Sort(Comparer<RemoteUser>.Create((_remoteUser1, _remoteUser2) => _remoteUser1._name.CompareTo(_remoteUser2._name)));
            }
        }

        /// <summary>
        /// Registers cleanup through AddToFirstDisposable that leaves the room and drops the
        /// generator when it runs.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            AddToFirstDisposable(Disposable.Create(() => {
                LeaveFromRoom();
                _liveKitTokenGenerator = null;
            }));

            _liveKitTokenGenerator = new LiveKitTokenGenerator(_config.apiKey, _config.apiSecret);
        }

        /// <summary>
        /// A per-participant record that can outlive its participant when keeping is on. It owns
        /// the video stream, its coroutine and the audio GameObject, and Dispose releases them all.
        /// </summary>
        public class RemoteUser : IDisposable
        {
            private readonly ClientVRViewerLiveKitService _service = null;
            
            private LiveKit.RemoteParticipant _participant = null;

            private LiveKit.VideoStream _videoStream = null;
            /// <summary>
            /// Coroutine started on the service that steps the video stream's Update; it is stopped
            /// before the stream is disposed.
            /// </summary>
            private UnityEngine.Coroutine _videoStreamCoroutine = null;
            /// <summary>
            /// Latest frame from FrameReceived; null when no video is attached.
            /// </summary>
            private LiveKit.VideoFrame _videoFrame = null;
            
            private UnityEngine.AudioSource _audioSource = null;
            private LiveKit.AudioStream _audioStream = null;
            
            /// <summary>
            /// Set when the record is constructed and never updated, so a rejoin keeps the first
            /// join time used for JOINED_TIME sorting.
            /// </summary>
            public System.DateTime _joinedAt = System.DateTime.Now;
            public string _id = string.Empty;
            public string _name = string.Empty;

            /// <summary>
            /// Starts muted, so audio attached before SetAudioMuted(false) is silent.
            /// </summary>
            private bool _isAudioMuted = true;

            public RemoteUser(ClientVRViewerLiveKitService service)
            {
                _service = service;
            }
                
            /// <summary>
            /// Blanks _id so identity lookups stop matching this record; _name and _joinedAt are
            /// left as they are.
            /// </summary>
            public void Dispose()
            {
                DetachVideoTrack();
                DetachAudioTrack();
                ClearParticipant();

                _id = string.Empty;
            }

            public DateTime JoinedAt => _joinedAt;
            public string Id => _id;
            public string Name => _name;
            /// <summary>
            /// False for a record kept after a disconnect, until a participant with the same
            /// identity reconnects.
            /// </summary>
            public bool IsRealJoined => null != _participant;

            /// <summary>
            /// Returns an empty string when there is no participant, no attribute map or no such
            /// key.
            /// </summary>
            public string GetAttributeValue(string key)
            {
                if (null != _participant && null != _participant.Attributes && _participant.Attributes.TryGetValue(key, out var value))
                {
                    return value;
                }
                else
                {
                    return string.Empty;
                }
            }

            public LiveKit.RemoteParticipant Participant => _participant;

            /// <summary>
            /// Identity and name are copied so they survive ClearParticipant.
            /// </summary>
            public void SetParticipant(LiveKit.RemoteParticipant participant)
            {
                _id = participant.Identity;
                _name = participant.Name;
                _participant = participant;
            }

            public void ClearParticipant()
            {
                _participant = null;
            }

            public LiveKit.VideoStream VideoStream => _videoStream;
            public LiveKit.VideoFrame VideoFrame => _videoFrame;

            /// <summary>
            /// Detaching first keeps one stream per user, so attaching a second video track
            /// replaces the first.
            /// </summary>
            public void AttachVideoTrack(LiveKit.RemoteVideoTrack remoteVideoTrack)
            {
                DetachVideoTrack();

                _videoStream = new LiveKit.VideoStream(remoteVideoTrack);
                // Each new frame overwrites the previous one; only the latest is kept.
                _videoStream.FrameReceived += _frame => {
                    _videoFrame = _frame;
                };
                _videoStream.TextureReceived += _texture => {
                    _service._onVideoTrackTextureReceived.OnNext((this, _texture));
                };
                _videoStream.Start();
                
                // The stream's Update enumerator runs as a coroutine on the service, so it stops
                // if the service's GameObject is deactivated or destroyed.
                _videoStreamCoroutine = _service.StartCoroutine(_videoStream.Update());
            }

            public void DetachVideoTrack()
            {
                if (null != _videoStream)
                {
                    _videoFrame = null;
                    
                    // The coroutine is stopped before the stream is stopped and disposed, so
                    // Update is not stepped on a released stream.
                    _service.StopCoroutine(_videoStreamCoroutine);

                    _videoStream.Stop();
                    _videoStream.Dispose();
                    _videoStream = null;
                }
            }

            public UnityEngine.AudioSource AudioSource => _audioSource;
            public LiveKit.AudioStream AudioStream => _audioStream;
            public bool IsAudioMuted => _isAudioMuted;
            
            /// <summary>
            /// The flag is stored even when no audio is attached, and AttachAudioTrack applies it
            /// to the next AudioSource.
            /// </summary>
            public void SetAudioMuted(bool muted)
            {
                _isAudioMuted = muted;
                if (null != _audioSource)
                {
                    _audioSource.mute = muted;
                }
            }
            
            public void AttachAudioTrack(LiveKit.RemoteAudioTrack remoteAudioTrack)
            {
                DetachAudioTrack();

                // Named from the participant identity and the track name and parented under the
                // service's transform, so it sits beneath the service in the hierarchy and is
                // destroyed with it.
                var _audioSourceGameObject = new UnityEngine.GameObject($"audio_{Participant.Identity}_{remoteAudioTrack.Name}");
                _audioSourceGameObject.transform.SetParent(_service.transform);
                
                _audioSource = _audioSourceGameObject.AddComponent<UnityEngine.AudioSource>();
                // The AudioStream plays the remote track through this AudioSource.
                _audioStream = new LiveKit.AudioStream(remoteAudioTrack, _audioSource);
                
                _audioSource.mute = _isAudioMuted;
            }
            
            public void DetachAudioTrack()
            {
                // Disposes the stream before destroying the AudioSource's GameObject, which Unity
                // removes at the end of the frame; with nothing attached the method does nothing.
                _audioStream?.Dispose();
                _audioStream = null;
                
                if (null != _audioSource)
                {
                    UnityEngine.Object.Destroy(_audioSource.gameObject);
                    _audioSource = null;
                }
            }
        }
    }
}
