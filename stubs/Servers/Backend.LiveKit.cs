// Stand-in backend's link to the LiveKit stand-in: the server URL it hands out, the join tokens it signs
// with the server's API key and secret, and the participant removals it asks the room server for.
using System;
using LiveKit.Server;

namespace Servers
{
    public static partial class Backend
    {
        private static string liveKitUrl, liveKitApiKey, liveKitApiSecret;

        /// <summary>Points the backend at a LiveKit stand-in (its URL and one of its key/secret pairs).</summary>
        public static void UseLiveKit(string url, string apiKey, string apiSecret)
        {
            lock (Gate)
            {
                liveKitUrl = url;
                liveKitApiKey = apiKey;
                liveKitApiSecret = apiSecret;
            }
        }

        /// <summary>The LiveKit URL handed to clients, or null while none is set.</summary>
        private static string LiveKitUrl()
        {
            lock (Gate) return liveKitUrl;
        }

        private static string IssueLiveKitToken(string identity, string name, string room)
        {
            string key, secret;
            lock (Gate)
            {
                key = liveKitApiKey;
                secret = liveKitApiSecret;
            }
            return TokenSigner.Create(key, secret, identity, name, room, ttl: TimeSpan.FromHours(6));
        }

        private static bool RemoveFromLiveKitRoom(string room, string identity) =>
            RoomServer.Find(LiveKitUrl())?.RemoveParticipant(room, identity) ?? false;
    }
}
