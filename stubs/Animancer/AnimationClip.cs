// Stand-in for UnityEngine's AnimationClip: a named clip with a length in seconds and a loop flag (no curves).
namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }
}
