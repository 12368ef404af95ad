/*
 * Drives the avatar's animation through a state machine of nine nested state objects that share
 * the IState interface, all created once in Start and reused. ChangeState is the single switch
 * point. It respects the current state's CanBeInterrupted unless interruptFlag is set, exits the
 * old state, enters the new one and raises OnStateChanged. Unity's Update forwards to the current
 * state only. That state's Update and coroutines (started on this MonoBehaviour) poll shared
 * LivekitTopicHandler flags and call ChangeState themselves, for example Default to Speaking when
 * the agent talks and back to Default when it stops, or a timeout back to Idle. The states read
 * this manager's private fields and play clips through AnimationController, while LateUpdate
 * zeroes the mouth blendshapes whenever the agent speaks outside Speaking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Utils;

public class AnimationManager : MonoBehaviour
{
    /// <summary>
    /// Read by ChangeState's guard: while true, a change is allowed past a state that cannot be
    /// interrupted. Only the setter clears it, and only in the non-interruptible case, so setting
    /// it while the current state is interruptible leaves it true.
    /// </summary>
    private bool interruptFlag = false;

    public bool InterruptFlag
    {
        get => interruptFlag;
        // Trace: during Dance (CanBeInterrupted false), setting true logs, marks Dance
        // interruptible, calls its Exit and clears the flag in the same call. Pollers such as
        // DanceState.Update therefore see true only if it was set while the state was already
        // interruptible.
        set
        {
            interruptFlag = value;
            // The second operand parses as (!currentState.CanBeInterrupted) == true, so this
            // branch runs only when setting true on a non-interruptible state.
            if (interruptFlag && !currentState.CanBeInterrupted == true)
            {
                CustomLogger.Log(this, $"Interrupting current state {currentState} and can be interrupted {currentState.CanBeInterrupted}");
                if (!currentState.CanBeInterrupted)
                {
                    // Marking the state interruptible before Exit lets a later ChangeState pass
                    // the guard even though the flag is cleared below. The exited state stays
                    // currentState until that call.
                    currentState.CanBeInterrupted = true;
                    currentState.Exit();
                }
                interruptFlag = false;
            }
        }
    }

    [Header("References")]
    GameObject Kristy;
    /// <summary>
    /// Assigned in Start only after the first ChangeState. DanceState re-enables it when a dance
    /// ends.
    /// </summary>
    FIMSpace.FLook.FLookAnimator lookAnimator;

    /// <summary>
    /// Found with FindAnyObjectByType and handed to the Idle, Listening and Startup constructors.
    /// AnimationState falls back to it only when ScriptManager.AnimationController is null.
    /// </summary>
    AnimationController animationController;
    /// <summary>
    /// Taken from the Kristy object. LateUpdate walks its mouthBlendshapes, and AnimationState
    /// reads its currentGender for the language setting.
    /// </summary>
    MouthBlendshapeCollector mouthBlendshapeCollector;

    LivekitController livekitController;
    LivekitTopicHandler livekitTopicHandler;
    ChatSystem chatSystem;

    // State instances
    IState currentState;
    /// <summary>
    /// One instance per state, built in Start and reused on every entry, so per-entry fields
    /// (coroutine handles, flags, cached lists) carry over between visits.
    /// </summary>
    IdleState idleState;
    DefaultState defaultState;
    AnimationState animationState;
    SpeakingState speakingState;
    ListeningState listeningState;
    ThinkingState thinkingState;
    DanceState danceState;
    StartupState startupState;
    PoseState poseState;

    /// <summary>
    /// Set by DanceState and read by SpeakingState, which stays in Speaking after the agent stops
    /// talking while this is true.
    /// </summary>
    public bool isDancing = false;

    // The main dictionary: emotion/animation mapping
    // "normal": [(anim1), (anim2), ...], "interesting": [...], etc.
    private Dictionary<string, List<AnimationDataJsonLoader.AnimationData>> animationDictionary;

    /// <summary>
    /// The panel is hidden at the end of Start, shown by DanceState.Enter and hidden again by
    /// DanceState.Exit.
    /// </summary>
    [Header("UI Elements")]
    public GameObject danceModeGameObject;

    /// <summary>
    /// Gates most logging. The interrupt log in the InterruptFlag setter and the dance-panel log in
    /// DanceState.Enter print regardless.
    /// </summary>
    [Header("Debug")]
    [SerializeField] private bool showDebugLogs;

    #region Unity Lifecycle

    private void Start()
    {
        // Basic init; the "Kristy" tag is the fallback, needed before the mouth lookup below
        Kristy = GameObject.FindGameObjectWithTag("Character") ?? GameObject.FindGameObjectWithTag("Kristy");

        // livekitController must be assigned before the state objects are built, because the
        // DanceState constructor copies it.
        livekitController = ScriptManager.LivekitController;
        livekitTopicHandler = ScriptManager.LivekitTopicHandler;

        // Keys are category names. AnimationState looks up the requested emotion here, DanceState
        // plays the song name as a category and PoseState indexes the "pose" key directly.
        animationDictionary = AnimationDataJsonLoader.Instance.GetEmotionDictionary();

        animationController = FindAnyObjectByType<AnimationController>();
        mouthBlendshapeCollector = Kristy.GetComponent<MouthBlendshapeCollector>();

        chatSystem = ScriptManager.ChatSystem;

        // Create states
        idleState = new IdleState(this, animationController);
        defaultState = new DefaultState(this);
        animationState = new AnimationState(this);
        speakingState = new SpeakingState(this);
        listeningState = new ListeningState(this, animationController);
        thinkingState = new ThinkingState(this);
        // The constructor copies livekitController now; replacing the manager's field later does
        // not reach this state.
        danceState = new DanceState(this);
        startupState = new StartupState(this, animationController);
        poseState = new PoseState(this);

        // This runs before the lookAnimator lookup below, so states entered now cannot rely on it
        // yet.
        ChangeState(AnimState.Idle);

        // Safety checks
        if (Kristy == null)
        {
            // Repeats the fallback tag lookup already tried at the top of Start. The error is
            // logged only when showDebugLogs is on.
            Kristy = GameObject.FindGameObjectWithTag("Kristy");
            if (Kristy == null && showDebugLogs)
            {
                CustomLogger.LogError(this, "Kristy GameObject not found in the hierarchy!");
            }
        }

        if (Kristy != null)
        {
            lookAnimator = Kristy.GetComponent<FIMSpace.FLook.FLookAnimator>();
        }

        if (danceModeGameObject != null)
        {
            // Keeps the dance panel hidden until DanceState.Enter turns it on.
            danceModeGameObject.SetActive(false);
        }
    }   

    private void Update()
    {
        // Only the active state ticks. States change state from inside this call, so a transition
        // can happen mid-frame.
        currentState?.Update();
    }

    private void LateUpdate()
    {
        if (ScriptManager.LivekitTopicHandler != null)
        {
            if (ScriptManager.LivekitTopicHandler.m_IsAgentSpeaking)
            {
                int i = 0;
                foreach (BlendShapeInfo blendShape in mouthBlendshapeCollector.mouthBlendshapes)
                {
                    // Zeroing happens only outside Speaking, so in that state the animated mouth
                    // weights are left untouched.
                    if (currentState.StateID != AnimState.Speaking)
                    {
                        // LateUpdate runs after the Animator has written this frame's pose, so
                        // zero written here overrides mouth weights animated by the other states.
                        mouthBlendshapeCollector.faceMesh.SetBlendShapeWeight(blendShape.index, 0f);
                        i++;
                    }
                }
            }
        }
    }

    #endregion

    #region Public Functions

    /// <summary>
    /// Example: in Dance with CanBeInterrupted false and interruptFlag false, a request for Default
    /// logs a warning and returns. A request for Dance passes the first check and then stops at the
    /// same-state check below. A repeated request never re-runs Enter.
    /// </summary>
    public void ChangeState(AnimState newState, string category = null, float intensity = 1f, bool skipIntensity = false)
    {
        // If the current state can't be interrupted, we skip the change unless forced
        if (currentState != null && !currentState.CanBeInterrupted && !interruptFlag)
        {
            if (currentState.StateID != newState)
            {
                if (showDebugLogs)
                {
                    CustomLogger.LogWarning(this, $"State '{currentState.StateID}' cannot be interrupted. Skipping change to '{newState}'.");
                }
                return;
            }
        }

        // A state cannot be re-entered to restart its animation; it must first change to another
        // state.
        if (currentState != null && currentState.StateID == newState)
        {
            if (showDebugLogs)
            {
                CustomLogger.Log(this, $"Already in {newState}, skipping...");
            }
            return;
        }

        // Exit runs before the switch, so the old state stops its coroutines before the new one
        // starts any. When a state calls ChangeState after calling its own Exit, Exit runs twice.
        currentState?.Exit();

        // Every enum member maps to its reused instance. Any value outside the nine, such as a
        // cast int, falls back to Idle.
        switch (newState)
        {
            case AnimState.Idle: currentState = idleState; break;
            case AnimState.Default: currentState = defaultState; break;
            case AnimState.Animation: currentState = animationState; break;
            case AnimState.Speaking: currentState = speakingState; break;
            case AnimState.Listening: currentState = listeningState; break;
            case AnimState.Thinking: currentState = thinkingState; break;
            case AnimState.Dance: currentState = danceState; break;
            case AnimState.Startup: currentState = startupState; break;
            case AnimState.Pose: currentState = poseState; break;
            default: currentState = idleState; break;
        }

        // Prepare new state
        currentState.Enter(category, intensity, skipIntensity);
        // Listeners get the requested value even when the default branch picked Idle. If Enter
        // itself calls ChangeState synchronously, the nested change's event fires before this one.
        OnStateChanged?.Invoke(newState);

        if (showDebugLogs)
        {
            CustomLogger.Log(this, $"Changed state to: {newState} (category:{category}, intensity:{intensity}, skip:{skipIntensity})");
        }
    }

    /// <summary>
    /// Initialized with the instance, so it is non-null before Start and Invoke is always safe to
    /// reach.
    /// </summary>
    public UnityEvent<AnimState> OnStateChanged = new UnityEvent<AnimState>();

    public IState GetCurrentState()
    {
        return currentState;
    }

    #endregion

    #region State Definitions
    /// <summary>
    /// The value passed to ChangeState selects which prebuilt state object becomes current.
    /// </summary>
    public enum AnimState
    {
        Idle,
        Default,
        Animation,
        Speaking,
        Listening,
        Thinking,
        Dance,
        Startup,
        Pose
    }

    /// <summary>
    /// Enter receives the ChangeState arguments and Update is called once per frame only while the
    /// state is current. CanBeInterrupted is settable so the manager and the states can unlock a
    /// state mid-run.
    /// </summary>
    public interface IState
    {
        AnimState StateID { get; }
        bool CanBeInterrupted { get; set; }
        void Enter(string category = null, float intensity = 1f, bool skipIntensity = false);
        void Update();
        void Exit();
    }

    /// <summary>
    /// Holds for a fixed five seconds with CanBeInterrupted left at false, so other changes are
    /// skipped during that time unless interruptFlag is set; it then moves to Default.
    /// </summary>
    private class StartupState : IState
    {
        private AnimationManager mgr;
        private AnimationController ctrl;
        private Coroutine startupRoutine;

        public AnimState StateID => AnimState.Startup;
        /// <summary>
        /// No initializer, so it starts false. The routine sets it true just before leaving, and it
        /// stays true for later entries.
        /// </summary>
        public bool CanBeInterrupted { get; set; }

        public StartupState(AnimationManager manager, AnimationController controller)
        {
            mgr = manager;
            ctrl = controller;
        }

        public void Enter(string category = null, float intensity = 1f, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: StartupState");
                
            }

            // Play the "StartUpAnimation" from the AnimationController on the baseLayer
            if (ctrl.StartUpAnimation != null)
            {
                if (mgr.showDebugLogs)
                {
                    CustomLogger.Log(mgr, "Playing startup animation...");
                }

                // Played straight on baseLayer by clip, unlike the other states, which go through
                // PlayAnimationCategory or PlayLayerAnimation.
                ctrl.baseLayer.Play(ctrl.StartUpAnimation);
            }
            else if (mgr.showDebugLogs)
            {
                CustomLogger.LogWarning(mgr, "StartUpAnimation is not assigned!");
            }

            // Instead of checking for a clip length, 
            // we just wait for, say, 5 seconds, then go to Default.
            startupRoutine = mgr.StartCoroutine(StartupRoutine());
        }

        public void Update()
        {
            // nothing
        }

        /// <summary>
        /// Stopping the timer here cancels the automatic move to Default when the state is left
        /// early through an interrupt.
        /// </summary>
        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: StartupState");
            }

            if (startupRoutine != null)
            {
                mgr.StopCoroutine(startupRoutine);
                startupRoutine = null;
            }
        }

        IEnumerator StartupRoutine()
        {
            yield return new WaitForSeconds(5.0f);
            CanBeInterrupted = true;
            // CanBeInterrupted was set true on the line above, so this call passes ChangeState's
            // guard without interruptFlag.
            mgr.ChangeState(AnimState.Default);
        }
    }

    /// <summary>
    /// Idle never leaves by itself: its coroutine loops forever and only another ChangeState ends
    /// it.
    /// </summary>
    private class IdleState : IState
    {
        private AnimationManager mgr;
        private AnimationController ctrl;
        private Coroutine idleLoop;

        public AnimState StateID => AnimState.Idle;
        public bool CanBeInterrupted { get; set; } = true;

        public IdleState(AnimationManager manager, AnimationController controller)
        {
            mgr = manager;
            ctrl = controller;
        }

        public void Enter(string category = null, float intensity = 1f, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: IdleState");
            }

            // The handle is kept so Exit can stop the endless loop. Without it the routine would
            // keep running on the manager after Idle is left.
            idleLoop = mgr.StartCoroutine(IdleRoutine());
        }

        public void Update()
        {
            // nothing
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: IdleState");
            }

            if (idleLoop != null)
            {
                mgr.StopCoroutine(idleLoop);
                idleLoop = null;
            }
        }

        /// <summary>
        /// Both clips are requested in the same frame with no wait in between, and then the routine
        /// only waits.
        /// </summary>
        IEnumerator IdleRoutine()
        {
            // 1) Start up animation if assigned (one-shot)
            if (ctrl.StartUpAnimation != null)
            {
                if (mgr.showDebugLogs)
                    CustomLogger.Log(mgr, "Idle: Playing Startup Animation once");

                ctrl.PlayLayerAnimation(ctrl.StartUpAnimation, 0f, true, 1f, true);
            }
            else if (mgr.showDebugLogs)
            {
                CustomLogger.LogWarning(mgr, "Idle: StartupAnimation is null!");
            }

            // 2) Then play continuous Default
            if (ctrl.faceLayerDefault != null)
            {
                if (mgr.showDebugLogs)
                    CustomLogger.Log(mgr, "Idle: Playing Idle Animation");

                ctrl.PlayLayerAnimation(ctrl.faceLayerDefault, 0f, true, 1f, true);
            }
            else if (mgr.showDebugLogs)
            {
                CustomLogger.LogWarning(mgr, "Idle: DafeultAnimation is null!");
            }

            // 3) Then keep waiting every X seconds
            float interval = 5f;
            // Each pass waits five seconds and does nothing else, so the loop only keeps the
            // coroutine alive until Exit stops it.
            while (true)
            {
                yield return new WaitForSeconds(interval);
            }
        }
    }

    /// <summary>
    /// Plays the "default" category once and returns to Idle when it ends. Its Update switches to
    /// Speaking as soon as the agent speaks, which also stops the routine through Exit.
    /// </summary>
    private class DefaultState : IState
    {
        private AnimationManager mgr;
        private Coroutine defaultRoutine;
        public AnimState StateID => AnimState.Default;
        public bool CanBeInterrupted { get; set; } = true;

        public DefaultState(AnimationManager manager)
        {
            mgr = manager;
        }

        public void Enter(string category = null, float intensity = 1f, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: DefaultState");
            }
            defaultRoutine = mgr.StartCoroutine(DefaultRoutine());
        }

        public void Update()
        {
            // Polled every frame, so Default and Speaking alternate with the LivekitTopicHandler
            // flag.
            if (ScriptManager.LivekitTopicHandler.m_IsAgentSpeaking)
            {
                mgr.ChangeState(AnimState.Speaking);
            }
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: DefaultState");
            }

            if (defaultRoutine != null)
            {
                mgr.StopCoroutine(defaultRoutine);
                defaultRoutine = null;
            }
        }

        IEnumerator DefaultRoutine()
        {
            // The wait sits after the try block because C# does not allow yield return inside a
            // try that has a catch clause. A failed play is logged only in debug mode, and the
            // wait still follows.
            try
            {
                ScriptManager.AnimationController.PlayAnimationCategory("default", 0.0f, true, 1f, true);
            }
            catch (Exception ex)
            {
                if (mgr.showDebugLogs)
                {
                    CustomLogger.LogError(mgr, $"Error message {ex}");
                }
            }

            yield return mgr.StartCoroutine(ScriptManager.AnimationController.WaitForAnimationEnded());
            // Reaching here means the animation ended while Default was still current; leaving
            // earlier stops the routine first.
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Default animation ended.");
            }

            // Once done, go back to Idle
            mgr.ChangeState(AnimState.Idle);
        }
    }

    /// <summary>
    /// Plays a random body animation for an emotion category plus matching face and eyebrow layers,
    /// then stays put until another ChangeState.
    /// </summary>
    private class AnimationState : IState
    {
        private AnimationManager mgr;
        private Coroutine animRoutine;
        /// <summary>
        /// Set when the category has no animations, so that Update can hand over to Speaking if the
        /// agent talks.
        /// </summary>
        private bool noAvailableAnimation = false;
        public AnimState StateID => AnimState.Animation;
        public bool CanBeInterrupted { get; set; } = true;

        public AnimationState(AnimationManager manager)
        {
            mgr = manager;
        }

        public void Enter(string category, float intensity, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, $"Enter: Emotion => {category} ({intensity})");
            }

            // If empty or null, fallback to "neutral"
            if (string.IsNullOrEmpty(category))
            {
                // A null or empty category is looked up as "neutral" in the dictionary and in the
                // face keys.
                category = "neutral";
            }

            // Cleared on every entry because the single instance is reused.
            noAvailableAnimation = false;
            animRoutine = mgr.StartCoroutine(AnimationRoutine(category, intensity, skipIntensity));
        }

        public void Update()
        {
            // The routine changes to Idle in the same frame it sets the flag, so this check only
            // matters if this state is current again while the flag is still set.
            if (noAvailableAnimation)
            {
                if (ScriptManager.LivekitTopicHandler.m_IsAgentSpeaking)
                {
                    noAvailableAnimation = false;
                    mgr.ChangeState(AnimState.Speaking);
                }
            }
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: AnimationState");
            }

            if (animRoutine != null)
            {
                mgr.StopCoroutine(animRoutine);
                animRoutine = null;
            }
        }

        /// <summary>
        /// A category that is not a key of animationDictionary, or has an empty or null list, sends
        /// the avatar to Idle.
        /// </summary>
        private IEnumerator AnimationRoutine(string category, float intensity, bool skipIntensity = false)
        {
            // 1) Get dictionary items for that category
            mgr.animationDictionary.TryGetValue(category, out List<AnimationDataJsonLoader.AnimationData> availableAnims);

            // No yield happens before this branch, so it runs inside Enter. ChangeState(Idle) is
            // then nested inside the outer ChangeState(Animation), and listeners receive Idle
            // before Animation.
            if (availableAnims == null || availableAnims.Count == 0)
            {
                if (mgr.showDebugLogs)
                {
                    CustomLogger.LogWarning(mgr, $"No animations found for '{category}'! Going to Default...");
                }

                noAvailableAnimation = true;
                mgr.ChangeState(AnimState.Idle);
                yield break;
            }

            // 2) Pick one random animation
            yield return new WaitForFixedUpdate();
            // The integer Range excludes its max, so with three animations the index is 0, 1 or 2.
            int randomIndex = UnityEngine.Random.Range(0, availableAnims.Count);
            AnimationDataJsonLoader.AnimationData selectedAnim = availableAnims[randomIndex];

            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(
                    mgr,
                    $"Selected {category.ToUpper()} anim => {selectedAnim.bodyAnimation} [Index={randomIndex}]"
                );
            }

            if (ScriptManager.AnimationController != null)
            {
                // With category "happy" the keys become "<gender>_happy_face" and
                // "<gender>_happy_eyebrow", where the gender comes from the controller's
                // currentGender.
                string gender = ScriptManager.AnimationController.currentGender;
                string faceEmotionKey = $"{gender}_{category}_face";
                string eyebrowEmotionKey = $"{gender}_{category}_eyebrow";

                // The language is set from the mouth collector's currentGender, a different source
                // from the controller's gender used for the keys above.
                DatabaseLanguageHandler.Instance.SetActiveLanguage(mgr.mouthBlendshapeCollector.currentGender);

                string nogen_faceEmotionKey = $"unknown_{category}_face";
                string nogen_eyebrowEmotionKey = $"unknown_{category}_eyebrow";

                // One face entry carries both eyebrowData and faceData, so only the face key is
                // looked up.
                FacialEntry faceEmotionEntry = DatabaseLanguageHandler.Instance.GetFaceEntry(faceEmotionKey);
                if (faceEmotionEntry != null)
                {
                    ScriptManager.AnimationController.eyebrowLayer.Play(faceEmotionEntry.eyebrowData.name);
                    ScriptManager.AnimationController.faceLayer.Play(faceEmotionEntry.faceData.name);
                }
                else
                {
                    // Fallback
                    ScriptManager.AnimationController.eyebrowLayer.Play(DatabaseLanguageHandler.Instance.GetFaceEntry(nogen_faceEmotionKey)?.eyebrowData.name);
                    // The fallback uses "unknown_<category>_face" for both layers. If that entry
                    // is missing too, the null-conditional passes null to Play.
                    ScriptManager.AnimationController.faceLayer.Play(DatabaseLanguageHandler.Instance.GetFaceEntry(nogen_faceEmotionKey)?.faceData.name);
                }

                // 3) Select the chosen talking animation and intensity
                ScriptManager.AnimationController.SelectAnimation(selectedAnim, category);
            }
            else if (mgr.animationController != null)
            {
                // Reached only when the ScriptManager controller is null. It shows the neutral
                // face and eyebrow and selects no body animation.
                mgr.animationController.faceLayer.Play(DatabaseLanguageHandler.Instance.GetFaceEntry("unknown_neutral_face")?.faceData.name);
                mgr.animationController.eyebrowLayer.Play(DatabaseLanguageHandler.Instance.GetFaceEntry("unknown_neutral_eyebrow")?.eyebrowData.name);
            }
        }
    }

    /// <summary>
    /// Plays the "speaking" category and stays until the agent stops speaking.
    /// </summary>
    private class SpeakingState : IState
    {
        private AnimationManager mgr;
        public AnimState StateID => AnimState.Speaking;
        public bool CanBeInterrupted { get; set; } = true;

        public SpeakingState(AnimationManager manager)
        {
            mgr = manager;
        }

        public void Enter(string category, float intensity, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, $"Enter: SpeakingState");
            }
            ScriptManager.AnimationController.PlayAnimationCategory("speaking", 0f, true, 1f, true);
        }

        public void Update()
        {
            // Wait until the agent stops speaking
            // when it stops, go to Default (unless dancing)
            if (!ScriptManager.LivekitTopicHandler.m_IsAgentSpeaking)
            {
                // While isDancing is true the state holds Speaking, and this check repeats every
                // frame.
                if (ScriptManager.AnimationManager.isDancing)
                {
                    return;
                }
                mgr.ChangeState(AnimState.Default);
            }
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: SpeakingState");
            }
        }
    }

    /// <summary>
    /// Plays "listening" and returns to Idle if the user stays silent for five seconds.
    /// </summary>
    private class ListeningState : IState
    {
        private AnimationManager mgr;
        private AnimationController ctrl;
        private Coroutine listeningRoutine;
        private Coroutine timeoutRoutine;
        public AnimState StateID => AnimState.Listening;
        public bool CanBeInterrupted { get; set; } = true;

        public ListeningState(AnimationManager manager, AnimationController controller)
        {
            mgr = manager;
            ctrl = controller;
        }

        public void Enter(string category, float intensity, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: ListeningState");
            }
            // Uses 0.4 in the same argument position where the other states pass 1, 1.5 or similar
            // values.
            ScriptManager.AnimationController.PlayAnimationCategory("listening", 0f, true, 0.4f, false);

            // The handle lets Exit cancel the move to Idle when another state takes over first.
            timeoutRoutine = mgr.StartCoroutine(ListeningTimeout(5f));
        }

        public void Update()
        {
            // nothing
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: ListeningState");
            }

            if (timeoutRoutine != null)
            {
                mgr.StopCoroutine(timeoutRoutine);
                timeoutRoutine = null;
            }
        }

        IEnumerator ListeningTimeout(float duration)
        {
            float timer = 0f;
            // Time.deltaTime is summed per frame, so at 60 fps the five seconds take about 300
            // frames.
            while (timer < duration)
            {
                if (ScriptManager.LivekitTopicHandler.m_IsUserSpeaking)
                {
                    // Once the user speaks the timer ends for good. The state then stays
                    // Listening, even after the user stops, until another caller changes it.
                    yield break;
                }
                timer += Time.deltaTime;
                yield return null;
            }

            mgr.ChangeState(AnimState.Idle);
        }
    }

    /// <summary>
    /// Plays "thinking" and waits up to ten seconds for a new emotion from the agent.
    /// </summary>
    private class ThinkingState : IState
    {
        private AnimationManager mgr;
        private Coroutine thinkRoutine;
        public AnimState StateID => AnimState.Thinking;
        public bool CanBeInterrupted { get; set; } = true;

        /// <summary>
        /// The timeout in seconds, counted with Time.deltaTime in ThinkingTimeout.
        /// </summary>
        float thinkingTime = 10.0f;

        public ThinkingState(AnimationManager manager)
        {
            mgr = manager;
        }

        public void Enter(string category, float intensity, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: ThinkingState");
            }

            ScriptManager.AnimationController.PlayAnimationCategory("thinking", 0f, true, 1f, false);

            thinkRoutine = mgr.StartCoroutine(ThinkingTimeout());
        }

        public void Update()
        {
            // nothing
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: ThinkingState");
            }

            if (thinkRoutine != null)
            {
                mgr.StopCoroutine(thinkRoutine);
                thinkRoutine = null;
            }
        }

        private IEnumerator ThinkingTimeout()
        {
            float elapsed = 0f;
            // The snapshot is compared each frame with !=, so only a value different from the one
            // present at entry counts as a reply.
            LivekitTopicHandler.EmotionDataJson emotionBefore = ScriptManager.LivekitTopicHandler.emotionData;
            // we want to wait until we receive the emotion from the agent, if we receive it earlier than the thinking time, thinking time becomes useless
            while (elapsed < thinkingTime)
            {
                // A new value with an empty or null emotionName does not end the wait. When the
                // wait ends this way the state stays Thinking and leaves no timeout behind.
                if (ScriptManager.LivekitTopicHandler.emotionData != emotionBefore && !string.IsNullOrEmpty(ScriptManager.LivekitTopicHandler.emotionData?.emotionName))
                {
                    yield break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            // If after the thinking time we don't get an emotion, we go back to Idle
            mgr.ChangeState(AnimState.Idle);
        }
    }

    /// <summary>
    /// Runs one dance: it plays the music and the song's animation category, and blocks other
    /// changes until the animation ends or an interrupt arrives. Both paths restore the UI and the
    /// microphone.
    /// </summary>
    private class DanceState : IState
    {
        private AnimationManager mgr;
        private LivekitController livekitController;
        private MessageBarController messageBarController;
        private Coroutine danceRoutine;
        private string danceClipName;

        public AnimState StateID => AnimState.Dance;
        /// <summary>
        /// Set false on each Enter and true again only by an interrupt or the end of the routine.
        /// </summary>
        public bool CanBeInterrupted { get; set; }

        public DanceState(AnimationManager manager)
        {
            mgr = manager;
            livekitController = manager.livekitController;
        }

        public void Enter(string category, float intensity, bool skipIntensity = true)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: DanceState");
            }
            // Looked up again on each entry. Exit uses it, so it must be set by an Enter before
            // any Exit.
            messageBarController = FindAnyObjectByType<MessageBarController>();

            // From here ChangeState skips every other state until CanBeInterrupted is set true or
            // interruptFlag is true.
            CanBeInterrupted = false;
            mgr.isDancing = true;
            // Enable the UI dance mode panel (if assigned)
            if (mgr.danceModeGameObject != null)
            {
                mgr.danceModeGameObject.SetActive(true);
                CustomLogger.Log(mgr, "Dance mode enabled. UI on panel.");
            }

            // We start the coroutine to handle the music + timeline
            danceRoutine = mgr.StartCoroutine(DanceRoutine(category));
        }

        public void Update()
        {
            // If user triggers a manual interrupt
            if (mgr.InterruptFlag)
            {
                // Marking the state interruptible lets the ChangeState below pass its guard. That
                // call exits Dance again, so Exit's cleanup runs twice on this path.
                CanBeInterrupted = true;
                if (mgr.showDebugLogs)
                {
                    CustomLogger.Log(mgr, "Dance interrupted via InterruptFlag");
                }
                Exit();

                mgr.ChangeState(AnimState.Default);
                return;
            }
        }

        /// <summary>
        /// Restores lookAnimator, the microphone, the chat and the input bar whether the dance
        /// ended normally or was cut short. Repeated calls repeat these calls.
        /// </summary>
        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: DanceState (interrupt or normal).");
            }

            // Stop coroutine if it's still running
            mgr.isDancing = false;
            // Nulling the handle makes a second Exit skip the stop.
            if (danceRoutine != null)
            {
                mgr.StopCoroutine(danceRoutine);
                danceRoutine = null;
            }

            // Disable the UI panel for dance mode
            if (mgr.danceModeGameObject != null)
            {
                mgr.danceModeGameObject.SetActive(false);
            }

            // Stop the dance music
            ScriptManager.AnimationController.StopMusicImmediate();

            // Requires Start to have found the look animator on the character.
            mgr.lookAnimator.enabled = true;
            livekitController.UnmuteMicrophone(true);
            ScriptManager.ChatSystem.FadeInChatSystemForce(2f);
            messageBarController.SetInputBarDisable(false);

            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "DanceState exit completed.");
            }
        }

        IEnumerator DanceRoutine(string songName)
        {
            // The resource path lower-cases the song name, so "Salsa" plays "Dance/music/salsa".
            // The animation category below uses the name unchanged.
            ScriptManager.AnimationController.PlayDanceMusic("Dance/music/" + songName.ToLower());
            ScriptManager.ChatSystem.FadeOutChatSystem(2f);
            ScriptManager.AnimationController.PlayAnimationCategory(songName, 0f, true, 1.5f, true);
            // Waits on a separate coroutine started on the manager until the controller reports
            // that the animation has ended.
            yield return mgr.StartCoroutine(ScriptManager.AnimationController.WaitForAnimationEnded());
            ScriptManager.ChatSystem.AddMessage("Kristy", "Thanks for dancing with me.", false);
            ScriptManager.AnimationController.StopMusicImmediate();
            mgr.isDancing = false;

            if (mgr.showDebugLogs)
                CustomLogger.Log(mgr, "UI coroutine ended. Going back to Default.");
                // Without braces only the log above depends on showDebugLogs; this line and the
                // ones below always run.
                mgr.lookAnimator.enabled = true;
            livekitController.UnmuteMicrophone(true);
            ScriptManager.ChatSystem.FadeInChatSystemForce(2f);
            messageBarController.SetInputBarDisable(false);
            // Set before Exit and ChangeState so the switch to Default passes the guard.
            // ChangeState then calls Exit a second time.
            CanBeInterrupted = true;
            Exit();            
            mgr.ChangeState(AnimState.Default);     
        }
    }

    /// <summary>
    /// Plays one random "pose" animation per entry. CanBeInterrupted starts false, so ChangeState
    /// skips other states while Pose is current unless interruptFlag is set.
    /// </summary>
    private class PoseState : IState
    {
        private AnimationManager mgr;
        // Coroutine handle
        private Coroutine poseRoutine;

        // The list of pose animations from the dictionary
        private List<AnimationDataJsonLoader.AnimationData> poseAnimations;

        public AnimState StateID => AnimState.Pose;
        public bool CanBeInterrupted { get; set; }

        public PoseState(AnimationManager manager)
        {
            mgr = manager;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if there is no "pose" key. The list
        /// is cached for NextPose.
        /// </summary>
        public void Enter(string category, float intensity, bool skipIntensity = false)
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.LogSuccess(mgr, "Enter: PoseState");
            }

            // We could store the "pose" animations from the dictionary
            poseAnimations = mgr.animationDictionary["pose"];

            // Actually, instead of a loop, we now do a single pose per Enter call
            PlayRandomPose();
        }

        public void Update()
        {
            // Nothing needed in Update
        }

        public void Exit()
        {
            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, "Exit: ThinkingState");
            }

            // Only stops a routine whose handle is stored; the handle is not cleared here.
            if (poseRoutine != null)
            {
                mgr.StopCoroutine(poseRoutine);
            }
        }

        // This can be called by AnimationManager (or something else)
        // after the current pose ends, to switch to a new pose randomly
        public void NextPose()
        {
            // Draws independently each time, so the same pose can be picked twice in a row.
            PlayRandomPose();
        }

        private void PlayRandomPose()
        {
            // With an empty list Range(0, 0) returns 0 and the indexer below throws
            // ArgumentOutOfRangeException.
            int randomIndex = UnityEngine.Random.Range(0, poseAnimations.Count);
            var chosenPose = poseAnimations[randomIndex];

            if (mgr.showDebugLogs)
            {
                CustomLogger.Log(mgr, $"Playing pose: {chosenPose.bodyAnimation} [Index={randomIndex}]");
            }

            // Call the AnimationController to select and play this pose.
            ScriptManager.AnimationController.SelectAnimation(chosenPose, "pose", 1f);
        }
    }
    #endregion
}
