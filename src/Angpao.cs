/*
 * Runs a timed bag-picking sequence. Three bags pop in and shake. The player picks one by key, or
 * by clicking or tapping its collider. The other bags shrink away, and the picked bag moves to the
 * middle slot, grows and plays a burst clip. It then gives way to a QR code with a 30-second
 * countdown. StartAngpao opens a session, Update and SelectBag take the pick, and a chain of
 * coroutines (MoveAndScaleBag, TriggerCoinExplosion, FadeInQRCode, WaitAndCloseQRCode) each start
 * the next one. The flags isAngpaoSection, isBagSelected and isInitialized gate the start, pick
 * and close methods. One of the three close paths must clear them before another session can
 * start. The positions and scales recorded in Start are what FadeOutBag and ForceCloseAngpao
 * restore.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Animancer;
using TMPro;
using Utils;

public class Angpao : MonoBehaviour
{
    [Header("Game Object")]
    [SerializeField] private GameObject fortuneBagGameObject;
    /// <summary>
    /// The three pickable bags. Update compares a raycast hit's collider GameObject with these
    /// exact objects, so a bag whose only colliders sit on child objects can never be picked by
    /// click or touch.
    /// </summary>
    [SerializeField] private GameObject fortuneBagLeft;
    [SerializeField] private GameObject fortuneBagMiddle;
    [SerializeField] private GameObject fortuneBagRight;
    /// <summary>
    /// overlay is shown only together with the QR code, while overlay1 is shown during the picking
    /// stage; FadeInQRCode turns overlay on and overlay1 off in the same step.
    /// </summary>
    [SerializeField] private GameObject overlay;
    [SerializeField] private GameObject overlay1;
    [SerializeField] private GameObject qrCode;
    /// <summary>
    /// Activated by StartAngpao; among the close paths only ForceCloseAngpao deactivates it again.
    /// </summary>
    [SerializeField] private GameObject audioObject;
    /// <summary>
    /// Its Inspector volume is read once in Start into backgroundVolume, and StartAngpao reapplies
    /// it before each play.
    /// </summary>
    [SerializeField] private AudioSource audioSourceBackground;
    [SerializeField] private AudioSource audioSourceSoundEffect;
    /// <summary>
    /// Used for both the QR grow-in and the QR shrink-out, as a linear scale change from zero to
    /// the recorded QR scale or back.
    /// </summary>
    [SerializeField] private float qrFadeDuration = 0.5f;

    [Header("Sound Effect")]
    [SerializeField] private AudioClip backgroundMusic;
    /// <summary>
    /// Both effects share audioSourceSoundEffect, so the burst clip replaces the shake clip if the
    /// shake is still playing.
    /// </summary>
    [SerializeField] private AudioClip coinShakeSoundEffect;
    [SerializeField] private AudioClip coinBurstSoundEffect;

    // Animancer components for each bag
    private AnimancerComponent animancerLeft;
    /// <summary>
    /// Filled by FadeInBag from each bag's own AnimancerComponent. MoveAndScaleBag,
    /// TriggerCoinExplosion and ForceCloseAngpao read these fields, so each stays null until its
    /// bag has been faded in at least once.
    /// </summary>
    private AnimancerComponent animancerMiddle;
    private AnimancerComponent animancerRight;

    [Header("Animation Clip")]
    [SerializeField] private AnimationClip defaultAnim;
    [SerializeField] private AnimationClip shakingAnimation;
    [SerializeField] private AnimationClip coinExplore;
    [SerializeField] private AnimationClip waitForExplode;

    [Header("Effect")]
    [SerializeField] private float animationDuration = 0.5f;
    /// <summary>
    /// Multiplies the picked bag's scale after it reaches the middle slot. With the default values,
    /// the middle bag goes from 1.3 to 1.69 and a side bag goes from 1 to 1.3.
    /// </summary>
    [SerializeField] private float scaleUpFactor = 1.3f;
    /// <summary>
    /// End scales for FadeInBag; the middle bag grows to originalScaleMiddle and the side bags to
    /// originalScale.
    /// </summary>
    [SerializeField] private Vector3 originalScale = new Vector3(1f, 1f, 1f);
    [SerializeField] private Vector3 originalScaleMiddle = new Vector3(1.3f, 1.3f, 1.3f);
    /// <summary>
    /// Start point of every grow-in and end point of every shrink-out.
    /// </summary>
    [SerializeField] private Vector3 zeroScale = Vector3.zero;

    [Header("TMP_Text")]
    [SerializeField] private GameObject countDownObject;

    /// <summary>
    /// Set by SelectBag on a valid pick and cleared by the close paths; while true, further picks
    /// by key, click or touch are refused.
    /// </summary>
    private bool isBagSelected = false;
    /// <summary>
    /// Serialized, but Start overwrites it with the middle bag's local position, so the picked bag
    /// always travels to the middle slot.
    /// </summary>
    [SerializeField] private Vector3 targetPosition;
    /// <summary>
    /// Set on every StartAngpao call that gets past its own check; while true, StartAngpao refuses
    /// to run again.
    /// </summary>
    private bool isInitialized = false;

    /// <summary>
    /// Recorded in Start. FadeOutBag and ForceCloseAngpao put each bag back here, which undoes the
    /// move done by MoveAndScaleBag.
    /// </summary>
    private Vector3 originalPositionLeft;
    private Vector3 originalPositionMiddle;
    private Vector3 originalPositionRight;
    /// <summary>
    /// Captured in Start before StartAngpao shrinks the QR code to zero; FadeInQRCode grows the
    /// code back to this value.
    /// </summary>
    private Vector3 originalQRCodeScale;
    /// <summary>
    /// Stays at 1 if no background source is assigned.
    /// </summary>
    private float backgroundVolume = 1f;

    [Header("Logging")]
    [SerializeField] private bool enableLogging = true;
    [SerializeField] private LoggerColor loggerColor = LoggerColor.Orange;

    // Tracks whether the Angpao section is active
    public bool isAngpaoSection = false;

    // ---- Unity Lifecycle Methods ----
    void Start()
    {
        // Start must run before StartAngpao, because it records the QR scale that StartAngpao then
        // sets to zero.
        if (enableLogging)
        {
            CustomLogger.Log(this, "Start: Initializing Angpao component.");
        }

        // Every visible part of the sequence starts hidden and waits for StartAngpao.
        audioObject.SetActive(false);
        if (audioSourceBackground != null) backgroundVolume = audioSourceBackground.volume;

        // Set all fortune bags to initially inactive
        fortuneBagLeft.SetActive(false);
        fortuneBagMiddle.SetActive(false);
        fortuneBagRight.SetActive(false);

        // Ensure overlay and qrCode are initially inactive
        overlay.SetActive(false);
        qrCode.SetActive(false);

        // Initialize positions and scales
        if (fortuneBagMiddle != null)
        {
            // The middle bag's resting spot doubles as the destination for whichever bag is
            // picked.
            targetPosition = fortuneBagMiddle.transform.localPosition;
            originalPositionMiddle = fortuneBagMiddle.transform.localPosition;
            // The bags start at zero scale so that FadeInBag grows them from nothing.
            fortuneBagMiddle.transform.localScale = Vector3.zero;
        }
        else if (enableLogging)
        {
            CustomLogger.LogError(this, "Start: fortuneBagMiddle is not assigned in the Inspector!");
        }

        if (fortuneBagLeft != null)
        {
            originalPositionLeft = fortuneBagLeft.transform.localPosition;
            fortuneBagLeft.transform.localScale = Vector3.zero;
        }
        else if (enableLogging)
        {
            CustomLogger.LogError(this, "Start: fortuneBagLeft is not assigned in the Inspector!");
        }

        if (fortuneBagRight != null)
        {
            originalPositionRight = fortuneBagRight.transform.localPosition;
            fortuneBagRight.transform.localScale = Vector3.zero;
        }
        else if (enableLogging)
        {
            CustomLogger.LogError(this, "Start: fortuneBagRight is not assigned in the Inspector!");
        }

        if (qrCode != null)
        {
            originalQRCodeScale = qrCode.transform.localScale;
        }
        else if (enableLogging)
        {
            CustomLogger.LogError(this, "Start: qrCode is not assigned in the Inspector!");
        }
        
        if (enableLogging)
        {
            CustomLogger.Log(this, $"Start: Initial states - overlay.activeSelf: {overlay.activeSelf}, qrCode.activeSelf: {qrCode.activeSelf}");
            CustomLogger.Log(this, $"Start: targetPosition set to: {targetPosition}");
        }
    }

    void Update()
    {
        // Bindings come from KeycodeManager and are checked in this order, so several can act in
        // one frame. For example, a start and a pick pressed together first open the session and
        // then pick in the same frame.
        if (Input.GetKeyDown(KeycodeManager.GetBinding(KeycodeManager.ActionType.StartAngpao)))
        {
            if (enableLogging) CustomLogger.Log(this, "Update: Space key pressed. Calling StartAngpao.");
            StartAngpao();
        }
        if (Input.GetKeyDown(KeycodeManager.GetBinding(KeycodeManager.ActionType.AngpaoLeft)))
        {
            if (enableLogging) CustomLogger.Log(this, "Update: J key pressed. Calling SelectBag('left').");
            SelectBag("left");
        }
        if (Input.GetKeyDown(KeycodeManager.GetBinding(KeycodeManager.ActionType.AngpaoMiddle)))
        {
            if (enableLogging) CustomLogger.Log(this, "Update: K key pressed. Calling SelectBag('middle').");
            SelectBag("middle");
        }
        if (Input.GetKeyDown(KeycodeManager.GetBinding(KeycodeManager.ActionType.AngpaoRight)))
        {
            if (enableLogging) CustomLogger.Log(this, "Update: L key pressed. Calling SelectBag('right').");
            SelectBag("right");
        }
        if (Input.GetKeyDown(KeycodeManager.GetBinding(KeycodeManager.ActionType.StopAngpao)))
        {
            if (enableLogging) CustomLogger.Log(this, "Update: B key pressed. Calling ForceCloseAngpao.");
            ForceCloseAngpao();
        }

        // Detect both PC mouse click and mobile touch
        bool inputDetected = false;
        // Screen position of this frame's click or touch; it stays at zero when inputDetected is
        // false.
        Vector3 inputScreenPosition = Vector3.zero;

        // The mouse is checked first, so a click and a touch in the same frame use the mouse
        // position. Only touch 0 in its Began phase counts, so holding a finger down does not
        // repeat the pick.
        if (Input.GetMouseButtonDown(0)) // Left mouse button pressed (for PC)
        {
            inputDetected = true;
            inputScreenPosition = Input.mousePosition;
            if (enableLogging) CustomLogger.Log(this, "Update: MouseButtonDown(0) detected.");
        }
        else if (Input.touchCount > 0) // Check for mobile touch
        {
            if (Input.GetTouch(0).phase == TouchPhase.Began) // First touch began
            {
                inputDetected = true;
                inputScreenPosition = Input.GetTouch(0).position;
                if (enableLogging) CustomLogger.Log(this, "Update: TouchPhase.Began detected for touch 0.");
            }
        }

        if (inputDetected) // If either mouse click or touch began is detected
        {
            // These are the same conditions SelectBag enforces; checking them here also skips the
            // camera lookup and raycast when a pick cannot succeed.
            if (isAngpaoSection && !isBagSelected)
            {
                if (Camera.main == null)
                {
                    if (enableLogging) CustomLogger.LogError(this, "Update: Main Camera is not found. Make sure your main camera is tagged 'MainCamera'.");
                    return;
                }

                // The ray starts at the main camera through the clicked or touched screen point.
                Ray ray = Camera.main.ScreenPointToRay(inputScreenPosition);
                RaycastHit hit;

                // Check if any of the bags are active and clickable to avoid unnecessary checks
                bool isLeftBagActive = fortuneBagLeft != null && fortuneBagLeft.activeInHierarchy;
                bool isMiddleBagActive = fortuneBagMiddle != null && fortuneBagMiddle.activeInHierarchy;
                bool isRightBagActive = fortuneBagRight != null && fortuneBagRight.activeInHierarchy;
                
                // Only the nearest collider within 100 units is tested. If something else is in
                // front of a bag, the click picks nothing.
                if (Physics.Raycast(ray, out hit, 100f))
                {
                    if (enableLogging) CustomLogger.Log(this, $"Input Hit: {hit.collider.gameObject.name} on layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}");

                    if (isLeftBagActive && hit.collider.gameObject == fortuneBagLeft)
                    {
                        if (enableLogging) CustomLogger.Log(this, "Update: Clicked/Touched on Left Angpao.");
                        SelectBag("left");
                    }
                    else if (isMiddleBagActive && hit.collider.gameObject == fortuneBagMiddle)
                    {
                        if (enableLogging) CustomLogger.Log(this, "Update: Clicked/Touched on Middle Angpao.");
                        SelectBag("middle");
                    }
                    else if (isRightBagActive && hit.collider.gameObject == fortuneBagRight)
                    {
                        if (enableLogging) CustomLogger.Log(this, "Update: Clicked/Touched on Right Angpao.");
                        SelectBag("right");
                    }
                }
            }
            else if (enableLogging)
            {
                if (!isAngpaoSection)
                {
                    CustomLogger.Log(this, "Update: Input Ignored - Not in Angpao section.");
                }
                else if (isBagSelected)
                {
                    CustomLogger.Log(this, "Update: Input Ignored - A bag is already selected.");
                }
            }
        }
    }

    // ---- Public Methods ----
    public void StartAngpao()
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"StartAngpao: Method called. isInitialized: {isInitialized}, isAngpaoSection: {isAngpaoSection}");
        }

        // isInitialized is set before the isAngpaoSection check, so after any call that gets this
        // far, later calls return here until a close path clears isInitialized.
        if (isInitialized)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "StartAngpao: Already initialized. Returning.");
            return;
        }
        isInitialized = true;

        if (isAngpaoSection)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "StartAngpao: Already in Angpao section. Returning.");
            return;
        }

        isAngpaoSection = true;

        if (enableLogging) CustomLogger.Log(this, "StartAngpao: Setting initial scales and states.");
        // Reset visibility and state for bags if they are already in the scene
        // Ensure they are all scaled down initially
        if (fortuneBagLeft) fortuneBagLeft.transform.localScale = Vector3.zero;
        // Zeroing again here means a session always grows the bags from nothing, even if an
        // earlier session left a bag at some other scale.
        if (fortuneBagMiddle) fortuneBagMiddle.transform.localScale = Vector3.zero;
        if (fortuneBagRight) fortuneBagRight.transform.localScale = Vector3.zero;

        if (qrCode) qrCode.transform.localScale = Vector3.zero; // Ensure QR code is scaled down

        // Start background music
        if (audioSourceBackground != null && backgroundMusic != null)
        {
            if (enableLogging) CustomLogger.Log(this, "StartAngpao: Playing background music.");
            audioSourceBackground.clip = backgroundMusic;
            // A close that stopped FadeOutAudio mid-fade skipped its volume restore.
            audioSourceBackground.volume = backgroundVolume;
            audioSourceBackground.loop = true;
            audioSourceBackground.Play();
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, "StartAngpao: AudioSourceBackground or BackgroundMusic not set.");
        }

        // Puts the external animation manager into its Default state for the whole session.
        if (ScriptManager.AnimationManager != null)
        {
            ScriptManager.AnimationManager.ChangeState(AnimationManager.AnimState.Default, null, 1.0f, false);
        }
        // The chat is faded out over 2 s and emptied here; each close path fades it back in over 2
        // s.
        if (ScriptManager.ChatSystem != null)
        {
            ScriptManager.ChatSystem.FadeOutChatSystem(2f);
            ScriptManager.ChatSystem.ClearMessages(); // Clear any existing chat messages
        }
        // Activate Angpao overlay and audio object, then fade in bags.
        if (enableLogging) CustomLogger.Log(this, "StartAngpao: Activating overlay and audioObject. Starting FadeInBag coroutines.");
        // overlay1 covers the picking stage; FadeInQRCode later swaps it for overlay.
        if (overlay1) overlay1.SetActive(true);
        if (audioObject) audioObject.SetActive(true);

        // All three coroutines start in the same frame. When a bag has an animator and
        // shakingAnimation is set, FadeInBag delays the right bag by 0.2 s and the middle bag by
        // 0.4 s before it starts growing. As a result, the bags appear in the order left, right,
        // middle.
        if (fortuneBagLeft) StartCoroutine(FadeInBag(fortuneBagLeft));
        if (fortuneBagMiddle) StartCoroutine(FadeInBag(fortuneBagMiddle));
        if (fortuneBagRight) StartCoroutine(FadeInBag(fortuneBagRight));

        if (enableLogging) CustomLogger.LogSuccess(this, "StartAngpao: Initialization complete.");
    }

    public void SelectBag(string position)
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"SelectBag: Method called with position '{position}'. isBagSelected: {isBagSelected}, isAngpaoSection: {isAngpaoSection}");
        }

        // Key, click and touch picks all pass through here, so this check is what keeps a second
        // pick from starting another sequence.
        if (isBagSelected)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "SelectBag: A bag is already selected. Returning.");
            return;
        }
        // The flag is claimed before validation, and each early return below releases it again. A
        // call with a bad position or a missing bag therefore leaves picking open.
        isBagSelected = true; // Set selected flag here

        if (!isAngpaoSection)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "SelectBag: Not in Angpao section. Returning.");
            isBagSelected = false; // Reset if selection invalid
            return;
        }

        // The microphone is muted through LivekitController for the rest of the sequence; each
        // close path unmutes it.
        if (ScriptManager.LivekitController != null)
            ScriptManager.LivekitController.MuteMicrophone(false);
            
        GameObject selectedBag = null;
        string color = "Unknown";

        // ToLower makes "Left" and "LEFT" match as well. color only feeds the log line below.
        switch (position.ToLower())
        {
            case "left": selectedBag = fortuneBagLeft; color = "Orange"; break;
            case "middle": selectedBag = fortuneBagMiddle; color = "Red"; break;
            case "right": selectedBag = fortuneBagRight; color = "Pink"; break;
            default:
                if (enableLogging) CustomLogger.LogError(this, $"SelectBag: Invalid position '{position}'.");
                isBagSelected = false; // Reset if position invalid
                return;
        }

        if (selectedBag == null)
        {
            if (enableLogging) CustomLogger.LogError(this, $"SelectBag: GameObject for position '{position}' is null.");
            isBagSelected = false; // Reset if bag is null
            return;
        }

        if (enableLogging) CustomLogger.Log(this, $"SelectBag: Selected bag: {selectedBag.name} ({color}).");

        // A missing text component only triggers a warning; the countdown still runs, but it shows
        // no digits.
        if (countDownObject != null && countDownObject.GetComponentInChildren<TMP_Text>() == null)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "SelectBag: TMP_Text component not found in countDownObject's children.");
        }

        // Fade out the other two bags as this one is selected
        if (enableLogging) CustomLogger.Log(this, "SelectBag: Fading out unselected bags.");
        // The unpicked bags shrink over 0.6 s while the picked bag starts its own sequence in
        // parallel.
        if (fortuneBagLeft != selectedBag && fortuneBagLeft != null) StartCoroutine(FadeOutBag(fortuneBagLeft));
        if (fortuneBagMiddle != selectedBag && fortuneBagMiddle != null) StartCoroutine(FadeOutBag(fortuneBagMiddle));
        if (fortuneBagRight != selectedBag && fortuneBagRight != null) StartCoroutine(FadeOutBag(fortuneBagRight));

        // Then, move and scale the selected bag
        if (enableLogging) CustomLogger.Log(this, $"SelectBag: Starting MoveAndScaleBag for {selectedBag.name}.");
        // From here the sequence continues on its own, through TriggerCoinExplosion and
        // FadeInQRCode, to the countdown.
        StartCoroutine(MoveAndScaleBag(selectedBag));
    }

    public void CloseAngpao()
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"CloseAngpao: Method called. isAngpaoSection: {isAngpaoSection}");
        }

        // Without an active session there is nothing to tear down, and the flags are left
        // unchanged.
        if (!isAngpaoSection)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "CloseAngpao: Not in Angpao section. Returning.");
            return;
        }

        if (enableLogging) CustomLogger.Log(this, "CloseAngpao: Starting Angpao closing sequence.");

        // A pick still shaking or a QR countdown still running would otherwise go on and show the
        // QR code after the close, or close a later session.
        StopAllCoroutines();

        // Stop background audio
        if (audioSourceBackground != null)
            StartCoroutine(FadeOutAudio(audioSourceBackground, 1.0f));

        // Reset all bags to default state and fade them out
        if (fortuneBagLeft) { StartCoroutine(FadeOutBag(fortuneBagLeft)); }
        // These bag fades, and the audio fade above, must start after StopAllCoroutines, or it
        // would stop them as well. Each bag shrinks from its current scale, plays defaultAnim, and
        // ends inactive at its recorded position.
        if (fortuneBagMiddle) { StartCoroutine(FadeOutBag(fortuneBagMiddle)); }
        if (fortuneBagRight) { StartCoroutine(FadeOutBag(fortuneBagRight)); }

        // Deactivate overlays
        if (overlay) overlay.SetActive(false);
        // Both overlays and the QR code are switched off at once; only the bags are animated out.
        if (overlay1) overlay1.SetActive(false);
        if (qrCode) qrCode.SetActive(false);

        // Clearing both flags lets StartAngpao and SelectBag accept input again in the next
        // session.
        isBagSelected = false;
        isInitialized = false;

        if (ScriptManager.ChatSystem != null)
        {
            ScriptManager.ChatSystem.FadeInChatSystem(2f);
        }

        // Hide countdown
        if (countDownObject) countDownObject.SetActive(false);

        // isAngpaoSection is cleared only after the teardown calls above, and Update and the other
        // close paths check it.
        isAngpaoSection = false;

        if (ScriptManager.LivekitController != null)
            ScriptManager.LivekitController.UnmuteMicrophone(false);

        if (enableLogging) CustomLogger.LogSuccess(this, "CloseAngpao: Angpao closed successfully.");
    }

    public void CloseQRCode()
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"CloseQRCode: Method called. isAngpaoSection: {isAngpaoSection}");
        }

        // This method is called by WaitAndCloseQRCode when the countdown ends. Unlike the other
        // two closes, it stops no coroutines; by then TriggerCoinExplosion has already started
        // shrinking the bags.
        if (!isAngpaoSection)
        {
            if (enableLogging) CustomLogger.LogWarning(this, "CloseQRCode: Not in Angpao section. Returning.");
            return;
        }

        if (enableLogging) CustomLogger.Log(this, "CloseQRCode: Starting QR Code closing sequence.");

        // Stop background audio
        if (audioSourceBackground != null)
            StartCoroutine(FadeOutAudio(audioSourceBackground, 1.0f));

        // Hide QR code
        StartCoroutine(FadeOutQRCode());

        // Fade out countdown panel
        if (countDownObject) FadeOutPanel(countDownObject, 1f);

        // Both flags are cleared here so that a new StartAngpao call and a new pick are accepted.
        isInitialized = false;
        isBagSelected = false;

        if (ScriptManager.ChatSystem != null)
        {
            ScriptManager.ChatSystem.FadeInChatSystem(2f);
        }

        // Hide countdown
        if (countDownObject) countDownObject.SetActive(false);

        // From here on, Update ignores clicks and touches, and CloseAngpao and this method return
        // early.
        isAngpaoSection = false;

        if (ScriptManager.LivekitController != null)
            ScriptManager.LivekitController.UnmuteMicrophone(false);

        if (enableLogging) CustomLogger.LogSuccess(this, "CloseQRCode: QR Code closed successfully.");
    }

    public void ForceCloseAngpao()
    {
        if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"ForceCloseAngpao: Method called. isAngpaoSection: {isAngpaoSection}");
        }

        // When there is no session, the method only clears all three flags. This also unblocks
        // StartAngpao if isInitialized was left set.
        if (!isAngpaoSection)
        {
            if (enableLogging) CustomLogger.Log(this, "ForceCloseAngpao: Not in Angpao section. No action needed beyond resetting flags.");
            // Ensure flags are reset even if not fully in section
            isBagSelected = false;
            isInitialized = false;
            isAngpaoSection = false;
            return;
        }

        if (enableLogging) CustomLogger.LogWarning(this, "ForceCloseAngpao: Forcefully closing Angpao sequence. Stopping all coroutines.");

        StopAllCoroutines(); // <-- This is the crucial part that stops all other ongoing coroutines

        // Immediately reset states without animation
        if (enableLogging) CustomLogger.Log(this, "ForceCloseAngpao: Resetting bags.");
        // Each bag goes straight back to its hidden starting state: defaultAnim, zero scale,
        // recorded position, inactive. If FadeInBag never ran for a bag, its animancer field is
        // null and the animation step is skipped.
        if (fortuneBagLeft)
        {
            if (animancerLeft) animancerLeft.Play(defaultAnim);
            fortuneBagLeft.transform.localScale = zeroScale;
            fortuneBagLeft.transform.localPosition = originalPositionLeft;
            fortuneBagLeft.SetActive(false);
        }
        if (fortuneBagMiddle)
        {
            if (animancerMiddle) animancerMiddle.Play(defaultAnim);
            fortuneBagMiddle.transform.localScale = zeroScale;
            fortuneBagMiddle.transform.localPosition = originalPositionMiddle;
            fortuneBagMiddle.SetActive(false);
        }
        if (fortuneBagRight)
        {
            if (animancerRight) animancerRight.Play(defaultAnim);
            fortuneBagRight.transform.localScale = zeroScale;
            fortuneBagRight.transform.localPosition = originalPositionRight;
            fortuneBagRight.SetActive(false);
        }

        if (enableLogging) CustomLogger.Log(this, "ForceCloseAngpao: Resetting QR Code and UI.");
        if (qrCode)
        {
            qrCode.transform.localScale = zeroScale;
            qrCode.SetActive(false);
        }

        if (countDownObject) countDownObject.SetActive(false);
        if (overlay) overlay.SetActive(false);
        if (overlay1) overlay1.SetActive(false);
        
        if (enableLogging) CustomLogger.Log(this, "ForceCloseAngpao: Resetting audio.");
        // A background fade stopped above may have left the volume lowered; StartAngpao reapplies
        // backgroundVolume on the next session.
        if (audioSourceBackground != null && audioSourceBackground.isPlaying)
            audioSourceBackground.Stop();
        if (audioSourceSoundEffect != null && audioSourceSoundEffect.isPlaying)
            audioSourceSoundEffect.Stop();

        // This is the only close path that hides audioObject again.
        if (audioObject) audioObject.SetActive(false);

        if (enableLogging) CustomLogger.Log(this, "ForceCloseAngpao: Resetting states and other components.");
        isBagSelected = false;
        isInitialized = false;

        if (ScriptManager.ChatSystem != null)
        {
            ScriptManager.ChatSystem.FadeInChatSystem(2f);
        }

        isAngpaoSection = false;

        if (ScriptManager.LivekitController != null)
            ScriptManager.LivekitController.UnmuteMicrophone(false);

        if (enableLogging) CustomLogger.LogSuccess(this, "ForceCloseAngpao: Angpao forcefully closed.");
    }

    private System.Collections.IEnumerator ResetAndFadeOutBag(GameObject bag, AnimancerComponent animancer)
    {
        // If the animancer is null (for example, the bag has no AnimancerComponent) or defaultAnim
        // is missing, the method returns without fading the bag.
        if (bag == null || animancer == null || defaultAnim == null)
        {
            if (enableLogging) CustomLogger.LogError(this, $"ResetAndFadeOutBag: Bag, Animancer, or DefaultAnim is null for {bag?.name}. Aborting.");
            yield break;
        }

        if (enableLogging) CustomLogger.Log(this, $"ResetAndFadeOutBag Coroutine: Started for bag '{bag.name}'.");
        // The bag is snapped back to its default pose straight away, before the shrink starts.
        animancer.Play(defaultAnim); // Play the default animation immediately
        // After a 0.1 s pause with the default pose, FadeOutBag plays defaultAnim again and
        // shrinks the bag over 0.6 s.
        yield return new WaitForSeconds(0.1f);
        yield return StartCoroutine(FadeOutBag(bag));
        if (enableLogging) CustomLogger.Log(this, $"ResetAndFadeOutBag Coroutine: Finished for bag '{bag.name}'.");
    }

    IEnumerator FadeInBag(GameObject bag)
    {
        // A null bag ends the coroutine before anything is activated.
        if (bag == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeInBag: Bag GameObject is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
             CustomLogger.Log(this, $"FadeInBag Coroutine: Started for bag '{bag.name}'. Target original scale: {originalScale}, middle: {originalScaleMiddle}");
        }

        // The bag must be active before the scale loop, or the grow-in would happen on an object
        // that cannot be seen.
        bag.SetActive(true); // Ensure the bag is active for animation

        Vector3 startScale = zeroScale;
        // The middle bag grows to its own larger scale. With the defaults, it reaches 1.3 while
        // the side bags reach 1.
        Vector3 endScale = (bag == fortuneBagMiddle) ? originalScaleMiddle : originalScale;
        float currentAnimationDuration = animationDuration;

        // These cached fields are set before the first yield, so they are already filled when
        // StartAngpao returns.
        AnimancerComponent bagAnimancer = null;
        if (bag == fortuneBagLeft)
        {
            animancerLeft = bag.GetComponent<AnimancerComponent>();
            bagAnimancer = animancerLeft;
        }
        else if (bag == fortuneBagMiddle)
        {
            animancerMiddle = bag.GetComponent<AnimancerComponent>();
            bagAnimancer = animancerMiddle;
        }
        else if (bag == fortuneBagRight)
        {
            animancerRight = bag.GetComponent<AnimancerComponent>();
            bagAnimancer = animancerRight;
        }

        if (bagAnimancer != null && shakingAnimation != null)
        {
            // The left bag waits 0 s, the right 0.2 s and the middle 0.4 s. The bag is active but
            // at zero scale during its delay, so nothing shows yet.
            if (bag == fortuneBagMiddle)
            {
                yield return new WaitForSeconds(0.4f);
            }
            else if (bag == fortuneBagRight)
            {
                yield return new WaitForSeconds(0.2f);
            }
            // A bag picked during its delay keeps the clip MoveAndScaleBag gave it, whose end
            // releases the burst.
            if (!isBagSelected)
            {
                bagAnimancer.Play(shakingAnimation);
                if (enableLogging) CustomLogger.Log(this, $"FadeInBag: Playing shakingAnimation on '{bag.name}'.");
            }
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"FadeInBag: Animancer or shakingAnimation is null for '{bag.name}'. Skipping animation play.");
        }

        // Scale is set before elapsedTime grows, so the first frame shows zero. With
        // animationDuration 0.5 and an end scale of 1.3, a frame at elapsed 0.25 shows 0.65.
        float elapsedTime = 0f;
        while (elapsedTime < currentAnimationDuration)
        {
            bag.transform.localScale = Vector3.Lerp(startScale, endScale, elapsedTime / currentAnimationDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        // The loop exits with its last interpolation below 1, so the exact end scale is set here.
        bag.transform.localScale = endScale;
        if (enableLogging) CustomLogger.Log(this, $"FadeInBag Coroutine: Finished for bag '{bag.name}'. Final scale: {bag.transform.localScale}");
    }

    IEnumerator FadeOutBag(GameObject bag)
    {
        if (bag == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeOutBag: Bag GameObject is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeOutBag Coroutine: Started for bag '{bag.name}'. Current scale: {bag.transform.localScale}");
        }

        // Shrinking starts from whatever scale the bag has now. For example, a picked middle bag
        // that grew to 1.69 shrinks from 1.69.
        Vector3 startScale = bag.transform.localScale;
        // Fixed at 0.6 s, independent of animationDuration.
        float currentAnimationDuration = 0.6f;

        // The component is looked up directly instead of through the cached fields, so this step
        // works even if FadeInBag never ran for the bag.
        AnimancerComponent bagAnimancer = bag.GetComponent<AnimancerComponent>();
        if (bagAnimancer != null && defaultAnim != null)
        {
            bagAnimancer.Play(defaultAnim);
            if (enableLogging) CustomLogger.Log(this, $"FadeOutBag: Playing defaultAnim on '{bag.name}'.");
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"FadeOutBag: Animancer or defaultAnim is null for '{bag.name}'. Skipping default animation play.");
        }

        float elapsedTime = 0f;
        // The bag shrinks linearly from startScale to zero. A bag already at zero stays there for
        // the full 0.6 s.
        while (elapsedTime < currentAnimationDuration)
        {
            bag.transform.localScale = Vector3.Lerp(startScale, zeroScale, elapsedTime / currentAnimationDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        bag.transform.localScale = zeroScale;
        // The bag is deactivated first and its position reset after that. A picked bag therefore
        // jumps back from targetPosition to its own slot without the jump being seen.
        bag.SetActive(false); // Ensure bag is inactive after fade out

        // Reset position back to its original local position after fading out
        if (bag == fortuneBagLeft)
            bag.transform.localPosition = originalPositionLeft;
        else if (bag == fortuneBagMiddle)
            bag.transform.localPosition = originalPositionMiddle;
        else if (bag == fortuneBagRight)
            bag.transform.localPosition = originalPositionRight;

        if (enableLogging) CustomLogger.Log(this, $"FadeOutBag Coroutine: Finished for bag '{bag.name}'. Bag deactivated and position reset.");
    }

    private IEnumerator MoveAndScaleBag(GameObject bag)
    {
        if (bag == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "MoveAndScaleBag: Bag GameObject is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"MoveAndScaleBag Coroutine: Started for bag '{bag.name}'.");
        }


        // These are the fields FadeInBag filled; if it never ran for this bag, the steps below
        // that need an animator are skipped.
        AnimancerComponent selectedBagAnimancer = null;
        if (bag == fortuneBagLeft) selectedBagAnimancer = animancerLeft;
        else if (bag == fortuneBagMiddle) selectedBagAnimancer = animancerMiddle;
        else if (bag == fortuneBagRight) selectedBagAnimancer = animancerRight;

        if (selectedBagAnimancer != null && waitForExplode != null)
        {
            if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: Playing waitForExplode animation on '{bag.name}' and waiting for it to complete.");
            // The pose before the explosion plays first; the shake sound and the movement start
            // only after it ends.
            AnimancerState waitState = selectedBagAnimancer.Play(waitForExplode);

            bool animationEnded = false;
            // The callback sets a captured local, which WaitUntil below checks every frame.
            // Without an OnEnd call, the coroutine stays at that wait.
            System.Action onAnimationEnd = () =>
            {
                animationEnded = true;
                if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: waitForExplode animation ended for '{bag.name}'.");
            };
            // Assigning OnEnd replaces any end callback already on this state.
            waitState.Events.OnEnd = onAnimationEnd;

            yield return new WaitUntil(() => animationEnded);

            // The end callback is removed as soon as the wait is over.
            waitState.Events.OnEnd = null;
            if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: waitForExplode animation completed for '{bag.name}', proceeding with movement and scaling.");
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"MoveAndScaleBag: Animancer or waitForExplode animation is null for bag '{bag.name}'. Skipping animation preparation step.");
        }

        // The shake sound starts together with the shaking clip and is not set to loop.
        if (audioSourceSoundEffect != null && coinShakeSoundEffect != null)
        {
            if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: Playing coinShakeSoundEffect for '{bag.name}'.");
            audioSourceSoundEffect.clip = coinShakeSoundEffect;
            audioSourceSoundEffect.loop = false;
            audioSourceSoundEffect.Play();
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"MoveAndScaleBag: AudioSourceSoundEffect or CoinShakeSoundEffect is missing for shake.");
        }

        if (selectedBagAnimancer != null && shakingAnimation != null)
        {
            if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: Playing shakingAnimation on '{bag.name}'.");
            selectedBagAnimancer.Play(shakingAnimation);
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"MoveAndScaleBag: Animancer or shakingAnimation is null for bag '{bag.name}'. Skipping shaking animation.");
        }

        // The bag shakes in place for 2 s before it moves.
        yield return new WaitForSeconds(2f);

        // Position and scale are read after the wait, so the move starts from the bag's own slot
        // at its fade-in scale.
        Vector3 initialPosition = bag.transform.localPosition;
        Vector3 initialScale = bag.transform.localScale;
        // For example, a left bag at scale 1 with factor 1.3 ends at 1.3, and the middle bag at
        // 1.3 ends at 1.69.
        Vector3 scaledUpScale = bag.transform.localScale * scaleUpFactor;

        Debug.Log($"Position of the banana: {initialPosition}. Scale of the banana: {initialScale}");

        const float MOVE_SCALE_DURATION = 0.5f;
        float currentAnimationDurationMove = MOVE_SCALE_DURATION;

        float elapsedTimeMove = 0f;
        if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: Starting move and scale up animation for '{bag.name}'.");
        // The move and the scale-up run one after the other, 0.5 s each, so the picked bag takes 1
        // s in total after the shake.
        while (elapsedTimeMove < currentAnimationDurationMove)
        {
            float t = elapsedTimeMove / currentAnimationDurationMove;
            // Smoothstep eases the start and end of the move: t 0.25 becomes 0.15625, t 0.5 stays
            // 0.5, and t 0.75 becomes 0.84375.
            t = t * t * (3f - 2f * t);
            bag.transform.localPosition = Vector3.Lerp(initialPosition, targetPosition, t);

            elapsedTimeMove += Time.deltaTime;
            yield return null;
        }
        // Snapping to targetPosition removes the gap left by the last frame's t below 1.
        bag.transform.localPosition = targetPosition;

        // Unlike the move, the scale-up uses plain linear interpolation.
        float elapsedTimeScaleUp = 0f;
        while (elapsedTimeScaleUp < currentAnimationDurationMove)
        {
            bag.transform.localScale = Vector3.Lerp(initialScale, scaledUpScale, elapsedTimeScaleUp / currentAnimationDurationMove);
            elapsedTimeScaleUp += Time.deltaTime;
            yield return null;
        }
        bag.transform.localScale = scaledUpScale;
        if (enableLogging) CustomLogger.Log(this, $"MoveAndScaleBag: Move and scale up animation finished for '{bag.name}'.");

        // The explosion is started rather than awaited, so this coroutine ends while the burst
        // plays.
        StartCoroutine(TriggerCoinExplosion(bag));
    }

    private IEnumerator TriggerCoinExplosion(GameObject selectedBag)
    {
        if (selectedBag == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "TriggerCoinExplosion: Selected bag is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"TriggerCoinExplosion Coroutine: Started for selected bag '{selectedBag.name}'.");
        }

        // This uses the same cached-field lookup as MoveAndScaleBag. A bag that FadeInBag never
        // handled gets no explosion clip.
        AnimancerComponent selectedBagAnimancer = null;
        if (selectedBag == fortuneBagLeft) selectedBagAnimancer = animancerLeft;
        else if (selectedBag == fortuneBagMiddle) selectedBagAnimancer = animancerMiddle;
        else if (selectedBag == fortuneBagRight) selectedBagAnimancer = animancerRight;

        // The flag is set to true when there is no clip, so the wait below does not block and the
        // QR code still appears.
        bool animationEnded = false;
        if (selectedBagAnimancer != null && coinExplore != null)
        {
            if (enableLogging) CustomLogger.Log(this, $"TriggerCoinExplosion: Playing coinExplore animation on '{selectedBag.name}'.");
            AnimancerState explodeState = selectedBagAnimancer.Play(coinExplore);
            System.Action onAnimationEnd = () =>
            {
                animationEnded = true;
                if (enableLogging) CustomLogger.Log(this, $"TriggerCoinExplosion: coinExplore animation ended for '{selectedBag.name}'.");
            };
            // The end callback only sets the flag; the fade-outs and the QR code are started after
            // the WaitUntil below.
            explodeState.Events.OnEnd = onAnimationEnd;
        }
        else
        {
            if (enableLogging) CustomLogger.LogWarning(this, $"TriggerCoinExplosion: Animancer or coinExplore animation is null for bag '{selectedBag.name}'. Skipping explosion animation.");
            animationEnded = true;
        }

        // The burst clip replaces the shake clip on the shared effect source and starts from the
        // beginning.
        if (audioSourceSoundEffect != null && coinBurstSoundEffect != null)
        {
            if (enableLogging) CustomLogger.Log(this, $"TriggerCoinExplosion: Playing coinBurstSoundEffect for '{selectedBag.name}'.");
            audioSourceSoundEffect.clip = coinBurstSoundEffect;
            audioSourceSoundEffect.loop = false;
            audioSourceSoundEffect.Play();
        }
        else if (enableLogging)
        {
            CustomLogger.LogWarning(this, $"TriggerCoinExplosion: AudioSourceSoundEffect or CoinBurstSoundEffect is missing for burst.");
        }

        // The picked bag stays at its enlarged scale until coinExplore ends.
        yield return new WaitUntil(() => animationEnded);
        if (enableLogging) CustomLogger.Log(this, $"TriggerCoinExplosion: Coin explosion animation completed for '{selectedBag.name}', proceeding to show QR code.");

        // Reset the selected bag's animation and scale after it has exploded
        StartCoroutine(ResetAndFadeOutBag(selectedBag, selectedBagAnimancer));

        // Ensure the other two bags are also faded out if they weren't already
        // This handles cases where SelectBag might only fade one out, this ensures cleanup for the others.
        if (fortuneBagLeft && fortuneBagLeft != selectedBag && fortuneBagLeft.activeSelf) StartCoroutine(FadeOutBag(fortuneBagLeft));
        if (fortuneBagMiddle && fortuneBagMiddle != selectedBag && fortuneBagMiddle.activeSelf) StartCoroutine(FadeOutBag(fortuneBagMiddle));
        if (fortuneBagRight && fortuneBagRight != selectedBag && fortuneBagRight.activeSelf) StartCoroutine(FadeOutBag(fortuneBagRight));


        // The music fades over 0.5 s while the QR code grows in over qrFadeDuration.
        if (audioSourceBackground != null)
            StartCoroutine(FadeOutAudio(audioSourceBackground, 0.5f));


        // The QR stage is started, and this coroutine ends with it.
        StartCoroutine(FadeInQRCode());
    }

    IEnumerator FadeInQRCode()
    {
        if (qrCode == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeInQRCode: qrCode GameObject is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, "FadeInQRCode Coroutine: Started.");
        }

        // The QR code is activated at whatever scale it has, which StartAngpao set to zero, and
        // then grows to originalQRCodeScale.
        qrCode.SetActive(true);
        if (overlay) overlay.SetActive(true);
        // Swaps the picking overlay for the QR overlay.
        if (overlay1) overlay1.SetActive(false); // Ensure overlay1 is off when QR code is shown

        // With qrFadeDuration 0.5, a frame at elapsed 0.25 shows half of originalQRCodeScale.
        float elapsedTime = 0f;
        while (elapsedTime < qrFadeDuration)
        {
            qrCode.transform.localScale = Vector3.Lerp(zeroScale, originalQRCodeScale, elapsedTime / qrFadeDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        qrCode.transform.localScale = originalQRCodeScale;
        if (enableLogging) CustomLogger.Log(this, "FadeInQRCode Coroutine: Finished. QR Code visible.");

        // The countdown starts only after the QR code has fully grown.
        StartCoroutine(WaitAndCloseQRCode());
    }

    private IEnumerator WaitAndCloseQRCode()
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, "WaitAndCloseQRCode Coroutine: Started. Countdown initiated.");
        }

        // 30 one-second steps pass before CloseQRCode is called.
        int countdown = 30;
        TMP_Text countdownText = null;
        if (countDownObject != null)
        {
            // Ensure the countdown panel is active and fully opaque before starting the countdown
            countDownObject.SetActive(true);
            // FadeOutPanel leaves the group at alpha 0, so the alpha is forced back to 1 here to
            // keep the countdown visible in a later session.
            CanvasGroup panelCanvasGroup = countDownObject.GetComponent<CanvasGroup>();
            if (panelCanvasGroup == null) panelCanvasGroup = countDownObject.AddComponent<CanvasGroup>();
            panelCanvasGroup.alpha = 1f; // Make sure it's visible

            countdownText = countDownObject.GetComponentInChildren<TMP_Text>();
            if (countdownText == null)
            {
                if (enableLogging) CustomLogger.LogWarning(this, "WaitAndCloseQRCode: TMP_Text not found in countDownObject children.");
            }
        }
        else
        {
            if (enableLogging) CustomLogger.LogWarning(this, "WaitAndCloseQRCode: countDownObject is null.");
        }

        // The text shows 00:30 down to 00:01; the panel is hidden before 00:00 would be written.
        while (countdown > 0)
        {
            if (countdownText != null)
            {
                // D2 pads single digits, so 9 shows as "00:09". Values of 60 or more would not
                // wrap into minutes, but the start value is 30.
                countdownText.text = $"00:{countdown:D2}";
                // Logs at 30, 25, 20, 15, 10 and 5 seconds remaining.
                if (enableLogging && countdown % 5 == 0) CustomLogger.Log(this, $"WaitAndCloseQRCode: Countdown: {countdown}s remaining.");
            }
            // WaitForSeconds follows scaled time, so a changed Time.timeScale changes the real
            // length of the countdown.
            yield return new WaitForSeconds(1f);
            countdown--;
        }

        if (countDownObject != null) countDownObject.SetActive(false);

        if (enableLogging) CustomLogger.Log(this, "WaitAndCloseQRCode Coroutine: Countdown finished. Calling CloseQRCode.");
        // CloseQRCode clears the session flags, which makes the next StartAngpao possible.
        CloseQRCode();
    }

    IEnumerator FadeOutQRCode()
    {
        if (qrCode == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeOutQRCode: qrCode GameObject is null. Aborting coroutine.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, "FadeOutQRCode Coroutine: Started.");
        }

        // Shrinking starts from the current scale, so a QR code that is still growing shrinks from
        // the size it has reached.
        Vector3 startScale = qrCode.transform.localScale;
        float elapsedTime = 0f;
        while (elapsedTime < qrFadeDuration)
        {
            qrCode.transform.localScale = Vector3.Lerp(startScale, zeroScale, elapsedTime / qrFadeDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        // The loop ends just short of zero, so zero is set exactly before hiding the code and both
        // overlays.
        qrCode.transform.localScale = zeroScale;
        qrCode.SetActive(false); // Deactivate after fade out
        if (overlay) overlay.SetActive(false); // Overlay should also be deactivated
        if (overlay1) overlay1.SetActive(false); // Ensure overlay1 is off
        if (enableLogging) CustomLogger.Log(this, "FadeOutQRCode Coroutine: Finished. QR Code hidden.");
    }

    IEnumerator FadeOutAudio(AudioSource audioSource, float duration)
    {
        // A source that is not playing is left untouched, including its volume.
        if (audioSource == null || !audioSource.isPlaying)
        {
            if (enableLogging && audioSource == null) CustomLogger.LogWarning(this, "FadeOutAudio: AudioSource is null.");
            else if (enableLogging && !audioSource.isPlaying) CustomLogger.Log(this, "FadeOutAudio: AudioSource is not playing, no need to fade.");
            yield break;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeOutAudio Coroutine: Started for AudioSource '{audioSource.name}'. Duration: {duration}s");
        }

        // This volume is restored after Stop, so the next Play starts at the level the fade began
        // from.
        float startVolume = audioSource.volume;
        float elapsedTime = 0f;

        // For example, with a start volume of 0.8 and a duration of 1 s, a frame at 0.5 s sets
        // 0.4. The loop also ends early if the volume already reads 0.
        while (elapsedTime < duration && audioSource.volume > 0f)
        {
            audioSource.volume = Mathf.Lerp(startVolume, 0f, elapsedTime / duration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        // Stopping before restoring the volume means the restored level is never heard on this
        // clip.
        audioSource.Stop();
        audioSource.volume = startVolume; // Reset volume for next play
        if (enableLogging) CustomLogger.Log(this, $"FadeOutAudio Coroutine: Finished for AudioSource '{audioSource.name}'.");
    }

    // --- Utility Methods ---

    public void FadeInPanel(GameObject panel, float duration = 2.5f)
    {
        if (panel == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeInPanel: Panel GameObject is null.");
            return;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeInPanel: Called for panel '{panel.name}'. Duration: {duration}s");
        }

        // The panel is activated before fading, since a coroutine cannot make an inactive panel
        // visible by itself.
        panel.SetActive(true);

        // A CanvasGroup is added if missing, so that alpha and input blocking can be driven.
        CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = panel.AddComponent<CanvasGroup>(); // Add CanvasGroup if missing
        }
        // The fade runs on this component, so StopAllCoroutines in CloseAngpao or ForceCloseAngpao
        // also stops it.
        StartCoroutine(FadeInPanelCoroutine(canvasGroup, duration, panel.name));
    }

    private IEnumerator FadeInPanelCoroutine(CanvasGroup canvasGroup, float duration, string panelName)
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeInPanelCoroutine: Started for panel '{panelName}'. Duration: {duration}s");
        }

        float startAlpha = 0f;
        canvasGroup.alpha = startAlpha; // Start transparent

        float elapsedTime = 0f;
        // elapsedTime grows before the alpha is set, so the first frame is already above zero.
        // With a duration of 1 and a frame time of 0.25, the alphas are 0.25, 0.5, 0.75 and 1.
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, elapsedTime / duration);
            yield return null;
        }

        // The panel accepts input again only after the fade is complete.
        canvasGroup.alpha = 1f; // Ensure fully opaque
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        if (enableLogging) CustomLogger.Log(this, $"FadeInPanelCoroutine: Finished for panel '{panelName}'. Alpha: {canvasGroup.alpha}");
    }

    public void FadeOutPanel(GameObject panel, float duration = 1f)
    {
        if (panel == null)
        {
            if (enableLogging) CustomLogger.LogError(this, "FadeOutPanel: Panel GameObject is null.");
            return;
        }
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeOutPanel: Called for panel '{panel.name}'. Duration: {duration}s");
        }

        // Without a CanvasGroup there is nothing to fade, so the panel is switched off at once.
        // With a CanvasGroup, the panel stays active at alpha 0.
        CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            if (enableLogging) CustomLogger.LogWarning(this, $"FadeOutPanel: No CanvasGroup on '{panel.name}'. Panel will be set inactive directly.");
            panel.SetActive(false);
            return;
        }
        // Runs on this component, so CloseAngpao and ForceCloseAngpao stop it along with every
        // other coroutine.
        StartCoroutine(FadeOutPanelCoroutine(canvasGroup, duration, panel.name));
    }

    private IEnumerator FadeOutPanelCoroutine(CanvasGroup canvasGroup, float duration, string panelName)
    {
        if (enableLogging)
        {
            CustomLogger.Log(this, $"FadeOutPanelCoroutine: Started for panel '{panelName}'. Duration: {duration}s");
        }

        // Fades from the current alpha, so a panel already half faded continues from that point.
        float startAlpha = canvasGroup.alpha;
        float elapsedTime = 0f;
        // Input is blocked at the start of the fade, so a panel on its way out cannot be clicked.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsedTime / duration);
            yield return null;
        }

        // The panel stays active at alpha 0. WaitAndCloseQRCode resets the alpha to 1 when it
        // shows the countdown again.
        canvasGroup.alpha = 0f;
        if (enableLogging) CustomLogger.Log(this, $"FadeOutPanelCoroutine: Finished for panel '{panelName}'. Alpha: {canvasGroup.alpha}");
    }
}
