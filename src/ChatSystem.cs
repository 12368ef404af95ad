using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using UnityEngine.Networking;
using UnityEngine.Events;

public class ChatSystem : MonoBehaviour
{
    private GameObject chatSystem;
    private GameObject aiMessageBoxPrefab;
    private GameObject userMessageBoxPrefab;
    private GameObject aiImageMessageBoxPrefab;
    [SerializeField] private GameObject imagePopupPrefab;
    private GameObject indicationBoxPrefab;
    private GameObject separatorBoxPrefab;
    private GameObject functionCallBoxPrefab;
    private Transform contentTransform;
    private InputField userInputField;
    private List<GameObject> messageBoxes = new List<GameObject>();
    private int lastUserMessageIndex = -1;
    private int lastAIMessageIndex = -1;
    private int maxMessageBoxes = 10;
    private MessageSender lastMessageSender = MessageSender.None;
    private float lastAIMessageTime = -1f;
    private GameObject activeAIMessageBox = null;
    public bool isInterrupted = false;
    private string AIName = "Kristy";

    [Header("Auto Clear Message")]
    [SerializeField] private bool AutoTimeoutClearMessage = true;
    [SerializeField] private float DurationTimeout = 60f;
    private Utils.LoggerColor loggerColor;
    
    
    
    // Segment tracking properties needed for AI messages
    private string previousFullMessageAI = "";
    private string currentSentenceAI = "";
    private string lastSegmentAI = "";
    private string userName = "Anonymous";

    // ---------------------------
    // Constant for truncating display text
    private const int MaxCharacters = 14;
    // ---------------------------

    // We'll store a reference to the userNameText so we can update it whenever the name changes.
    private TMP_Text userNameText;
    private Coroutine autoClearCoroutine;

    [Header("Image Display Settings")]
    [SerializeField] private float imageDisplayMaxWidth = 1000f;
    [SerializeField] private float imageDisplayMaxHeight = 1000f;

    [Header("Dependencies")]
    private MessageBarController messageBarController;

    [Header("UI Elements")]
    public Sprite errorImage;

    void Start()
    {
        // References are looked up by hierarchy path at start; if "Canvas (ChatSystem)" is
        // missing, all of them stay null.
        SetupChatSystem();
    }

    void Update()
    {
        // The send key is read from Utils.KeycodeManager, so rebinding it changes what submits
        // text.
        if (Input.GetKeyDown(Utils.KeycodeManager.GetBinding(Utils.KeycodeManager.ActionType.SendMessage)))
        {
            SendUserMessage();
        }

        if (Input.GetKeyDown(Utils.KeycodeManager.GetBinding(Utils.KeycodeManager.ActionType.FocusInputField)))
        {
            Utils.CustomLogger.Log(this, "Tab pressed -> focusing the input field.");
            userInputField.ActivateInputField();
        }
    }

    public void SetupChatSystem()
    {
        messageBarController = FindAnyObjectByType<MessageBarController>();

        chatSystem = GameObject.Find("Canvas (ChatSystem)");
        if (chatSystem == null)
        {
            Utils.CustomLogger.LogError(this, "[ChatSystem] ‘Canvas (ChatSystem)’ not found.");
            return;
        }

        Transform chatSystemTransform = chatSystem.transform;

        // Find References
        userInputField = chatSystemTransform.Find("MessageBarPanel/Viewport/Content/UserInputField")?.GetComponent<InputField>();
        userMessageBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/UserChatBox")?.gameObject;
        aiMessageBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/AIChatBox")?.gameObject;
        aiImageMessageBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/ImageDisplayBox")?.gameObject;
        indicationBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/IndicationBox")?.gameObject;
        separatorBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/SeparatorBox")?.gameObject;
        functionCallBoxPrefab = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content/FunctionCallBox")?.gameObject;
        contentTransform = chatSystemTransform.Find("ChatPanel/Mask/Scroll View/Viewport/Content");

        GameObject character = GameObject.FindGameObjectWithTag("Character");
    }


    // This property updates the displayed name whenever the userName changes.
    public string UserName
    {
        get => userName;
        set
        {
            // Only a userNameText already set is refreshed; boxes already created keep the name
            // they were made with.
            userName = value;
            // If we already have a userNameText reference, update the text immediately.
            if (userNameText != null)
            {
                UpdateNameText(userNameText, userName);
            }
        }
    }

    // Helper method to update the text, truncating if needed.
    private void UpdateNameText(TMP_Text nameText, string name)
    {
        // Names longer than 14 characters are cut to 11 plus "...", so the shown text is 14
        // characters; e.g. a 20-character name shows its first 11 and "...".
        nameText.text = (name.Length > MaxCharacters)
            ? name.Substring(0, 11) + "..."
            : name;
    }

    private void LogMessageBoxIndices()
    {
        Utils.CustomLogger.Log(this, $"Message Boxes Count: {messageBoxes.Count}");
        Utils.CustomLogger.Log(this, $"Last User Message Index: {lastUserMessageIndex}");
        Utils.CustomLogger.Log(this, $"Last AI Message Index: {lastAIMessageIndex}");

        for (int i = 0; i < messageBoxes.Count; i++)
        {
            string boxName = messageBoxes[i].name;
            Utils.CustomLogger.Log(this, $"Index {i}: {boxName}");
        }
    }

