// Stand-in for Animancer's posing of the animated objects: after the frame's Update, each layer's current
// state, while it plays or keeps weight, poses its clip's curves at its time (see AnimationClip.SamplePose).
namespace Animancer
{
    public partial class AnimancerComponent
    {
        private void LateUpdate()
        {
            foreach (var layer in Layers.All)
            {
                var state = layer.CurrentState;
                if (state?.Clip != null && (state.IsPlaying || state.Weight > 0f))
                    state.Clip.SamplePose(gameObject, System.Math.Min(state.Time, state.Length));
            }
        }
    }
}
