// Stand-in for Animancer's playing by key and its NamedAnimancerComponent: a component whose clips are
// known by name, so that any of its layers can Play("clip name"). A state played on another layer is
// moved to this one, as Animancer keeps one state per key across the component.
using System;
using UnityEngine;

namespace Animancer
{
    public partial class AnimancerLayer
    {
        internal AnimancerComponent Component;

        /// <summary>Plays the state registered under key (for a NamedAnimancerComponent, a clip's name).</summary>
        public AnimancerState Play(object key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key), "Animancer cannot play a null key.");
            var state = GetState(key) ?? Component?.TakeState(key, this)
                        ?? throw new ArgumentException($"No state is registered with the key '{key}'.", nameof(key));
            return Play(state, 0f);
        }

        internal void Adopt(object key, AnimancerState state) => _states[key] = state;

        internal bool Release(object key) => _states.Remove(key);
    }

    public partial class AnimancerComponent
    {
        /// <summary>The state under key on another layer (moved to layer), or a new one for a named clip; else null.</summary>
        internal AnimancerState TakeState(object key, AnimancerLayer layer)
        {
            foreach (var other in Layers.All)
            {
                var state = other == layer ? null : other.GetState(key);
                if (state == null) continue;
                other.Release(key);
                layer.Adopt(key, state);
                return state;
            }
            var clip = FindNamedClip(key as string);
            if (clip == null) return null;
            var created = new AnimancerState(clip);
            layer.Adopt(key, created);
            return created;
        }

        protected virtual AnimationClip FindNamedClip(string name) => null;
    }

    public partial class NamedAnimancerComponent : AnimancerComponent
    {
        [SerializeField] private AnimationClip[] _Animations = Array.Empty<AnimationClip>();

        public AnimationClip[] Animations
        {
            get => _Animations;
            set => _Animations = value ?? Array.Empty<AnimationClip>();
        }

        protected override AnimationClip FindNamedClip(string name) =>
            name == null ? null : Array.Find(_Animations, c => c != null && c.name == name);
    }
}