    public void HandleTranscription(string segmentText, bool isUserMessage)
    {
        // Every transcription restarts the inactivity countdown, so the chat only clears after
        // DurationTimeout seconds with no messages.
        if (autoClearCoroutine != null)
        {
            StopCoroutine(autoClearCoroutine);
        }
        
        if(AutoTimeoutClearMessage)
        {
            autoClearCoroutine = StartCoroutine(AutoClearAfterDelay(DurationTimeout));
        }
        if (isUserMessage == false)
        {
            // The first AI segment after an interrupt is dropped, and the flag is cleared so later
            // segments show again.
            if (isInterrupted)
            {
                Utils.CustomLogger.Log(this, "Blocking delayed AI transcription due to interruption.");
                HandleInterruptedAIMessage();
                isInterrupted = false;
                return;
            }
            else
            {
                HandleAIMessage(segmentText);
            }

        }
        else
        {
            HandleUserMessage(segmentText);
        }

    }

    private void HandleUserMessage(string segmentText)
    {
        segmentText = segmentText.Trim();
        if (string.IsNullOrWhiteSpace(segmentText)) return;

        // Find last user message box
        GameObject messageBox = null;
        TMP_Text messageTMP = null;

        // Partials are merged into the previous user box only while the user is still the last
        // sender and that box still exists in the list.
        if (lastMessageSender == MessageSender.User
            && lastUserMessageIndex >= 0
            && messageBoxes.Count > lastUserMessageIndex)
        {
            messageBox = messageBoxes[lastUserMessageIndex];
            try
            {
                // Get TMP from the "TextBox" child
                messageTMP = messageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                if (messageTMP == null)
                {
                    Utils.CustomLogger.LogError(this, "Could not find TMP_Text in user message box's TextBox child.", loggerColor);
                    // Clearing the box forces a fresh one below rather than writing into a box
                    // without text.
                    messageBox = null; // Force creating a new one below
                }
            }
            catch (System.Exception ex)
            {
                Utils.CustomLogger.LogError(this, "Error finding TMP_Text in user message box: " + ex.Message, loggerColor);
                messageBox = null;
            }
        }

        // If no existing user message box, create a new one
        if (messageBox == null || messageTMP == null)
        {
            messageBox = CreateMessageBox(segmentText, true);
            try
            {
                messageTMP = messageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                if (messageTMP == null)
                {
                    Utils.CustomLogger.LogError(this, "Failed to get TMP_Text from newly created user box.", loggerColor);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Utils.CustomLogger.LogError(this, "Error finding TMP_Text in newly created user box: " + ex.Message, loggerColor);
                return;
            }
            messageTMP.text = segmentText;
        }
        else
        {
            // Append "partial" transcription to the existing user message
            if (!string.IsNullOrEmpty(messageTMP.text))
                messageTMP.text += " ";
            messageTMP.text += segmentText;
        }

        lastMessageSender = MessageSender.User;
    }

    public void HandleAIMessage(string segmentText)
    {
        segmentText = segmentText.Trim();
        if (string.IsNullOrWhiteSpace(segmentText)) return;

        // Find or create an AI message box
        GameObject messageBox = null;
        TMP_Text messageTMP = null;

        // --- STRICTLY USE THE ACTIVE MESSAGE BOX IF ONE EXISTS ---
        if (activeAIMessageBox != null)
        {
            messageBox = activeAIMessageBox;
            try
            {
                // Get TMP from the "TextBox" child
                messageTMP = messageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                if (messageTMP == null)
                {
                    Utils.CustomLogger.LogError(this, "Could not find TMP_Text in active AI message box's TextBox child.", loggerColor);
                    messageBox = null;
                }
            }
            catch (System.Exception ex)
            {
                Utils.CustomLogger.LogError(this, "Error finding TMP_Text in active AI message box: " + ex.Message, loggerColor);
                messageBox = null;
            }
        }
        // Fallback: If no activeAIMessageBox, check lastAIMessageIndex
        else if (lastAIMessageIndex >= 0 && lastAIMessageIndex < messageBoxes.Count)
        {
            messageBox = messageBoxes[lastAIMessageIndex];
            try
            {
                // Get TMP from the "TextBox" child
                messageTMP = messageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                if (messageTMP == null)
                {
                    Utils.CustomLogger.LogError(this, "Could not find TMP_Text in last AI message box's TextBox child.", loggerColor);
                    messageBox = null;
                }
            }
            catch (System.Exception ex)
            {
                Utils.CustomLogger.LogError(this, "Error finding TMP_Text in last AI message box: " + ex.Message, loggerColor);
                messageBox = null;
            }
        }

        // If we still don't have an AI message box, create a new one
        if (messageBox == null || messageTMP == null || lastMessageSender != MessageSender.AI)
        {
            messageBox = CreateMessageBox(segmentText, false);
            try
            {
                // Get TMP from the "TextBox" child
                messageTMP = messageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                if (messageTMP == null)
                {
                    Utils.CustomLogger.LogError(this, "Failed to get TMP_Text even from newly created AI box.", loggerColor);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Utils.CustomLogger.LogError(this, "Error finding TMP_Text in newly created AI box: " + ex.Message, loggerColor);
                return;
            }
            // Segment state restarts with the new box, so sentences of an earlier reply never leak
            // into it.
            previousFullMessageAI = "";
            currentSentenceAI = segmentText;
            lastSegmentAI = segmentText;
            messageTMP.text = segmentText;
        }
        else
        {
            // Existing AI message box
            if (IsNewSentence(segmentText, lastSegmentAI))
            {
                // Same sentence re-sent with only a different final mark or case, e.g. "Hello."
                // then "hello!": replace it instead of appending a duplicate.
                if (EndsWithFinalPunctuation(currentSentenceAI) && AreSameExceptPunctuation(currentSentenceAI, segmentText))
                {
                    currentSentenceAI = segmentText;
                }
                else if (EndsWithFinalPunctuation(currentSentenceAI) && IsTruncationOverride(currentSentenceAI, segmentText))
                {
                    currentSentenceAI = segmentText;
                }
                else if (EndsWithFinalPunctuation(currentSentenceAI))
                {
                    // Only a sentence that ends in '.', '!' or '?' is committed to the finished
                    // text; "Hi there." followed by "How are" shows "Hi there. How are".
                    previousFullMessageAI = (previousFullMessageAI + " " + currentSentenceAI).Trim();
                    currentSentenceAI = segmentText;
                }
                else
                {
                    // An unfinished sentence is overwritten by the newer partial, since partials
                    // restate the whole sentence so far.
                    currentSentenceAI = segmentText;
                }
            }
            else
            {
                currentSentenceAI = segmentText;
            }

            lastSegmentAI = segmentText;
            // The box always shows committed sentences plus the live one; Trim drops the leading
            // space while previousFullMessageAI is still empty.
            messageTMP.text = (previousFullMessageAI + " " + currentSentenceAI).Trim();
        }

        lastAIMessageTime = Time.time;
        lastMessageSender = MessageSender.AI;
    }


    // Helper method to immediately finalize the AI message when interrupted
    public void HandleInterruptedAIMessage()
    {
        isInterrupted = false;
    }


    private GameObject CreateMessageBox(string segmentText, bool isUserMessage)
    {
        Utils.CustomLogger.Log(this,
            isUserMessage ? "Creating new user message box." : "Creating new AI message box.");

        // 1) Instantiate the correct prefab
        GameObject newMessageBox = Instantiate(
            isUserMessage ? userMessageBoxPrefab : aiMessageBoxPrefab,
            contentTransform
        );
        newMessageBox.SetActive(true);
        messageBoxes.Add(newMessageBox);

        // 2) Get references to the TextBox and OverlayBox
        //     - TextBox is where we put the actual TMP_Text for the message
        //     - OverlayBox is for the user/AI name
        TMP_Text overlayText = newMessageBox.transform.Find("OverlayBox").GetComponentInChildren<TMP_Text>();
        TMP_Text textBoxText = newMessageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();

        // 3) Set the name in the OverlayBox
        if (isUserMessage)
        {
            UpdateNameText(overlayText, UserName);
        }
        else
        {
            overlayText.text = AIName;
        }

        // 4) Put user/AI message in the TextBox
        textBoxText.text = segmentText;

        // 5) Force update the layout if needed
        textBoxText.ForceMeshUpdate();

        // 6) Track the new message box
        if (isUserMessage)
        {
            // The new box is the last element here, before the limit is enforced;
            // EnforceMessageBoxLimit then shifts this index down if it trims older boxes.
            lastUserMessageIndex = messageBoxes.Count - 1;
        }
        else
        {
            lastAIMessageIndex = messageBoxes.Count - 1;
        }

        // 7) Enforce max boxes limit
        EnforceMessageBoxLimit();

        // 8) Debug logging
        LogMessageBoxIndices();

        return newMessageBox;
    }

    private bool IsNewSentence(string segmentText, string lastSegment)
    {
        // A segment that does not extend the previous one counts as a new sentence; with an empty
        // previous segment it never does, so the first segment after a reset always replaces the
        // current sentence.
        return !(segmentText.StartsWith(lastSegment)) && lastSegment.Length > 0;
    }

    // Checks if text ends with either '.', '!' or '?'
    private bool EndsWithFinalPunctuation(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        char last = text[text.Length - 1];
        return last == '.' || last == '?' || last == '!';
    }
    
    // Checks if two strings match except for the trailing punctuation
    private bool AreSameExceptPunctuation(string oldPartial, string newSegment)
    {
        if (string.IsNullOrWhiteSpace(oldPartial) || string.IsNullOrWhiteSpace(newSegment))
            return false;

        string oldTrim = oldPartial.Trim();
        string newTrim = newSegment.Trim();

        // Quick check: do both end with valid punctuation?
        if (!EndsWithFinalPunctuation(oldTrim) || !EndsWithFinalPunctuation(newTrim))
            return false;

        // Remove the trailing punctuation and compare the rest of the text
        string oldBase = oldTrim.Substring(0, oldTrim.Length - 1).Trim();
        string newBase = newTrim.Substring(0, newTrim.Length - 1).Trim();

        // Compare the rest of the text, ignoring case
        return oldBase.Equals(newBase, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsTruncationOverride(string oldPartial, string newSegment)
    {
        if (string.IsNullOrWhiteSpace(oldPartial) || string.IsNullOrWhiteSpace(newSegment))
            return false;

        // Find the last '.', '!', or '?' in oldPartial
        int lastPunctuationIndex = -1;
        for (int i = oldPartial.Length - 1; i >= 0; i--)
        {
            char c = oldPartial[i];
            if (c == '.' || c == '?' || c == '!')
            {
                lastPunctuationIndex = i;
                break;
            }
        }

        // If none, no truncation override possible
        if (lastPunctuationIndex < 0 || lastPunctuationIndex >= oldPartial.Length - 1)
            return false;

        // Everything up to and including the last punctuation:
        //   e.g. "So, you said that's..." 
        string oldBeforeLastPunct = oldPartial.Substring(0, lastPunctuationIndex + 1).Trim();

        // Now check if newSegment starts with that exact substring:
        // e.g. new partial = "So, you said that's not a Linux..."
        return newSegment.StartsWith(oldBeforeLastPunct);
    }
    
    /// <summary>
    /// Replaces only the last word of a punctuated partial; e.g. "So you said that's some thing."
    /// yields prefix "So you said that's some".
    /// </summary>
    private bool IsLastWordOverride(string oldPartial, string newSegment)
    {
        if (string.IsNullOrWhiteSpace(oldPartial) || string.IsNullOrWhiteSpace(newSegment))
            return false;

        // 1) The old partial must already end with valid punctuation ('.', '?', '!').
        if (!EndsWithFinalPunctuation(oldPartial))
        {
            return false; // If the partial doesn't end with punctuation, skip
        }

        // 2) Capture that old punctuation
        char oldPunct = oldPartial[oldPartial.Length - 1];

        // 3) Remove the old punctuation from oldPartial, trim any trailing whitespace
        string oldBase = oldPartial.Substring(0, oldPartial.Length - 1).Trim();

        // 4) Find the last space in oldBase
        int lastSpaceIndex = oldBase.LastIndexOf(' ');
        if (lastSpaceIndex < 0)
        {
            // No spaces => single-word scenario
            return false;
        }

        // 5) Compare the prefix up to that last space
        //    e.g. "So you said that's some"
        string prefix = oldBase.Substring(0, lastSpaceIndex).Trim();
        if (string.IsNullOrEmpty(prefix))
        {
            // If there's nothing else left, no real "wordIntermediate" to compare
            return false;
        }

        // 6) Now check if the new segment starts with that prefix
        //    e.g. "So you said that's some Linux"
        //    -> This starts with "So you said that's some" 
        return newSegment.StartsWith(prefix);
    }

    public void OnAgentStartSpeak()
    {
        // Typing is blocked while the agent speaks; OnAgentStopSpeak enables it again.
        messageBarController.SetInputBarDisable(true);
        // Finalize any in-progress segment text for the prior AI message
        previousFullMessageAI = "";
        currentSentenceAI = "";
        lastSegmentAI = "";

        // 1) Reset the active message box (so old speech doesn't linger)
        activeAIMessageBox = null;

        // 2) Create a new AI message box for the upcoming speech
        activeAIMessageBox = CreateMessageBox("", isUserMessage: false);

        // 3) Now the chat system knows the AI is speaking
        lastMessageSender = MessageSender.AI;
    }

    public void OnAgentThinking()
    {
        messageBarController.SetInputBarDisable(true);
    }


    public void OnAgentStopSpeak()
    {
        ScriptManager.LivekitTopicHandler.m_IsAgentSpeaking = false;
        activeAIMessageBox = null;
        // While dancing the input bar stays disabled; only the speaking flag and active box are
        // reset.
        if (ScriptManager.AnimationManager.isDancing == true)
        {
            return;
        }
        messageBarController.SetInputBarDisable(false);
    }

    public void SendUserMessage()
    {
        string messageBoxText = userInputField.text.Trim();

        if (!string.IsNullOrEmpty(messageBoxText))
        {
            //Add Chat To ChatBox

            Utils.CustomLogger.Log(this, "[ChatSystem] Sending user message: " + messageBoxText);
            messageBarController.SetInputBarDisable(true);

            if (autoClearCoroutine != null)
            {
                StopCoroutine(autoClearCoroutine);
            }
            
            // Start or restart the auto-clear countdown
            if (AutoTimeoutClearMessage == true)
            {
                autoClearCoroutine = StartCoroutine(AutoClearAfterDelay(DurationTimeout));
                Utils.CustomLogger.Log(this, "[ChatSystem] Auto-clear timer reset by user sending a typed message.");
            }


            // The typed text is shown before being published, so it appears even when
            // LivekitController is null.
            CreateMessageBox(messageBoxText, true);
            lastMessageSender = MessageSender.User;
            userInputField.text = "";

            if(ScriptManager.LivekitController != null)
            {
                // Published with topic "user_enter_message" only when a LivekitController exists;
                // otherwise the message stays local.
                ScriptManager.LivekitController.PublishDataToRoom(messageBoxText, "user_enter_message", true);
            }
        }
    }

    /// <summary>
    /// Adds a finished message box with the given sender name shown over it.
    /// </summary>
    public void AddMessage(string sender, string message, bool isUserMessage)
    {
        GameObject messageBox = CreateMessageBox(message, isUserMessage);
        UpdateNameText(messageBox.transform.Find("OverlayBox").GetComponentInChildren<TMP_Text>(), sender);
        lastMessageSender = isUserMessage ? MessageSender.User : MessageSender.AI;
    }

    public void AddIndicationMessage()
    {
        // Check if the last message in the list is an IndicationBox
        if (messageBoxes.Count > 0 && messageBoxes[messageBoxes.Count - 1].name.Contains("IndicationBox"))
        {
            Utils.CustomLogger.Log(this, "The last message is already an IndicationBox. Skipping this trigger.");
            return;
        }

        // Instantiate and add new indication message box
        GameObject newMessageBox = Instantiate(indicationBoxPrefab, contentTransform);
        newMessageBox.SetActive(true);
        messageBoxes.Add(newMessageBox);


        EnforceMessageBoxLimit();
    }

    public void AddSeparatorMessage()
    {
        // Check if the last message in the list is a separator (a "SeparatorBox" clone)
        if (messageBoxes.Count > 0 && messageBoxes[messageBoxes.Count - 1].name.Contains("SeparatorBox"))
        {
            Utils.CustomLogger.Log(this, "The last message is already a separator. Skipping this trigger.");
            return;
        }

        // Instantiate and add new separator message box
        GameObject newMessageBox = Instantiate(separatorBoxPrefab, contentTransform);
        newMessageBox.SetActive(true);
        messageBoxes.Add(newMessageBox);

        // Enforce the maximum limit on displayed message boxes
        EnforceMessageBoxLimit();

        // Start the coroutine with default values (5 seconds countdown + 2 seconds fade)
        StartCoroutine(CountdownToFadeOut(5f, 2f));
    }

    public void AddFunctionCallMessage(string message = "Calling function, please hold on...")
    {
        // Check if the last message in the list is a "FunctionCallBox"
        if (messageBoxes.Count > 0 && messageBoxes[messageBoxes.Count - 1].name.Contains("FunctionCallBox"))
        {
            Utils.CustomLogger.Log(this, "The last message is already a FunctionCallBox. Skipping this trigger.");
            return;
        }

        // Instantiate and add new function call message box
        GameObject newMessageBox = Instantiate(functionCallBoxPrefab, contentTransform);
        newMessageBox.SetActive(true);
        messageBoxes.Add(newMessageBox);

        // Enforce the maximum limit on displayed message boxes
        EnforceMessageBoxLimit();
        
        // Start the coroutine with default values (5 seconds countdown + 2 seconds fade)
        StartCoroutine(CountdownToFadeOut(5f, 2f));
    }
    
    private IEnumerator CountdownToFadeOut(float countdownDuration = 5f, float fadeDuration = 2f)
    {
        // Wait for the specified countdown
        yield return new WaitForSeconds(countdownDuration);

        // Find the latest SeparatorBox index
        int latestSeparatorIndex = -1;
        // The list is read after the wait, so boxes added or removed meanwhile change which
        // separator is found.
        for (int i = messageBoxes.Count - 1; i >= 0; i--)
        {
            if (messageBoxes[i].name.Contains("SeparatorBox"))
            {
                latestSeparatorIndex = i;
                break;
            }
        }

        // If a separator exists, fade out messages above it
        if (latestSeparatorIndex > 0) // Ensure there's at least one message above the separator
        {
            for (int i = 0; i < latestSeparatorIndex; i++)
            {
                GameObject messageBox = messageBoxes[i];
                CanvasGroup canvasGroup = messageBox.GetComponent<CanvasGroup>();

                if (canvasGroup == null)
                {
                    canvasGroup = messageBox.AddComponent<CanvasGroup>();
                }

                float startAlpha = canvasGroup.alpha;
                float elapsedTime = 0f;

                // Each box fades in turn, so n boxes take about n times fadeDuration.
                while (elapsedTime < fadeDuration)
                {
                    elapsedTime += Time.deltaTime;
                    canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsedTime / fadeDuration);
                    yield return null;
                }

                canvasGroup.alpha = 0f; // Ensure it is fully hidden at the end
            }
        }
        
        Utils.CustomLogger.Log(this, "Chat above separator faded out.", loggerColor);
    }
    
    private IEnumerator AutoClearAfterDelay(float delaySeconds)
    {
        Utils.CustomLogger.Log(this, $"[ChatSystem] Will fade out if no new messages for {delaySeconds} seconds.");
        
        // Wait for the specified delay
        yield return new WaitForSeconds(delaySeconds);
        
        // Start the fade-out coroutine
        StartCoroutine(FadeOutAllMessagesCoroutine(fadeDuration: 2f));
    }
    
    private IEnumerator FadeOutAllMessagesCoroutine(float fadeDuration)
    {
        // Gather CanvasGroups for each message box
        List<CanvasGroup> canvasGroups = new List<CanvasGroup>();
        // CanvasGroups are gathered once at start; boxes added during the fade are not included
        // and stay in the list.
        for (int i = 0; i < messageBoxes.Count; i++)
        {
            GameObject messageBox = messageBoxes[i];
            CanvasGroup cg = messageBox.GetComponent<CanvasGroup>();
            if (cg == null)
            {
                cg = messageBox.AddComponent<CanvasGroup>();
            }
            canvasGroups.Add(cg);
        }

        float startTime = Time.time;
        float endTime = startTime + fadeDuration;

        // Fade from current alpha to 0 over fadeDuration seconds
        while (Time.time < endTime)
        {
            // Alpha falls linearly from 1 regardless of each box's current alpha; e.g. halfway
            // through a 2-second fade all boxes show 0.5.
            float alpha = 1f - ((Time.time - startTime) / fadeDuration);
            foreach (CanvasGroup cg in canvasGroups)
            {
                // A box the limit destroyed during the fade is skipped.
                if (cg != null) cg.alpha = alpha;
            }
            yield return null;
        }

        // Set alpha to 0 at the end
        foreach (CanvasGroup cg in canvasGroups)
        {
            if (cg == null) continue;
            cg.alpha = 0f;
            messageBoxes.Remove(cg.gameObject);
            // The CanvasGroup sits on the box, so destroying its gameObject removes the whole box.
            Destroy(cg.gameObject);
            Utils.CustomLogger.Log(this, $"[ChatSystem] Destroyed faded-out message box {cg.gameObject.name}.");

        }

        // Only the faded boxes left the list above, so older messages are truly gone. Indices and
        // sender reset, so the next message always opens a new box.
        lastUserMessageIndex = -1;
        lastAIMessageIndex = -1;
        lastMessageSender = MessageSender.None;

        Utils.CustomLogger.Log(this, "[ChatSystem] All messages have been faded out and cleared from the list.");
    }

    public void ChatSystemInterrupt()
    {
        // 1) Indicate we have just interrupted the AI
        isInterrupted = true;
        Utils.CustomLogger.Log(this, "Chat interrupted.");
        
        // Marks the cut-off reply with "..." only if the last AI box still exists.
        if (lastAIMessageIndex >= 0 && lastAIMessageIndex < messageBoxes.Count)
        {
            TMP_Text lastMessageText = messageBoxes[lastAIMessageIndex].transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
            lastMessageText.text += "...";
            lastMessageText.ForceMeshUpdate();
            Utils.CustomLogger.Log(this, "Added \"...\" behind the text. ");
        }

        // Reset user/AI segment states
        previousFullMessageAI = "";
        currentSentenceAI = "";
        lastSegmentAI = "";
    }

    private void EnforceMessageBoxLimit()
    {
        // Removes from the front so the newest boxes stay; with maxMessageBoxes 10, adding an 11th
        // destroys the first.
        while (messageBoxes.Count > maxMessageBoxes)
        {
            Destroy(messageBoxes[0]);
            messageBoxes.RemoveAt(0);

            // Removing the oldest box shifts every index down by one; indices that fall below zero
            // are clamped to -1, meaning that message was removed.
            lastUserMessageIndex--;
            lastAIMessageIndex--;

            if (lastUserMessageIndex < 0) lastUserMessageIndex = -1;
            if (lastAIMessageIndex < 0) lastAIMessageIndex = -1;
        }
    }

    public void ClearMessages()
    {
        foreach (GameObject messageBox in messageBoxes)
        {
            Destroy(messageBox);
        }

        messageBoxes.Clear();
        lastUserMessageIndex = -1;
        lastAIMessageIndex = -1;
        lastMessageSender = MessageSender.None;
    }

    // Call this method to fade out the chat.
    public void FadeOutChatSystem(float duration = 2f)
    {
        Transform chatPanelTransform = chatSystem.transform.Find("ChatPanel");
        if (chatPanelTransform == null)
        {
            Utils.CustomLogger.LogError(this, "ChatPanel child not found in chatSystem GameObject.", loggerColor);
            return;
        }
        GameObject chatPanel = chatPanelTransform.gameObject;


        CanvasGroup canvasGroup = chatPanel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = chatPanel.AddComponent<CanvasGroup>();
            Utils.CustomLogger.Log(this, "Added CanvasGroup component to ChatPanel.", loggerColor);
        }
        
        // Check if the chat panel is already faded out or close to fully transparent
        if (canvasGroup.alpha <= 0.05f)
        {
            Utils.CustomLogger.Log(this, "Chat panel is already faded out (alpha ≈ 0). Skipping fade out animation.", loggerColor);
            canvasGroup.alpha = 0f; // Ensure it's set to fully transparent
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            return;
        }
        

        // Start the fade out coroutine.
        StartCoroutine(FadeOutChatCoroutine(canvasGroup, duration));
    }

    private IEnumerator FadeOutChatCoroutine(CanvasGroup canvasGroup, float duration)
    {
        float startAlpha = canvasGroup.alpha;
        float elapsedTime = 0f;

        // Stepped by frame time; the last step may pass the duration, so alpha is set exactly
        // afterwards.
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsedTime / duration);
            yield return null;
        }

        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        Utils.CustomLogger.Log(this, "Chat panel faded out.", loggerColor);
    }

