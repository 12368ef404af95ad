// Stand-in for Animancer: AnimancerComponent with its layers, states that start when played, advance with
// the engine's Time each frame, fade in and out, and raise their end event once past their clip's length;
// ClipTransition, ITransition and FadeMode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    public enum FadeMode
    {
        /// <summary>The weight moves at 1/fadeDuration per second.</summary>
        FixedSpeed
    }

    public interface ITransition
    {
        /// <summary>The key its state is kept under, so playing it again reuses that state.</summary>
        object Key { get; }
        float FadeDuration { get; }
        AnimancerState CreateState();
        void Apply(AnimancerState state);
    }

    [Serializable]
    public partial class ClipTransition : ITransition
    {
        public AnimationClip Clip { get; set; }
        public float Speed { get; set; } = 1f;
        public float FadeDuration { get; set; } = 0.25f;

        public object Key => Clip;

        public AnimancerState CreateState() => new AnimancerState(Clip);

        public void Apply(AnimancerState state)
        {
            state.Speed = Speed;
        }
    }

    public partial class AnimancerEvent
    {
        public partial class Sequence
        {
            /// <summary>Called every frame the state is past its end (each loop for a looping clip).</summary>
            public Action OnEnd { get; set; }
        }
    }

    public partial class AnimancerState
    {
        private float _targetWeight;
        private float _fadeSpeed;

        public AnimancerState(AnimationClip clip)
        {
            Clip = clip;
        }

        public AnimationClip Clip { get; }
        public bool IsPlaying { get; set; }
        public float Time { get; set; }
        public float Speed { get; set; } = 1f;
        public float Weight { get; private set; }
        public float Length => Clip != null ? Clip.length : 0f;
        public AnimancerEvent.Sequence Events { get; } = new();

        public Action OnEnd
        {
            get => Events.OnEnd;
            set => Events.OnEnd = value;
        }

        /// <summary>Time over length; a clip without length counts as at its end.</summary>
        public float NormalizedTime
        {
            get => Length > 0f ? Time / Length : 1f;
            set => Time = value * Length;
        }

        /// <summary>Stops and rewinds, as Animancer does.</summary>
        public void Stop()
        {
            IsPlaying = false;
            Weight = 0f;
            _fadeSpeed = 0f;
            Time = 0f;
        }

        internal void StartFade(float targetWeight, float fadeDuration)
        {
            _targetWeight = targetWeight;
            if (fadeDuration <= 0f)
            {
                Weight = targetWeight;
                _fadeSpeed = 0f;
            }
            else
            {
                _fadeSpeed = 1f / fadeDuration;
            }
        }

        internal void Update(float deltaTime)
        {
            if (_fadeSpeed > 0f)
            {
                var step = _fadeSpeed * deltaTime;
                Weight = Math.Abs(_targetWeight - Weight) <= step ? _targetWeight : Weight + Math.Sign(_targetWeight - Weight) * step;
                if (Weight == _targetWeight)
                {
                    _fadeSpeed = 0f;
                    if (_targetWeight == 0f)
                    {
                        // A state faded out is stopped.
                        Stop();
                    }
                }
            }

            if (!IsPlaying)
            {
                return;
            }

            var before = NormalizedTime;
            Time += deltaTime * Speed;
            var after = NormalizedTime;

            var isLooping = Clip != null && Clip.isLooping;
            var passedEnd = isLooping ? Math.Floor(after) > Math.Floor(before) : after >= 1f;
            if (passedEnd)
            {
                Events.OnEnd?.Invoke();
            }
        }

        internal void Play(float fadeDuration)
        {
            IsPlaying = true;
            StartFade(1f, fadeDuration);
        }
    }

    public partial class AnimancerLayer
    {
        private readonly Dictionary<object, AnimancerState> _states = new();

        public AnimancerState CurrentState { get; private set; }

        public AnimancerState Play(AnimationClip clip) => Play(clip, 0f, FadeMode.FixedSpeed);

        public AnimancerState Play(AnimationClip clip, float fadeDuration, FadeMode mode)
        {
            return Play(GetOrCreateState(clip, () => new AnimancerState(clip)), fadeDuration);
        }

        public AnimancerState Play(ITransition transition) => Play(transition, transition.FadeDuration, FadeMode.FixedSpeed);

        public AnimancerState Play(ITransition transition, float fadeDuration, FadeMode mode)
        {
            var state = GetOrCreateState(transition.Key, transition.CreateState);
            transition.Apply(state);
            return Play(state, fadeDuration);
        }

        internal AnimancerState GetState(object key)
        {
            return key != null && _states.TryGetValue(key, out var state) ? state : null;
        }

        private AnimancerState GetOrCreateState(object key, Func<AnimancerState> create)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key), "Animancer cannot play a missing clip.");
            }

            if (!_states.TryGetValue(key, out var state))
            {
                state = create();
                _states.Add(key, state);
            }
            return state;
        }

        /// <summary>
        /// The played state keeps its time if it is already playing (a stopped one starts from 0); the others
        /// stop at once, or fade out and stop when a fade is given. Its end event is cleared.
        /// </summary>
        private AnimancerState Play(AnimancerState state, float fadeDuration)
        {
            foreach (var other in _states.Values)
            {
                if (other == state)
                {
                    continue;
                }

                if (fadeDuration <= 0f)
                {
                    other.Stop();
                }
                else if (other.IsPlaying || other.Weight > 0f)
                {
                    other.StartFade(0f, fadeDuration);
                }
            }

            state.Events.OnEnd = null;
            state.Play(fadeDuration);
            CurrentState = state;
            return state;
        }

        internal void Update(float deltaTime)
        {
            foreach (var state in new List<AnimancerState>(_states.Values))
            {
                state.Update(deltaTime);
            }
        }
    }

    public partial class AnimancerLayerList
    {
        private readonly List<AnimancerLayer> _layers = new();
        internal AnimancerComponent Owner;

        /// <summary>Layers are made on first use, as Animancer adds them when an index beyond the count is asked for.</summary>
        public AnimancerLayer this[int index]
        {
            get
            {
                while (_layers.Count <= index)
                {
                    _layers.Add(new AnimancerLayer { Component = Owner });
                }
                return _layers[index];
            }
        }

        internal IEnumerable<AnimancerLayer> All => _layers;
    }

    public partial class AnimancerComponent : MonoBehaviour
    {
        private AnimancerLayerList _layers;
        public AnimancerLayerList Layers => _layers ??= new AnimancerLayerList { Owner = this };

        public AnimancerState Play(AnimationClip clip) => Layers[0].Play(clip);

        public AnimancerState Play(ITransition transition) => Layers[0].Play(transition);

        public AnimancerState Play(ITransition transition, float fadeDuration, FadeMode mode) => Layers[0].Play(transition, fadeDuration, mode);

        public bool IsPlaying(ITransition transition)
        {
            var state = FindState(transition.Key);
            return state != null && state.IsPlaying;
        }

        /// <summary>Stops and rewinds the transition's state; null when it was never played.</summary>
        public AnimancerState Stop(ITransition transition)
        {
            var state = FindState(transition.Key);
            state?.Stop();
            return state;
        }

        private AnimancerState FindState(object key)
        {
            foreach (var layer in Layers.All)
            {
                var state = layer.GetState(key);
                if (state != null)
                {
                    return state;
                }
            }
            return null;
        }

        private void Update()
        {
            var deltaTime = UnityEngine.Time.deltaTime;
            foreach (var layer in new List<AnimancerLayer>(Layers.All))
            {
                layer.Update(deltaTime);
            }
        }
    }
}
