// Stand-in backend's link to the LiveKit stand-in: the server URL it hands out, the tokens it signs and
// the participant removals it asks for.
using System;

namespace Servers
{
    public static partial class Backend
    {
        private static string LiveKitUrl() => null; // TODO livekit

        private static string IssueLiveKitToken(string identity, string name, string room) => throw new NotImplementedException();

        private static bool RemoveFromLiveKitRoom(string room, string identity) => false;
    }
}