    // Call this method to fade in the chat.
    public void FadeInChatSystem(float duration = 2f)
    {
        Transform chatPanelTransform = chatSystem.transform.Find("ChatPanel");
        if (chatPanelTransform == null)
        {
            Utils.CustomLogger.LogError(this, "ChatPanel child not found in chatSystem GameObject.", loggerColor);
            return;
        }
        GameObject chatPanel = chatPanelTransform.gameObject;


        CanvasGroup canvasGroup = chatPanel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = chatPanel.AddComponent<CanvasGroup>();
            Utils.CustomLogger.Log(this, "Added CanvasGroup component to ChatPanel.", loggerColor);
        }

        // If already fully visible, skip the coroutine
        if (canvasGroup.alpha >= 0.95f)
        {
            Utils.CustomLogger.Log(this, "Chat panel is already fully visible (alpha ≈ 1). Skipping fade in animation.", loggerColor);
            canvasGroup.alpha = 1f; // Force it to 1 just to be safe
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            return;
        }

        // Ensure the chat panel is interactable before fading in.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        
        // Start the fade in coroutine.
        StartCoroutine(FadeInChatCoroutine(canvasGroup, duration));
    }

    /// <summary>
    /// Unlike FadeInChatSystem, the fade always runs, even when the panel is already visible.
    /// </summary>
    public void FadeInChatSystemForce(float duration = 2f)
    {
        Transform chatPanelTransform = chatSystem.transform.Find("ChatPanel");
        if (chatPanelTransform == null)
        {
            Utils.CustomLogger.LogError(this, "ChatPanel child not found in chatSystem GameObject.", loggerColor);
            return;
        }
        GameObject chatPanel = chatPanelTransform.gameObject;


        CanvasGroup canvasGroup = chatPanel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = chatPanel.AddComponent<CanvasGroup>();
            Utils.CustomLogger.Log(this, "Added CanvasGroup component to ChatPanel.", loggerColor);
        }


        // Ensure the chat panel is interactable before fading in.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        
        // Start the fade in coroutine.
        StartCoroutine(FadeInChatCoroutine(canvasGroup, duration));
    }

    private IEnumerator FadeInChatCoroutine(CanvasGroup canvasGroup, float duration)
    {
        float startAlpha = canvasGroup.alpha;
        float elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            // Fades from the current alpha, so starting at 0.5 takes the full duration to reach 1.
            canvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, elapsedTime / duration);
            yield return null;
        }

        canvasGroup.alpha = 1f;
        Utils.CustomLogger.Log(this, "Chat panel faded in.", loggerColor);
    }
    
    
    
    
    public IEnumerator DisplayImageFromUrl(string imageUrl)
    {
        Utils.CustomLogger.Log(this, "Displaying image from URL: " + imageUrl, loggerColor);
        
        // First verify our prefab is assigned
        if (aiImageMessageBoxPrefab == null)
        {
            Utils.CustomLogger.LogError(this, "AI Image Message Box Prefab is not assigned!", loggerColor);
            yield break;
        }
        
        // Create the message box and add it to our collection
        GameObject newMessageBox = Instantiate(aiImageMessageBoxPrefab, contentTransform);
        newMessageBox.SetActive(true);
        // The box joins the list before the download, so the limit and index counts include it
        // while it loads.
        messageBoxes.Add(newMessageBox);
        
        // Find the Image component
        Transform textBoxTransform = newMessageBox.transform.Find("TextBox");
        Image imageComponent = textBoxTransform.transform.Find("Image").GetComponentInChildren<Image>(true);
        GameObject loadingImageComponent = textBoxTransform.transform.Find("Loading").gameObject;
        
        if (imageComponent != null)
        {
            using (UnityWebRequest webRequest = UnityWebRequestTexture.GetTexture(imageUrl))
            {
                
                // Set the loading indicator to be visible
                loadingImageComponent.SetActive(true);
                // Wait for the web request to complete
                yield return webRequest.SendWebRequest();

                if (webRequest.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    loadingImageComponent.SetActive(false);
                    
                    imageComponent.sprite = errorImage;
                }
                else
                {
                    // Get the texture and create a sprite
                    Texture2D texture = ((DownloadHandlerTexture)webRequest.downloadHandler).texture;
                    Rect rect = new Rect(0, 0, texture.width, texture.height);
                    Vector2 pivot = new Vector2(0.5f, 0.5f);
                    Sprite sprite = Sprite.Create(texture, rect, pivot);

                    loadingImageComponent.SetActive(false);
                    
                    // Update the image component with the texture
                    imageComponent.sprite = sprite;
                    
                    // Set image to original size or fit within a maximum size
                    RectTransform rectTransform = imageComponent.GetComponent<RectTransform>();
                    if (rectTransform != null)
                    {
                        // Calculate size while respecting aspect ratio and max bounds
                        float originalWidth = texture.width;
                        float originalHeight = texture.height;
                        
                        // Start with original dimensions
                        float finalWidth = originalWidth;
                        float finalHeight = originalHeight;
                        
                        // If the image exceeds max width or max height, scale it down
                        if (originalWidth > imageDisplayMaxWidth || originalHeight > imageDisplayMaxHeight)
                        {
                            // Calculate scale factors for both dimensions
                            float scaleFactorWidth = imageDisplayMaxWidth / originalWidth;
                            float scaleFactorHeight = imageDisplayMaxHeight / originalHeight;
                            
                            // Use the smaller scale factor to ensure image fits within both bounds
                            float scaleFactor = Mathf.Min(scaleFactorWidth, scaleFactorHeight);
                            
                            // Apply the scale factor to both dimensions to maintain aspect ratio
                            finalWidth = originalWidth * scaleFactor;
                            finalHeight = originalHeight * scaleFactor;
                        }
                        
                        rectTransform.sizeDelta = new Vector2(finalWidth, finalHeight);
                        
                        Utils.CustomLogger.Log(this, $"Set image size to: {rectTransform.sizeDelta} (Original: {originalWidth}x{originalHeight}, MaxBounds: {imageDisplayMaxWidth}x{imageDisplayMaxHeight})", loggerColor);
                    }

                    // AFTER you've assigned the sprite, let’s reveal the image
                    imageComponent.gameObject.SetActive(true);

                    // Check for TMP
                    TMP_Text messageTMP = newMessageBox.transform.Find("TextBox").GetComponentInChildren<TMP_Text>();
                    if (messageTMP != null)
                    {
                        messageTMP.text = "";
                    }
                    
                    var imageButton = imageComponent.gameObject.GetComponent<Button>();
                    if (imageButton == null)
                    {
                        imageButton = imageComponent.gameObject.AddComponent<Button>();
                    }
                    
                    // 3) Capture the texture in a local variable
                    var capturedTexture = texture;
                    // 4) Remove listeners and add a new enlarge behavior

                    imageButton.onClick.RemoveAllListeners();
                    imageButton.onClick.AddListener(() => ShowImagePopup(capturedTexture));
                }
            }
        }
        else
        {
            Utils.CustomLogger.LogError(this, "Image component not found in AI message box", loggerColor);
        }

        // Track this message box as an AI message; boxes added during the download come after it
        lastAIMessageIndex = messageBoxes.IndexOf(newMessageBox);
        lastMessageSender = MessageSender.AI;
        
        // Enforce the message box limit
        EnforceMessageBoxLimit();
        
        yield return null;  // Continue with normal flow after processing the image
    }
    
    // Wrapper function to call from elsewhere
    public void ShowImageInChat(string imageUrl)
    {
        if (string.IsNullOrEmpty(imageUrl))
        {
            Utils.CustomLogger.LogError(this, "No image URL provided.", loggerColor);
            return;
        }
        
        StartCoroutine(DisplayImageFromUrl(imageUrl));
    }
    
    /// <summary>
    /// Show the popup for the enlarged image.
    /// </summary>
    private void ShowImagePopup(Texture2D imageTexture)
    {
        if (imagePopupPrefab == null)
        {
            Utils.CustomLogger.LogError(this, "Image popup prefab is not assigned!", loggerColor);
            return;
        }

        // Locate the ImageContainer inside the popup prefab.
        Transform originalTransform = imagePopupPrefab.transform.Find("ImageContainer/ImageBox");
        if (originalTransform == null)
        {
            Utils.CustomLogger.LogError(this, "ImageContainer not found in popup prefab!", loggerColor);
            return;
        }
        else
        {
            Utils.CustomLogger.Log(this, "ImageContainer found in popup prefab.", loggerColor);
        }

        // Get the Image component from the found ImageContainer.
        Image imageContainerComponent = originalTransform.GetComponent<Image>();
        if (imageContainerComponent == null)
        {
            Utils.CustomLogger.LogError(this, "Image component not found on ImageContainer!", loggerColor);
            return;
        }
        else
        {
            Utils.CustomLogger.Log(this, "Image component found on ImageContainer.", loggerColor);
        }
        
        // Point filtering and Apply change the shared texture, so the chat thumbnail is affected
        // too.
        imageTexture.filterMode = FilterMode.Point; // Set texture filter mode to Point sampling
        imageTexture.Apply(true);
        // Create a sprite copy of the original texture.
        Rect rect = new Rect(0, 0, imageTexture.width, imageTexture.height);
        Vector2 pivot = new Vector2(0.5f, 0.5f);
        Sprite spriteCopy = Sprite.Create(imageTexture, rect, pivot, 100f, 0, SpriteMeshType.FullRect, Vector4.zero, false);

        // Update the Image component with the sprite.
        imageContainerComponent.sprite = spriteCopy;

        // Set the Image's type to Simple so that it displays at full resolution.
        imageContainerComponent.type = Image.Type.Simple;
        
        Utils.CustomLogger.Log(this, $"Image dimensions: {imageTexture.width}x{imageTexture.height}", loggerColor);
        
        Transform closeButtonTransform = originalTransform.Find("CloseButton");
            if (closeButtonTransform != null)
            {
                Button closeButton = closeButtonTransform.GetComponent<Button>();
                if(closeButton != null)
                {
                    // Listeners are added only when the button has no persistent (Inspector)
                    // listeners; listeners added in code are not counted, so the one added at an
                    // earlier opening is removed first.
                    if(closeButton.onClick.GetPersistentEventCount() == 0)
                    {
                        closeButton.onClick.RemoveAllListeners();
                        closeButton.onClick.AddListener(() => imagePopupPrefab.SetActive(false));
                    }
                }
            }
            Button btn = imagePopupPrefab.GetComponent<Button>();

            if (btn != null)
            {
                // Only add if it has no persistent listeners, replacing the one an earlier opening added
                if (btn.onClick.GetPersistentEventCount() == 0)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() =>
                    {
                        imagePopupPrefab.SetActive(false);
                    });
                }
            }
        // Activate the popup if it is currently inactive.
        imagePopupPrefab.SetActive(true);
    }
    
}
