/*
 * Lists the player movement states; each member carries its protobuf name in upper case, and None
 * is zero, so an unset status reads as None.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#nullable enable

namespace Metaverse
{
    public enum PlayerStatus
    {
        [Google.Protobuf.Reflection.OriginalName("NONE")] None = 0,
        [Google.Protobuf.Reflection.OriginalName("RUNNING")] Running = 1,
        [Google.Protobuf.Reflection.OriginalName("WALKING")] Walking = 2,
        [Google.Protobuf.Reflection.OriginalName("IDLE")] Idle = 3,
        [Google.Protobuf.Reflection.OriginalName("SITTING")] Sitting = 4,
    }
}
