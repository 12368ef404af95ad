/*
 * Unity component that plays and stops Animancer clip transitions looked up by a string action
 * name in an Odin-serialized dictionary. Play starts one named transition, and the two Stop
 * overloads stop either one named transition or every mapped transition that is playing. Each call
 * takes an isImmediately flag that moves the resulting state's normalized time to 1, its end,
 * instead of letting it run from where it is. Reset and OnValidate fill the Animancer reference
 * from the same GameObject.
 */
using System.Collections.Generic;
using Animancer;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

#nullable enable
namespace Telbenix.Core
{
    [RequireComponent(typeof(Animator), typeof(AnimancerComponent))]
    public class AnimationUI : SerializedMonoBehaviour
    {
        [OdinSerialize]
        private AnimancerComponent _animancer = null!;

        [OdinSerialize]
        private readonly Dictionary<string, ClipTransition> _clipTransitions = new();

        /// <summary>
        /// Returns null when the name is not mapped or its transition has no clip. With
        /// isImmediately set, the state is started and then moved to its end at once rather than
        /// played through.
        /// </summary>
        public AnimancerState? Play(string actionName, bool isImmediately)
        {
            AnimancerState? state = null;

            if (_clipTransitions.TryGetValue(actionName, out ClipTransition clipTransition) && clipTransition.Clip != null)
            {
                if (isImmediately)
                {
                    state = _animancer.Play(clipTransition);
                    state!.NormalizedTime = 1f;
                }
                else
                {
                    state = _animancer.Play(clipTransition);
                }
            }

            return state;
        }

        public void Stop(string actionName, bool isImmediately)
        {
            if (_clipTransitions.TryGetValue(actionName, out ClipTransition clipTransition) && clipTransition.Clip != null)
            {
                // Only a transition that is currently playing is stopped, so stopping an idle name
                // does nothing.
                if (_animancer.IsPlaying(clipTransition))
                {
                    if (isImmediately)
                    {
                        _animancer.Stop(clipTransition).NormalizedTime = 1f;
                    }
                    else
                    {
                        _animancer.Stop(clipTransition);
                    }
                }
            }
        }

        public void Stop(bool isImmediately)
        {
            // Walks every mapped transition and leaves any that are not playing untouched.
            foreach (ClipTransition clipTransition in _clipTransitions.Values)
            {
                if (_animancer.IsPlaying(clipTransition))
                {
                    if (isImmediately)
                    {
                        _animancer.Stop(clipTransition).NormalizedTime = 1f;
                    }
                    else
                    {
                        _animancer.Stop(clipTransition);
                    }
                }
            }
        }

        protected virtual void Reset()
        {
            _animancer = GetComponent<AnimancerComponent>();
        }

        /// <summary>
        /// Fills the reference only when it is empty, so a value assigned in the inspector is kept,
        /// whereas Reset always overwrites it.
        /// </summary>
        protected virtual void OnValidate()
        {
            if (_animancer == null)
            {
                _animancer = GetComponent<AnimancerComponent>();
            }
        }
    }
}
