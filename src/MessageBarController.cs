/*
 * Drives the chat input bar. It swaps the send and stop icons, locks the text field while the
 * agent responds or the character dances, and mirrors the realtime microphone state in two icons.
 * Awake resolves references from serialized fields, fixed child paths and a "Character"-tagged
 * object, and marks setup failed when a critical one is missing. Start disables the component on
 * failure; otherwise it reads the mic state, refreshes the bar and adds listeners.
 * OnStopButtonClicked interrupts the agent across the controllers reached through ScriptManager.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Utils;
using FIMSpace.FLook;

public class MessageBarController : MonoBehaviour
{
    [Header("General UI References")]
    [SerializeField] private GameObject sendIconGO;
    [SerializeField] private GameObject stopIconGO;
    [SerializeField] private InputField userInputField;

    private Button sendButton;
    private Button stopButton;

    [Header("Realtime Toggle References")]
    [SerializeField] private Button realtimeBtn;
    [SerializeField] private GameObject realtimeOnIcon;
    [SerializeField] private GameObject realtimeOffIcon;

    [Header("Realtime State")]
    [Tooltip("The current actual state of the realtime microphone (Published/Not Published)")]
    [SerializeField] private bool isRealtimeOn = false;
    /// <summary>
    /// While this is true, SetInputBarDisable keeps the realtime button non-interactable even when
    /// the agent is idle.
    /// </summary>
    private bool _isRealtimeOperationPending = false;
    /// <summary>
    /// Set by FindAndVerifyReferences and AddListeners, and by SetInputBarDisable if references go
    /// null. Once it is true, the refresh methods return early.
    /// </summary>
    private bool _setupFailed = false;

    private Utils.LoggerColor loggerColor = Utils.LoggerColor.Green;
    private FLookAnimator lookAnimator;

    void Awake()
    {
        FindAndVerifyReferences();
    }

    void Start()
    {
        // Awake runs before Start, so a reference missing there stops initialization before any
        // listener is attached.
        if (_setupFailed)
        {
            CustomLogger.LogError(this, "Setup failed in Awake. MessageBarController disabled.", loggerColor);
            this.enabled = false;
            return;
        }

        // The visuals start from the microphone's actual state, kept in isRealtimeOn.
        isRealtimeOn = ScriptManager.LivekitController?.IsMicrophonePublished ?? false;
        SetRealtimeVisuals(isRealtimeOn);

        SetInputBarDisable(false);
        AddListeners();

        // AddListeners sets the flag when ChatSystem is missing, so the check is repeated after
        // it.
        if (_setupFailed)
        {
            CustomLogger.LogError(this, "Setup failed during Listener Assignment. MessageBarController disabled.", loggerColor);
            this.enabled = false;
            return;
        }
        CustomLogger.Log(this, "MessageBarController Initialized.", loggerColor);
    }

     private void FindAndVerifyReferences()
    {
        bool criticalSetupError = false;
        // === Send/Stop Button Finding/Verification ===
        if (sendIconGO == null) { var t = transform.Find("Viewport/Content/SendIcon"); sendIconGO = t?.gameObject; }
        if (sendIconGO != null) {
            // The Button sits on the icon object itself, so the same GameObject is both shown or
            // hidden and clicked.
            sendButton = sendIconGO.GetComponent<Button>();
            if (sendButton == null) { CustomLogger.LogError(this, $"sendIconGO  GameObject found, but it's missing a Button component.", loggerColor); criticalSetupError = true; }
        } else { CustomLogger.LogError(this, "Send Icon GameObject reference is missing and could not be found.", loggerColor); criticalSetupError = true; }
        if (stopIconGO == null) { var t = transform.Find("Viewport/Content/StopIcon"); stopIconGO = t?.gameObject; }
        if (stopIconGO != null) {
            stopButton = stopIconGO.GetComponent<Button>();
            if (stopButton == null) { CustomLogger.LogError(this, $"StopIcon GameObject found, but it's missing a Button component.", loggerColor); criticalSetupError = true; }
        } else { CustomLogger.LogError(this, "Stop Icon GameObject reference is missing and could not be found.", loggerColor); criticalSetupError = true; }
        // The input field is optional. Its absence only warns, without setting criticalSetupError,
        // and later code checks it for null.
        if (userInputField == null) { var t = transform.Find("Viewport/Content/UserInputField"); userInputField = t?.GetComponent<InputField>(); if (userInputField == null) CustomLogger.LogWarning(this, "User Input Field reference is missing and could not be found.", loggerColor); }

        // === Realtime Button Finding/Verification ===
         if (realtimeBtn == null) { var t = transform.Find("Viewport/Content/Realtime"); realtimeBtn = t?.GetComponent<Button>(); if (realtimeBtn == null) { CustomLogger.LogError(this, $"Realtime Button reference is missing and could not be found (GameObject or Button component).", loggerColor); criticalSetupError = true; } }
         if (realtimeOnIcon == null) { var t = transform.Find("Viewport/Content/Realtime/Realtime-On"); realtimeOnIcon = t?.gameObject; if (realtimeOnIcon == null) { CustomLogger.LogError(this, "Realtime ON Icon reference is missing and could not be found.", loggerColor); criticalSetupError = true; } }
         if (realtimeOffIcon == null) { var t = transform.Find("Viewport/Content/Realtime/Realtime-Off"); realtimeOffIcon = t?.gameObject; if (realtimeOffIcon == null) { CustomLogger.LogError(this, "Realtime OFF Icon reference is missing and could not be found.", loggerColor); criticalSetupError = true; } }

        // === Look Animator Finding/Verification ===
       if (lookAnimator == null) { 
            try {
                var character = GameObject.FindGameObjectWithTag("Character");
                if (character != null) {
                    lookAnimator = character.GetComponent<FLookAnimator>();
                    if (lookAnimator == null) { 
                        CustomLogger.LogError(this, "Character found, but FLookAnimator component is missing.", loggerColor); 
                        criticalSetupError = true; 
                    } 
                } else { 
                    CustomLogger.LogError(this, "GameObject with tag 'Character' not found.", loggerColor); 
                    criticalSetupError = true; 
                }
            } catch (Exception e) { 
                CustomLogger.LogError(this, $"Error finding Look Animator: {e.Message}", loggerColor); 
                criticalSetupError = true; 
            } 
        }
        // The flag is assigned once, after every check, so each missing reference gets logged, not
        // just the first.
        _setupFailed = criticalSetupError;

        if (!_setupFailed) { CustomLogger.Log(this, "All required UI references verified successfully.", loggerColor); }
        else { CustomLogger.LogError(this, "One or more critical UI references are missing. Check assignments or hierarchy.", loggerColor); }
    }

    private void AddListeners()
    {
        if (sendButton != null) {
            if (ScriptManager.ChatSystem != null) { 
                // Removing before adding keeps a repeated call from registering the handler twice.
                // Removing an absent listener has no effect.
                sendButton.onClick.RemoveListener(ScriptManager.ChatSystem.SendUserMessage); 
                sendButton.onClick.AddListener(ScriptManager.ChatSystem.SendUserMessage);} 
            else { 
                // Start checks this flag right after AddListeners returns.
                CustomLogger.LogError(this, "ScriptManager.ChatSystem is null. Cannot add Send listener.", loggerColor); _setupFailed = true; 
            }
        }
        if (stopButton != null) { 
            stopButton.onClick.RemoveListener(OnStopButtonClicked); stopButton.onClick.AddListener(OnStopButtonClicked); }
        CustomLogger.Log(this, "Button listeners assigned.", loggerColor);
    }

    void OnDestroy()
    {
        // ScriptManager.Instance and ChatSystem are checked before their handler is removed. The
        // empty catch keeps any exception from that removal out of OnDestroy.
        if (sendButton != null && ScriptManager.Instance != null && ScriptManager.ChatSystem != null) { 
            try { 
                sendButton?.onClick.RemoveListener(ScriptManager.ChatSystem.SendUserMessage); 
            } 
            catch { }
        }
        if (stopButton != null) { 
            stopButton?.onClick.RemoveListener(OnStopButtonClicked); 
        }
        CustomLogger.Log(this, "MessageBarController Destroyed, listeners removed.", loggerColor);
    }

    /// <summary>
    /// Pass true while the agent is responding: stop replaces send and the field is locked. Passing
    /// false while AnimationManager.isDancing is true still gives isAgentActive true, so the stop
    /// icon stays.
    /// </summary>
    public void SetInputBarDisable(bool isAgentCurrentlyActive)
    {
         if (_setupFailed) return;
         if (sendIconGO == null || stopIconGO == null || realtimeBtn == null) { 
             // Latching _setupFailed turns later refreshes and SetRealtimeVisuals into no-ops.
             CustomLogger.LogError(this, "Essential UI references became null after setup. Cannot refresh controls.", loggerColor); _setupFailed = true; return; }
         bool isDancing = ScriptManager.AnimationManager != null && ScriptManager.AnimationManager.isDancing;
         bool isAgentActive = isAgentCurrentlyActive || isDancing;
         sendIconGO.SetActive(!isAgentActive);
         stopIconGO.SetActive(isAgentActive);
         if (userInputField != null) {
             userInputField.interactable = !isAgentActive;
             if (isAgentActive)
             {
                // This expects the placeholder to carry a Text component.
                userInputField.placeholder.GetComponent<UnityEngine.UI.Text>().text = "Agent is responding...";
             }
             else
             {
                userInputField.placeholder.GetComponent<UnityEngine.UI.Text>().text = "Enter message here...";
             }
         }
         // The button is enabled only when the agent is idle and no realtime operation is pending.
         // For example, idle plus pending gives false.
         realtimeBtn.interactable = !isAgentActive && !_isRealtimeOperationPending;
    }

    // Sets visuals based on the passed boolean (assumed to be the actual state)
    private void SetRealtimeVisuals(bool isOn)
    {
        if (_setupFailed) return;
        if (realtimeOnIcon == null || realtimeOffIcon == null) { CustomLogger.LogError(this, "Realtime icons became null after setup.", loggerColor); return; }
        realtimeOnIcon.SetActive(isOn);
        realtimeOffIcon.SetActive(!isOn);
    }

    /// <summary>
    /// Updates the realtime button's visual state based on the actual mic state.
    /// </summary>
    public void UpdateRealtimeButtonVisuals(bool isPublished)
    {
        CustomLogger.Log(this, $"Updating Realtime Button Visuals externally. IsPublished: {isPublished}", loggerColor);
        // Only the icons change here; isRealtimeOn keeps the value read in Start.
        SetRealtimeVisuals(isPublished); // Set visuals based on actual state
    }
    
    public void UpdateMicrophoneStatusUI(bool isActive)
    {
        if (ScriptManager.ConnectionStatusController != null)
        {
            // The flag is inverted, so UpdateMicrophoneStatusUI(true) calls
            // SetMicrophoneStatus(false).
            ScriptManager.ConnectionStatusController.SetMicrophoneStatus(!isActive);
        }
        else
        {
            CustomLogger.LogWarning(this, "ConnectionStatusController not found. Cannot update mic status UI.", loggerColor);
        }
    }
    
    public void OnStopButtonClicked()
    {
        if (ScriptManager.LivekitController != null && ScriptManager.LivekitController.IsConnected)
        {
            // The interrupt message and the unmute are sent only while connected. Otherwise the
            // method just warns and goes on stopping animation and chat.
            ScriptManager.LivekitController.PublishDataToRoom("Unknown", "interrupt", true);
            ScriptManager.LivekitController.UnmuteMicrophone(true);
        }
        else
        {
            CustomLogger.LogWarning(this, "Cannot send interrupt or unmute: LivekitController not available or not connected.", loggerColor);
        }

        if (ScriptManager.AnimationManager != null)
        {
            CustomLogger.Log(this, "Stop All Animation and Coroutines", loggerColor);
            // InterruptFlag is true only while coroutines stop and the state returns to Default.
            // Clearing isDancing before SetInputBarDisable(false) lets that call show the send
            // icon.
            ScriptManager.AnimationManager.InterruptFlag = true;
            ScriptManager.AnimationManager.isDancing = false;
            ScriptManager.AnimationManager.StopAllCoroutines();
            ScriptManager.AnimationManager.ChangeState(AnimationManager.AnimState.Default, null, 1f, false);
            ScriptManager.AnimationManager.InterruptFlag = false;
        }
        else
        {
            CustomLogger.LogWarning(this, "Cannot stop animation: AnimationManager not found.", loggerColor);
        }

        if (ScriptManager.ChatSystem != null)
        {
            // isInterrupted is set before ChatSystemInterrupt runs.
            ScriptManager.ChatSystem.isInterrupted = true;
            ScriptManager.ChatSystem.ChatSystemInterrupt();
        }
        else
        {
            CustomLogger.LogWarning(this, "Cannot set chat interrupted: ChatSystem not found.", loggerColor);
        }

        SetInputBarDisable(false);


        if (lookAnimator != null)
        {
            // Head-look is re-enabled after the agent is stopped.
            lookAnimator.enabled = true;
        }
        else
        {
            CustomLogger.LogWarning(this, "Cannot enable look animator: Reference is null.", loggerColor);
        }
    }
}
