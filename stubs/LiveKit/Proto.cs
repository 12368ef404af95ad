// Stand-in for the LiveKit Unity SDK's protocol types (namespace LiveKit.Proto): the enums and
// publish options that the scripts name. Values follow the SDK's protobuf numbering.
namespace LiveKit.Proto
{
    public enum ConnectionState
    {
        ConnDisconnected = 0,
        ConnConnected = 1,
        ConnReconnecting = 2,
    }

    public enum ConnectionQuality
    {
        QualityPoor = 0,
        QualityGood = 1,
        QualityExcellent = 2,
        QualityLost = 3,
    }

    public enum DataPacketKind
    {
        Lossy = 0,
        Reliable = 1,
    }

    public enum TrackKind
    {
        KindUnknown = 0,
        KindAudio = 1,
        KindVideo = 2,
    }

    public enum TrackSource
    {
        SourceUnknown = 0,
        SourceCamera = 1,
        SourceMicrophone = 2,
        SourceScreenshare = 3,
        SourceScreenshareAudio = 4,
    }

    public enum VideoRotation
    {
        _0 = 0,
        _90 = 1,
        _180 = 2,
        _270 = 3,
    }

    public sealed partial class AudioEncoding
    {
        public ulong MaxBitrate { get; set; }
    }

    public sealed partial class TrackPublishOptions
    {
        public AudioEncoding AudioEncoding { get; set; }
        public TrackSource Source { get; set; }
    }
}
