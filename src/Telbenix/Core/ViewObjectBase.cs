/*
 * A view that shows and hides itself, either through an Animancer clip transition or, without a
 * clip, by switching a CanvasGroup's alpha and active state. On each change it tells every
 * AnimationUI beneath it to play the matching action ("SHOW", "IDLE", "HIDE"). Its lifecycle comes
 * from the scene container through ObjectBaseWithSceneScopeInstaller. OnInitialized creates the
 * VisualStatus property, caches the AnimationUI children and optionally hides at once. Every Show
 * or Hide variant moves the status through SHOWING then SHOWN, or HIDING then HIDDEN. The async
 * versions wait on every tracked state and stop on either RunCT or the caller's token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using UnityEngine;
using Object = System.Object;

namespace Telbenix.Core
{
    [RequireComponent(typeof(AnimancerComponent), typeof(Animator))]
    public abstract class ViewObjectBase : ObjectBaseWithSceneScopeInstaller
    {
        /// <summary>
        /// When true, initialization ends with HideImmediately, so the view starts in HIDDEN and
        /// never stays in NONE.
        /// </summary>
        [OdinSerialize] private readonly bool _isAutoHideOnStarted = true;
        /// <summary>
        /// Filled once by InitializeDirection; AnimationUI components added under the view later
        /// are not included.
        /// </summary>
        private readonly List<AnimationUI> _animationUIs = new();
        [OdinSerialize] private readonly ClipTransition _showTransition = new();
        [OdinSerialize] private readonly ClipTransition _hideTransition = new();
        
        private CanvasGroup? _rootCanvasGroup;
        /// <summary>
        /// Finds the first CanvasGroup on this object or its descendants, inactive ones included,
        /// and caches it; if none exists the lookup repeats on every access and the alpha
        /// assignments throw.
        /// </summary>
        public CanvasGroup RootCanvasGroup
        {
            get
            {
                if (_rootCanvasGroup == null) // Lazy Load
                {
                    _rootCanvasGroup = GetComponentInChildren<CanvasGroup>(true);
                }

                return _rootCanvasGroup;
            }
        }

        /// <summary>
        /// Null before OnInitialized and after teardown; Show and Hide dereference it with !, so
        /// calling them outside that window throws NullReferenceException.
        /// </summary>
        protected ReactiveProperty<VisualStatus>? _currentVisualStatus;
        public ReadOnlyReactiveProperty<VisualStatus>? CurrentVisualStatus => _currentVisualStatus;

        // Lifecycle
        
        protected override void OnInitialized()
        {
            base.OnInitialized();

            _currentVisualStatus = new ReactiveProperty<VisualStatus>(VisualStatus.NONE);
            
            // AddToFirstDisposable registers this teardown so completing and disposing the
            // property happens with the rest of the view's disposables.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _currentVisualStatus?.OnCompleted();
                _currentVisualStatus?.Dispose();
                _currentVisualStatus = null;
            }));
            
            // Must come before HideImmediately, because PlayDirection walks _animationUIs.
            InitializeDirection();

            if (_isAutoHideOnStarted)
            {
                // Hide
                HideImmediately();
            }
        }

        private void InitializeDirection()
        {
            _animationUIs.Clear();
            _animationUIs.AddRange(GetComponentsInChildren<AnimationUI>(true));
        }

        public virtual async UniTask Show(CancellationToken cancellationToken = default)
        {
            // Linking the tokens means a destroyed view (RunCT cancelled) or a cancelled caller
            // ends the wait; WaitUntil then throws OperationCanceledException and the status stays
            // SHOWING.
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);

            _currentVisualStatus!.Value = VisualStatus.SHOWING;

            if (_showTransition?.Clip != null)
            {
                // The list starts with the clip's state and gets each AnimationUI's SHOW state
                // added; IDLE states are not tracked, so the wait does not cover them.
                var states = new List<AnimancerState>
                {
                    _animancer.Play(_showTransition)
                };
                
                PlayDirection("SHOW", false, states);
                PlayDirection("IDLE", false);
                
                await UniTask.WaitUntil(() =>
                {
                    // A state counts as finished when null, not playing, or at NormalizedTime 1.0
                    // or more; a 2-second clip 1.5 seconds in is at 0.75, so waiting continues,
                    // rechecked once per Update.
                    return states.All(state => state == null || !state.IsPlaying || state.NormalizedTime >= 1.0f);
                }, PlayerLoopTiming.Update, linkedCTS.Token);
            }
            else
            {
                // Without a clip there is nothing to wait for: the group is shown at once and the
                // status reaches SHOWN within the same call.
                RootCanvasGroup.alpha = 1.0f;
                RootCanvasGroup.gameObject.SetActive(true);
                
                PlayDirection("SHOW", false);
                PlayDirection("IDLE", false);
            }

            _currentVisualStatus.Value = VisualStatus.SHOWN;
        }
        
        public virtual void ShowImmediately()
        {
            _currentVisualStatus!.Value = VisualStatus.SHOWING;

            if (_showTransition?.Clip != null)
            {
                // A fade of 0 and NormalizedTime 1.0 put the clip at its end with no cross-fade,
                // and isImmediately true passes the same jump on to the AnimationUIs.
                _animancer.Play(_showTransition, 0f, FadeMode.FixedSpeed).NormalizedTime = 1.0f;
                
                PlayDirection("SHOW", true);
                PlayDirection("IDLE", true);
            }
            else
            {
                RootCanvasGroup.alpha = 1.0f;
                RootCanvasGroup.gameObject.SetActive(true);
                
                PlayDirection("SHOW", true);
                PlayDirection("IDLE", true);
            }

            _currentVisualStatus.Value = VisualStatus.SHOWN;
        }
        
        public virtual async UniTask Hide(CancellationToken cancellationToken = default)
        {
            using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);

            _currentVisualStatus!.Value = VisualStatus.HIDING;

            // Mirrors Show but plays only HIDE, with no IDLE afterwards.
            if (_hideTransition?.Clip != null)
            {
                var states = new List<AnimancerState>
                {
                    _animancer.Play(_hideTransition)
                };

                PlayDirection("HIDE", false, states);
                
                await UniTask.WaitUntil(() =>
                {
                    return states.All(state => state == null || !state.IsPlaying || state.NormalizedTime >= 1.0f);
                }, PlayerLoopTiming.Update, linkedCTS.Token);
            }
            else
            {
                // With no clip, alpha 0 plus deactivating the group's GameObject hides the view in
                // one step, and no wait follows.
                RootCanvasGroup.alpha = 0.0f;
                RootCanvasGroup.gameObject.SetActive(false);
                
                PlayDirection("HIDE", false);
            }

            _currentVisualStatus.Value = VisualStatus.HIDDEN;
        }
        
        public virtual void HideImmediately()
        {
            _currentVisualStatus!.Value = VisualStatus.HIDING;

            if (_hideTransition?.Clip != null)
            {
                // Jumps the hide clip straight to its end, in the same way ShowImmediately does
                // for the show clip.
                _animancer.Play(_hideTransition, 0f, FadeMode.FixedSpeed).NormalizedTime = 1.0f;
                
                PlayDirection("HIDE", true);
            }
            else
            {
                RootCanvasGroup.alpha = 0.0f;
                RootCanvasGroup.gameObject.SetActive(false);
                
                PlayDirection("HIDE", true);
            }

            _currentVisualStatus.Value = VisualStatus.HIDDEN;
        }
        
        /// <summary>
        /// When a list is given, each AnimationUI's returned AnimancerState is appended so the
        /// caller's wait includes it; otherwise the returned states are discarded.
        /// </summary>
        private void PlayDirection(string actionName, bool isImmediately, List<AnimancerState>? states = null)
        {
            foreach (var direction in _animationUIs)
            {
                if (states != null)
                {
                    states.Add(direction.Play(actionName, isImmediately));
                }
                else
                {
                    direction.Play(actionName, isImmediately);
                }
            }
        }

        #region Inspector

        /// <summary>
        /// Required by the RequireComponent attribute and taken from this GameObject by Reset or
        /// OnValidate; Show and Hide play their clips through it.
        /// </summary>
        [OdinSerialize] private AnimancerComponent _animancer = null!;

        private void Reset()
        {
            _animancer = GetComponent<AnimancerComponent>();
        }

        private void OnValidate()
        {
            // Only a missing reference is refilled, so one assigned by hand survives validation.
            if (_animancer == null)
            {
                _animancer = GetComponent<AnimancerComponent>();
            }
        }

        #endregion

        /// <summary>
        /// NONE holds only until the first Show or Hide, or until the automatic hide during
        /// initialization.
        /// </summary>
        public enum VisualStatus
        {
            NONE,
            SHOWING,
            SHOWN,
            HIDING,
            HIDDEN
        }
    }
}
