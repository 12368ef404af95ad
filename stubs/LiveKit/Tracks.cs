// Stand-in for the LiveKit Unity SDK's tracks and track publications: local audio tracks made
// from an audio source, remote audio/video tracks received from the room server, and the
// publications that describe them (sid, name, kind, source, muted, and the subscribed track).
using LiveKit.Proto;
using LiveKit.Server;

namespace LiveKit
{
    public partial interface ITrack
    {
        string Sid { get; }
        string Name { get; }
        TrackKind Kind { get; }
        bool Muted { get; }
    }

    public partial interface ILocalTrack : ITrack
    {
        void SetMute(bool muted);
    }

    public partial interface IRemoteTrack : ITrack { }
    public partial interface IAudioTrack : ITrack { }
    public partial interface IVideoTrack : ITrack { }

    public abstract partial class Track : ITrack
    {
        public string Sid { get; internal set; }
        public string Name { get; internal set; }
        public TrackKind Kind { get; internal set; }
        public bool Muted { get; internal set; }
    }

    public sealed partial class LocalAudioTrack : Track, ILocalTrack, IAudioTrack
    {
        internal RtcAudioSource Source { get; private set; }
        internal Room Room { get; private set; }

        LocalAudioTrack() { }

        public static LocalAudioTrack CreateAudioTrack(string name, RtcAudioSource source, Room room)
        {
            return new LocalAudioTrack
            {
                Sid = RoomServer.NewSid("TR_"), Name = name, Kind = TrackKind.KindAudio, Source = source, Room = room,
            };
        }

        /// <summary>Mutes at once; the room then raises TrackMuted/TrackUnmuted for it everywhere.</summary>
        public void SetMute(bool muted)
        {
            if (Muted == muted) return;
            Muted = muted;
            Room?.SendTrackMuted(this, muted);
        }
    }

    public sealed partial class RemoteAudioTrack : Track, IRemoteTrack, IAudioTrack
    {
        internal RemoteTrackPublication Publication;
        /// <summary>The publisher: its speaking level is what the track carries.</summary>
        internal RemoteParticipant Owner;
    }

    public sealed partial class RemoteVideoTrack : Track, IRemoteTrack, IVideoTrack
    {
        internal RemoteTrackPublication Publication;
        /// <summary>Frames arrive while the track stays subscribed in a connected room.</summary>
        internal bool Live;
    }

    public partial class TrackPublication
    {
        public string Sid { get; internal set; }
        public string Name { get; internal set; }
        public TrackKind Kind { get; internal set; }
        public TrackSource Source { get; internal set; }
        public bool Muted { get; internal set; }
        public ITrack Track { get; internal set; }

        internal int Width, Height;
        internal VideoRotation Rotation;
    }

    public sealed partial class LocalTrackPublication : TrackPublication { }

    public sealed partial class RemoteTrackPublication : TrackPublication
    {
        public bool Subscribed => Track != null;
    }
}
