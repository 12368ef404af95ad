// Stand-in for the LiveKit Unity SDK's participants: the local participant (publishes tracks and
// data through the room server) and the remote participants mirrored from what the server sends.
using System.Collections.Generic;
using System.Linq;
using LiveKit.Proto;
using LiveKit.Server;
using UnityEngine;

namespace LiveKit
{
    public partial class Participant
    {
        internal readonly Dictionary<string, TrackPublication> TrackMap = new Dictionary<string, TrackPublication>();
        internal readonly Dictionary<string, string> AttributeMap = new Dictionary<string, string>();

        public string Sid { get; internal set; }
        public string Identity { get; internal set; }
        public string Name { get; internal set; }
        public string Metadata { get; internal set; }
        public IReadOnlyDictionary<string, string> Attributes => AttributeMap;
        public ConnectionQuality ConnectionQuality { get; internal set; }
        public bool IsSpeaking { get; internal set; }
        public float AudioLevel { get; internal set; }
        public Room Room { get; internal set; }

        public IReadOnlyDictionary<string, TrackPublication> Tracks => new Dictionary<string, TrackPublication>(TrackMap);

        internal void Fill(ParticipantInfo info)
        {
            Sid = info.Sid;
            Identity = info.Identity;
            Name = info.Name;
            Metadata = info.Metadata;
            ConnectionQuality = info.Quality;
            AttributeMap.Clear();
            foreach (var kv in info.Attributes) AttributeMap[kv.Key] = kv.Value;
        }
    }

    public sealed partial class RemoteParticipant : Participant
    {
        public new IReadOnlyDictionary<string, RemoteTrackPublication> Tracks =>
            TrackMap.Values.OfType<RemoteTrackPublication>().ToDictionary(p => p.Sid);
    }

    public sealed partial class LocalParticipant : Participant
    {
        public new IReadOnlyDictionary<string, LocalTrackPublication> Tracks =>
            TrackMap.Values.OfType<LocalTrackPublication>().ToDictionary(p => p.Sid);

        /// <summary>
        /// Sends a packet to the named identities (everyone else when none), reliable or lossy,
        /// with an optional topic. Dropped with a warning when not connected or not permitted.
        /// </summary>
        public void PublishData(byte[] data, IReadOnlyCollection<string> destinationIdentities = null, bool reliable = true, string topic = null)
        {
            var link = Room?.Link;
            if (link == null || !link.Joined)
            {
                Debug.LogWarning("LiveKit: PublishData while not connected; packet dropped.");
                return;
            }
            var error = link.Server.SendData(link.Member, data,
                reliable ? DataPacketKind.Reliable : DataPacketKind.Lossy, topic, destinationIdentities);
            if (error != null) Debug.LogWarning($"LiveKit: PublishData refused: {error}");
        }

        public PublishTrackInstruction PublishTrack(ILocalTrack localTrack, TrackPublishOptions options)
        {
            var instruction = new PublishTrackInstruction();
            var link = Room?.Link;
            var track = localTrack as Track;
            string error = null;
            if (link == null || !link.Joined) error = "not connected";
            else if (track == null) error = "no track";
            else if (TrackMap.ContainsKey(track.Sid)) error = "track already published";
            TrackInfo info = null;
            if (error == null)
            {
                // Only Source is read from the options in this stub, and an unknown source is
                // guessed from the track kind. AudioEncoding is ignored, whereas LiveKit applies
                // its MaxBitrate to the published audio encoding.
                var source = options?.Source ?? TrackSource.SourceUnknown;
                if (source == TrackSource.SourceUnknown)
                    source = track.Kind == TrackKind.KindAudio ? TrackSource.SourceMicrophone : TrackSource.SourceCamera;
                info = new TrackInfo { Sid = track.Sid, Name = track.Name, Kind = track.Kind, Source = source, Muted = track.Muted };
                error = link.Server.Publish(link.Member, info);
            }
            var dispatcher = link?.Dispatcher ?? Dispatcher.Current();
            if (error != null)
            {
                Debug.LogError($"LiveKit: PublishTrack failed: {error}");
                dispatcher.Post(() => instruction.Finish(true));
                return instruction;
            }
            dispatcher.Post(() =>
            {
                if (link.Dead) { instruction.Finish(true); return; }
                var publication = new LocalTrackPublication
                {
                    Sid = info.Sid, Name = info.Name, Kind = info.Kind, Source = info.Source, Muted = track.Muted, Track = track,
                };
                TrackMap[publication.Sid] = publication;
                instruction.Publication = publication;
                instruction.Finish(false);
                Room.RaiseLocalTrackPublished(publication, this);
            });
            return instruction;
        }

        public UnpublishTrackInstruction UnpublishTrack(ILocalTrack localTrack, bool stopOnUnpublish)
        {
            var instruction = new UnpublishTrackInstruction();
            var link = Room?.Link;
            var dispatcher = link?.Dispatcher ?? Dispatcher.Current();
            var sid = localTrack?.Sid;
            if (link == null || sid == null || !TrackMap.TryGetValue(sid, out var publication)
                || !link.Server.Unpublish(link.Member, sid))
            {
                Debug.LogError("LiveKit: UnpublishTrack failed: track not published");
                dispatcher.Post(() => instruction.Finish(true));
                return instruction;
            }
            if (stopOnUnpublish && localTrack is LocalAudioTrack audio) audio.Source?.Stop();
            dispatcher.Post(() =>
            {
                TrackMap.Remove(sid);
                instruction.Finish(false);
                if (!link.Dead) Room.RaiseLocalTrackUnpublished((LocalTrackPublication)publication, this);
            });
            return instruction;
        }
    }
}
