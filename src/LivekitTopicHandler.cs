/*
 * Receives LiveKit data messages as bytes, decodes them as UTF-8 text and dispatches them by topic
 * string to a handler table that Awake builds. One entry point reads the topic and payload from a
 * JSON envelope, and the other is given the topic directly. Both feed RouteData, which looks up
 * the handler and catches its exceptions. The handlers drive the microphone through
 * LivekitController, animation states through AnimationManager and chat or UI updates through
 * ChatSystem. Shared flags such as m_IsAgentSpeaking and m_TemporaryAgentMessage carry state
 * between topics that arrive in sequence. Awake must run before any message is routed, because
 * RouteData reads the handler dictionary it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LiveKit;
using UnityEngine;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Handles incoming Livekit data messages. Routes messages based on topics.
/// </summary>
public class LivekitTopicHandler : MonoBehaviour
{
    /// <summary>
    /// Holds the most recently parsed emotion payload and is overwritten by each emotion message.
    /// If the payload is the JSON literal null, this field becomes null before the handler returns.
    /// </summary>
    public EmotionDataJson emotionData;

    [Header("Dependencies")]
    [SerializeField] private LivekitController m_LivekitController;
    [SerializeField] private ChatSystem m_ChatSystem;
    [SerializeField] private AnimationManager m_AnimationManager;

    [Header("UI References")]
    [SerializeField] private GameObject m_UsernameGameObject;
    [SerializeField] private RawImage m_VisionImage;
    private Texture2D m_DownloadedVisionTexture;   // the last downloaded image, destroyed when replaced
    /// <summary>
    /// Set by agent_response_text and consumed by agent_start_speak. A second response that arrives
    /// before a start-speak replaces the first one unseen.
    /// </summary>
    private string m_TemporaryAgentMessage; // Temporary storage for agent response text

    private readonly Utils.LoggerColor loggerColor = Utils.LoggerColor.Cyan;

    // Dictionary to map topic strings to their handler methods
    private Dictionary<string, TopicHandler> _topicHandlers;

    // Delegate type for topic handler methods - allows null participant
    private delegate void TopicHandler(string payload, Participant participant);

    /// <summary>
    /// Newtonsoft matches JSON keys to these field names. If emotionValue is missing, it stays at
    /// its default of 0.
    /// </summary>
    [Serializable]
    public class EmotionDataJson
    {
        public string emotionName;
        public float emotionValue;
    }

    /// <summary>
    /// The data field carries the URL that LoadTextureFromUrl downloads.
    /// </summary>
    [Serializable]
    public class VisionImageResponse
    {
        public bool success;
        public string data;
    }

    [Serializable]
    public class UserInfo
    {
        public string name;
        public string phone;
        public bool isCheckedIn;
    }

    /// <summary>
    /// The field names use snake_case so they bind directly to the keys in the agent's JSON. The
    /// topic field also lets a whole envelope deserialize here when it is used as the payload.
    /// </summary>
    [Serializable]
    public class AgentStateUpdateJson
    {
        public string agent_state;
        public string topic;
    }

    /// <summary>
    /// Set to true on agent_start_speak and false on agent_stop_speak. While it is true, user
    /// transcriptions are dropped and the delayed unmute is skipped. The setter is public, so other
    /// components can also change it.
    /// </summary>
    public bool m_IsAgentSpeaking { get; set; }
    /// <summary>
    /// Tracks only the user_start_speak and user_stop_speak topics.
    /// </summary>
    public bool m_IsUserSpeaking { get; private set; }
    /// <summary>
    /// Becomes true only when user_info is parsed and the username is shown. Every failure path in
    /// that handler resets it to false.
    /// </summary>
    private bool m_UserInfoReceived;


    /// <summary>
    /// Missing dependencies are logged rather than thrown, so the component still builds its
    /// handler table. Handlers that use ?. tolerate a missing dependency; the others would fail
    /// inside RouteData's catch.
    /// </summary>
    private void Awake()
    {
        // Automatically get references if not assigned
        if (m_LivekitController == null)
        {
            // FindFirstObjectByType returns null when no such object exists in the scene, and the
            // checks below report that case.
            m_LivekitController = FindFirstObjectByType<LivekitController>();
        }
        if (m_ChatSystem == null)
        {
            m_ChatSystem = FindFirstObjectByType<ChatSystem>();
        }
        if (m_AnimationManager == null)
        {
            m_AnimationManager = FindFirstObjectByType<AnimationManager>();
        }

        // Error checking for required dependencies
        if (m_LivekitController == null) Utils.CustomLogger.LogError(this, "LivekitController not found!", loggerColor);
        if (m_ChatSystem == null) Utils.CustomLogger.LogError(this, "ChatSystem not found!", loggerColor);
        if (m_AnimationManager == null) Utils.CustomLogger.LogError(this, "AnimationManager not found!", loggerColor);

        // UI references - warn if missing, as they are optional depending on features used
        if (m_UsernameGameObject == null) Utils.CustomLogger.LogWarning(this, "m_UsernameGameObject not assigned.", loggerColor);
        if (m_VisionImage == null) Utils.CustomLogger.LogWarning(this, "m_VisionImage not assigned.", loggerColor);


        // Initialize the topic handler dictionary
        InitializeTopicHandlers();
    }

    /// <summary>
    /// Handles data received where the topic is embedded in the payload.
    /// This overload parses the topic from the payload.
    /// </summary>
    /// <param name="data">The raw byte data of the message.</param>
    /// <param name="participantObj">The participant object associated with the message (type varies).</param>
    public void HandleDataReceived(byte[] data, object participantObj)
    {
        // The identity is used only for logging here. Routing still receives the original object.
        string participantIdentity = GetParticipantIdentity(participantObj);
        Utils.CustomLogger.Log(this, $"Handler received {data.Length} bytes (topic embedded) from {participantIdentity}", loggerColor);

        string message = null; // Keep original message for error logging
        try
        {
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing, so a
            // bad encoding usually shows up as a JSON error below.
            message = Encoding.UTF8.GetString(data);
            Utils.CustomLogger.Log(this, "(Livekit) Raw message: " + message, loggerColor);

            // Object values arrive as Newtonsoft JObject or JArray instances and string values
            // arrive as string. A top-level JSON array or malformed text throws JsonException,
            // which is caught below.
            var messageData = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);

            // Rejects three cases: the whole message is the literal null, the envelope has no
            // "topic" key, or the topic value is null.
            if (messageData == null || !messageData.TryGetValue("topic", out var topicObject) || topicObject == null)
            {
                Utils.CustomLogger.LogError(this, "(Livekit) Invalid message format or missing topic: " + message, loggerColor);
                return;
            }

            // A topic that is not a string is converted with ToString, so a numeric topic of 5
            // becomes "5".
            string topic = topicObject.ToString();
            string payloadString;

            if (messageData.TryGetValue("payload", out var payloadObject) && payloadObject != null)
            {
                // String payloads pass through unchanged, and anything else is re-serialized. For
                // example, {"topic":"animation","payload":"wave"} gives the payload wave without
                // quotes. {"topic":"emotion","payload":{"emotionName":"happy","emotionValue":0.8}}
                // gives the compact text {"emotionName":"happy","emotionValue":0.8}.
                payloadString = payloadObject as string ?? JsonConvert.SerializeObject(payloadObject);
            }
            else
            {
                // The handler then sees the full envelope, including its topic field. Handlers
                // that deserialize into a class ignore keys they do not know, so a flat message
                // such as {"topic":"agent_state_update","agent_state":"thinking"} still works.
                payloadString = message; // Fallback: use entire message as payload
                Utils.CustomLogger.Log(this, $"(Livekit) No 'payload' field in JSON for topic '{topic}'. Using raw message as payload: {message}", loggerColor);
            }
            RouteData(topic, payloadString, participantObj);
        }
        catch (JsonException jsonEx)
        {
            Utils.CustomLogger.LogError(this, "(Livekit) Error parsing JSON message: " + jsonEx.Message + ". Raw: " + message, loggerColor);
        }
        catch (Exception ex)
        {
            Utils.CustomLogger.LogError(this, "(Livekit) Error processing message: " + ex.Message + "\nRaw message: " + (message ?? "N/A"), loggerColor);
        }
    }

     /// <summary>
    /// Handles data received where the topic is NOT embedded in the payload.
    /// This overload expects the topic to be passed explicitly.
    /// </summary>
    /// <param name="topic">The topic associated with the message.</param>
    /// <param name="data">The raw byte data of the message payload.</param>
    /// <param name="participantObj">The participant object associated with the message (type varies).</param>
    public void HandleDataReceived(string topic, byte[] data, object participantObj)
    {
        string participantIdentity = GetParticipantIdentity(participantObj);
        Utils.CustomLogger.Log(this, $"Handler received {data.Length} bytes (topic explicit: '{topic}') from {participantIdentity}", loggerColor);

        // The "{}" default is used only if decoding throws. Otherwise the decoded text replaces
        // it.
        string messagePayload = "{}"; // Default to empty JSON object
        try {
            // Decode payload bytes to string, assuming it's JSON
            messagePayload = Encoding.UTF8.GetString(data);
        } catch (Exception ex) {
             Utils.CustomLogger.LogError(this, $"Error decoding payload data for topic '{topic}': {ex.Message}", loggerColor);
        }

        // Unlike the embedded-topic overload, no JSON unwrapping happens here. The handler
        // receives the exact decoded text, so a JSON string payload keeps its quotes.
        RouteData(topic, messagePayload, participantObj);
    }

    /// <summary>
    /// Shared method to route data to the appropriate handler.
    /// </summary>
    /// <param name="topic">The determined topic.</param>
    /// <param name="payload">The payload string (assumed to be JSON).</param>
    /// <param name="participantObj">The original participant object.</param>
    private void RouteData(string topic, string payload, object participantObj)
    {
        // Topics with no entry in the table are dropped after a warning and never reach a handler.
        if (_topicHandlers.TryGetValue(topic, out var handler))
        {
            Utils.CustomLogger.Log(this, $"(Livekit) Routing topic => {topic} with payload: {payload}", loggerColor);
            try
            {
                 // Cast participant object only if needed by the specific handler
                LiveKit.Participant participant = participantObj as LiveKit.Participant;
                // Null is passed through as a null participant, which the handlers accept through
                // ?. or by ignoring the argument. A non-null object of any other type is rejected,
                // and the handler is not called.
                if (participant != null || participantObj == null) // Allow null participant if handler supports it
                {
                    handler(payload, participant); // Invoke handler with payload and participant
                }
                else
                {
                     Utils.CustomLogger.LogError(this, $"Failed to cast participant object for topic '{topic}'. Type was {participantObj?.GetType().Name ?? "null"}", loggerColor);
                }
            }
             catch (Exception handlerEx)
             {
                 Utils.CustomLogger.LogError(this, $"Error executing handler for topic '{topic}': {handlerEx.Message}\nStackTrace: {handlerEx.StackTrace}", loggerColor);
             }
        }
        else
        {
            Utils.CustomLogger.LogWarning(this, $"(Livekit) Unhandled topic => {topic}", loggerColor);
        }
    }

    #region Topic Handlers and Initialization

    /// <summary>
    /// The lambdas adapt handlers that take only the payload, or nothing at all, to the
    /// two-argument delegate. A duplicate key in this initializer would make Add throw during
    /// Awake.
    /// </summary>
    private void InitializeTopicHandlers()
    {
        _topicHandlers = new Dictionary<string, TopicHandler>
        {
            { "emotion", HandleEmotionTopic },
            { "animation", HandleAnimationTopic },
            { "agent_response_text", (msg, p) => HandleAgentResponseTextTopic(msg) }, // Ignore participant
            { "agent_start_speak", (msg, p) => HandleAgentStartSpeakTopic() }, // Ignore participant
            { "agent_stop_speak", (msg, p) => HandleAgentStopSpeakTopic() }, // Ignore participant
            { "user_start_speak", (msg, p) => HandleUserStartSpeakTopic() }, // Ignore participant
            { "user_stop_speak", (msg, p) => HandleUserStopSpeakTopic() }, // Ignore participant
            { "user_info", (msg, p) => HandleUserInfoTopic(msg) }, // Ignore participant
            { "dance", (msg, p) => HandleDanceTopic(msg) }, // Ignore participant
            { "photobooth", (msg, p) => HandlePhotoboothTopic() }, // Ignore participant
            { "checkIn", (msg, p) => HandleCheckInTopic(msg) }, // Ignore participant
            { "vision_image", (msg, p) => HandleVisionImageTopic(msg) }, // Ignore participant
            { "user_transcription", (msg, p) => HandleUserTranscriptionTopic(msg) }, // Ignore participant
            { "agent_transcription", (msg, p) => HandleAgentTranscriptionTopic(msg) }, // Ignore participant
            { "agent_state_update", (msg, p) => HandleAgentStateUpdateTopic(msg) }, // Ignore participant
            { "function_tools_executed", (msg, p) => HandleFunctionToolsExecutedTopic() } // Ignore participant
        };
    }

    /// <summary>
    /// Parses the payload into emotionData and plays the named emotion through AnimationManager. It
    /// passes emotionValue and false, where the animation topic passes 1f and true.
    /// </summary>
    private void HandleEmotionTopic(string message, Participant participant)
    {
        try
        {
            string senderIdentity = participant?.Identity ?? "Unknown";
            Utils.CustomLogger.Log(this, $"(Livekit) Emotion ==> message: {message} from {senderIdentity}", loggerColor);

            // The result is stored in the public field before the null check, so a null parse
            // clears any previous emotion.
            emotionData = JsonConvert.DeserializeObject<EmotionDataJson>(message);
            if (emotionData == null)
            {
                 Utils.CustomLogger.LogError(this, $"Failed to parse EmotionDataJson from: {message}", loggerColor);
                 return;
            }

            Utils.CustomLogger.Log(this, $"(Livekit) Emotion => Name='{emotionData.emotionName ?? "Unknown"}', Value='{emotionData.emotionValue}'", loggerColor);

            // Null check for AnimationManager before use
            m_AnimationManager?.ChangeState(AnimationManager.AnimState.Animation, emotionData.emotionName, emotionData.emotionValue, false);
        }
        catch (Exception ex)
        {
            Utils.CustomLogger.LogError(this, $"(Livekit) Emotion ==> Failed to process data. Message: {message}. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// The payload is used as the animation name without JSON parsing. Through the embedded-topic
    /// path a string payload arrives bare, but through the explicit-topic path it arrives exactly
    /// as sent.
    /// </summary>
    private void HandleAnimationTopic(string message, Participant participant)
    {
        string senderIdentity = participant?.Identity ?? "Unknown";
        Utils.CustomLogger.Log(this, $"(Livekit) Animation ==> Received message: {message} from {senderIdentity}", loggerColor);

        // Null check for AnimationManager before use
        m_AnimationManager?.ChangeState(AnimationManager.AnimState.Animation, message, 1f, true);
    }

    /// <summary>
    /// Nothing is displayed here. The text waits in m_TemporaryAgentMessage for the matching
    /// agent_start_speak.
    /// </summary>
    private void HandleAgentResponseTextTopic(string message)
    {
        // Store message temporarily
        m_TemporaryAgentMessage = message;
        Utils.CustomLogger.Log(this, $"(Livekit) Agent ==> Received response text: {message} (waiting for agent_start_speak)", loggerColor);
    }

    /// <summary>
    /// The steps run in this order: set the speaking flag, notify chat, consume pending text,
    /// decide the microphone state, then set the animation. The dancing early-return below skips
    /// the animation step, so the order matters.
    /// </summary>
    private void HandleAgentStartSpeakTopic()
    {
        m_IsAgentSpeaking = true;
        m_ChatSystem.OnAgentStartSpeak();

        // Pending text is consumed once and then cleared, so a later start-speak with no new
        // response text skips this block.
        if (!string.IsNullOrEmpty(m_TemporaryAgentMessage))
        {
            MainThreadInvoker.Enqueue(() =>
            {
            });
            m_TemporaryAgentMessage = null; // Clear the temporary message
            Utils.CustomLogger.Log(this, "(Livekit) Agent ==> Displayed agent response text with agent_start_speak.", loggerColor);
        }

        // When the agent can be interrupted, the microphone is unmuted so the user can talk over
        // it. Otherwise it is muted. While dancing, the method returns before the microphone and
        // animation are changed.
        if (m_LivekitController.CanBeInterrupt)
        {
            if (m_AnimationManager.isDancing)
            {
                return;
            }
            m_LivekitController.UnmuteMicrophone(true);
        }
        else
        {
            m_LivekitController?.MuteMicrophone(false);
        }

        // Speaking is entered only from states other than Animation and Speaking. This stops a
        // clip started by the emotion or animation topic from being overridden and avoids
        // re-entering Speaking.
        if (m_AnimationManager.GetCurrentState().StateID != AnimationManager.AnimState.Animation && 
            m_AnimationManager.GetCurrentState().StateID != AnimationManager.AnimState.Speaking)
        {
            m_AnimationManager.ChangeState(AnimationManager.AnimState.Speaking, null, 1f, false);
        }
        Utils.CustomLogger.Log(this, $"(Livekit) Agent ==> Agent started to talk, Mic Muted.", loggerColor);
    }

    /// <summary>
    /// The flag is cleared before the delayed unmute starts, so the coroutine's later check sees
    /// false unless a new start-speak arrives in the meantime.
    /// </summary>
    private void HandleAgentStopSpeakTopic()
    {
        Utils.CustomLogger.Log(this, "(Livekit) Agent ==> Agent stopped speaking.", loggerColor);
        m_IsAgentSpeaking = false;
        m_ChatSystem.OnAgentStopSpeak();

        // Null check for AnimationManager before use
        if (m_AnimationManager != null && m_AnimationManager.isDancing)
        {
            Utils.CustomLogger.Log(this, $"AI is dancing, keeping mic muted.", loggerColor);
            // Don't unmute while dancing
            return;
        }

        // Only the Animation state is reset to Default here. Any other current state is left
        // unchanged.
        if (m_AnimationManager.GetCurrentState().StateID == AnimationManager.AnimState.Animation)
        {
            m_AnimationManager.ChangeState(AnimationManager.AnimState.Default, null, 1f, false);
        }

        // The unmute is delayed rather than immediate; UnmuteMicrophoneWithDelay re-checks the
        // conditions after the wait.
        StartCoroutine(UnmuteMicrophoneWithDelay());
    }

    private void HandleUserStartSpeakTopic()
    {
        Utils.CustomLogger.Log(this, "(Livekit) User ==> User started speaking.", loggerColor);
        // Listening is entered regardless of the current animation state.
        m_IsUserSpeaking = true;
        // Null check for AnimationManager before use
        m_AnimationManager?.ChangeState(AnimationManager.AnimState.Listening, null, 1f, false);
    }

    private void HandleUserStopSpeakTopic()
    {
        Utils.CustomLogger.Log(this, "(Livekit) User ==> User stopped speaking.", loggerColor);
        m_IsUserSpeaking = false;
    }

    private void HandleUserInfoTopic(string message)
    {
         Utils.CustomLogger.Log(this, $"(Livekit) UserInfo ==> Received info: {message}", loggerColor);
         try {
             UserInfo userInfo = JsonConvert.DeserializeObject<UserInfo>(message);

             if (userInfo == null)
             {
                 Utils.CustomLogger.LogError(this, $"(Livekit) UserInfo ==> Failed to parse info. Payload: {message}");
                 m_UserInfoReceived = false;
                 return;
             }

             if (m_ChatSystem != null)
             {
                 // The chat user name is set before the UI checks below. It keeps the new name
                 // even when the username display fails.
                 m_ChatSystem.UserName = userInfo.name;
             }
             Utils.CustomLogger.Log(this, $"(Livekit) UserInfo ==> Parsed info - Name: {userInfo.name}, Phone: {userInfo.phone}, CheckedIn: {userInfo.isCheckedIn}", loggerColor);

             // Each of the three failure exits below leaves m_UserInfoReceived false.
             if (m_UsernameGameObject == null)
             {
                 Utils.CustomLogger.LogError(this, "(Livekit) UserInfo ==> m_UsernameGameObject is not assigned.", loggerColor);
                 m_UserInfoReceived = false;
                 return;
             }

             m_UsernameGameObject.SetActive(true);
             // GetComponentInChildren also searches the object itself and returns the first
             // TextMeshProUGUI it finds.
             TextMeshProUGUI usernameText = m_UsernameGameObject.GetComponentInChildren<TextMeshProUGUI>();

             if (usernameText == null)
             {
                 Utils.CustomLogger.LogError(this, "(Livekit) UserInfo ==> No TextMeshProUGUI component found.", loggerColor);
                 m_UserInfoReceived = false;
                 return;
             }

             usernameText.text = userInfo.name;
             Utils.CustomLogger.Log(this, $"(Livekit) UserInfo ==> Updated username display to: {userInfo.name}", loggerColor);
             m_UserInfoReceived = true;

             // The loading screen is hidden only on the full success path, after the name is
             // displayed.
             if (m_LivekitController?.loadingScreen != null)
             {
                m_LivekitController.loadingScreen.SetActive(false);
             }
         }
         catch (Exception ex) {
             Utils.CustomLogger.LogError(this, $"(Livekit) UserInfo ==> Error processing info. Message: {message}. Error: {ex.Message}");
             m_UserInfoReceived = false;
         }
    }

    /// <summary>
    /// The microphone is muted before the Dance state starts. While AnimationManager reports
    /// isDancing, agent_stop_speak will not unmute it, and agent_start_speak skips its microphone
    /// handling.
    /// </summary>
    private void HandleDanceTopic(string message)
    {
        Utils.CustomLogger.Log(this, $"(Livekit) Dance ==> Received dance message: {message}", loggerColor);
        // Null check for LivekitController before use
        m_LivekitController?.MuteMicrophone(true);
         // Null check for AnimationManager before use
        m_AnimationManager?.ChangeState(AnimationManager.AnimState.Dance, message, 1f, false);
    }

    /// <summary>
    /// Mutes the microphone only. It stays muted until a later start-speak or delayed-unmute path
    /// changes it.
    /// </summary>
    private void HandlePhotoboothTopic()
    {
        Utils.CustomLogger.Log(this, "(Livekit) Photobooth ==> Received photobooth message", loggerColor);
        // Null check for LivekitController before use
        m_LivekitController?.MuteMicrophone(true);
    }

    /// <summary>
    /// Logs the payload and takes no other action.
    /// </summary>
    private void HandleCheckInTopic(string message)
    {
         Utils.CustomLogger.Log(this, $"(Livekit) CheckIn ==> Received message: {message}", loggerColor);
    }

    /// <summary>
    /// Each valid message starts its own download. If two downloads overlap, whichever finishes
    /// last sets the displayed image.
    /// </summary>
    private void HandleVisionImageTopic(string message)
    {
        Utils.CustomLogger.Log(this, $"(Livekit) Vision Image ==> Received message: {message}", loggerColor);
        try {
            VisionImageResponse response = JsonConvert.DeserializeObject<VisionImageResponse>(message);
            if (response != null && !string.IsNullOrEmpty(response.data)) {
                // Start the coroutine to load texture from the provided URL
                StartCoroutine(LoadTextureFromUrl(response.data));
            } else {
                Utils.CustomLogger.LogError(this, "(Livekit) Vision Image ==> Invalid data format or empty data URL", loggerColor);
            }
        }
        catch (Exception ex) {
             Utils.CustomLogger.LogError(this, $"(Livekit) Vision Image ==> Failed to parse/process data. Message: {message}. Error: {ex.Message}", loggerColor);
        }
    }



    private void HandleAgentTranscriptionTopic(string message)
    {
        Utils.CustomLogger.Log(this, $"Agent Transcription ==> Received message: {message}", loggerColor);
        // Ensure execution on the main thread if HandleTranscription interacts with Unity APIs
        MainThreadInvoker.Enqueue(() =>
        {
            m_ChatSystem?.HandleTranscription(message, false);
        });
    }

    private void HandleUserTranscriptionTopic(string message)
    {
        Utils.CustomLogger.Log(this, $"User Transcription ==> Received message: {message}", loggerColor);

        // Ignore user transcription if agent is actively speaking to prevent self-interruption loops
        if (m_IsAgentSpeaking)
        {
            Utils.CustomLogger.Log(this, $"AI is speaking, skipping user transcription.", loggerColor);
            return;
        }
        Utils.CustomLogger.Log(this, $"(Livekit) User Transcription ==> Received message: {message}", loggerColor);

        // Ensure execution on the main thread if HandleTranscription interacts with Unity APIs
        MainThreadInvoker.Enqueue(() =>
        {
            m_ChatSystem?.HandleTranscription(message, true);
        });
    }

    private void HandleAgentStateUpdateTopic(string message)
    {
        Utils.CustomLogger.Log(this, $"(Livekit) Agent State Update ==> Received message: {message}", loggerColor);
        try {
            AgentStateUpdateJson stateData = JsonConvert.DeserializeObject<AgentStateUpdateJson>(message);
            if (stateData != null)
            {
                Utils.CustomLogger.Log(this, $"(Livekit) Agent State Update ==> State: {stateData.agent_state}, Topic in payload (if any): {stateData.topic}", loggerColor);

                // The comparison is exact and case-sensitive, and states other than "thinking" are
                // only logged. Thinking mutes the microphone, plays the Thinking state with 0f and
                // notifies chat.
                if (stateData.agent_state == "thinking")
                {
                    Utils.CustomLogger.Log(this, $"(Livekit) Agent State Update ==> Agent is thinking. (TODO action)", loggerColor);
                    ScriptManager.LivekitController.MuteMicrophone(true);
                    m_AnimationManager?.ChangeState(AnimationManager.AnimState.Thinking, "thinking", 0f, false);
                    
                    m_ChatSystem.OnAgentThinking();

                }
            }
            else
            {
                Utils.CustomLogger.LogError(this, $"(Livekit) Agent State Update ==> Failed to parse AgentStateUpdateJson from: {message}", loggerColor);
            }
        }
        catch (Exception ex)
        {
             Utils.CustomLogger.LogError(this, $"(Livekit) Agent State Update ==> Failed to process data. Message: {message}. Error: {ex.Message}", loggerColor);
        }
    }

    /// <summary>
    /// The payload is ignored, and a fixed notice is added to the chat on every call.
    /// </summary>
    private void HandleFunctionToolsExecutedTopic()
    {
        Utils.CustomLogger.Log(this, "(Livekit) Function Tools Executed");
        try
        {
            // Add a message to the chat that indicates the function is being called
            m_ChatSystem.AddFunctionCallMessage("Calling function, please hold on...");
        }
        catch (Exception ex)
        {
             Utils.CustomLogger.LogError(this, $"(Livekit) Function Tools Executed ==> Error: {ex.Message}", loggerColor);
        }
    }

    private void HandleImageURL(string msg)
    {
        ScriptManager.ChatSystem.ShowImageInChat(msg);
    }

    #endregion

    /// <summary>
    /// Gets the identity string from a participant object, handling null and assuming native type.
    /// </summary>
    private string GetParticipantIdentity(object participantObj)
    {
        // For example, a null object gives "NullParticipant", a Participant without an identity
        // gives "Native_NoIdentity", and a string gives "UnknownType(String)".
        if (participantObj == null) return "NullParticipant";
        if (participantObj is LiveKit.Participant participant) return participant.Identity ?? "Native_NoIdentity";
        return $"UnknownType({participantObj.GetType().Name})";
    }

    /// <summary>
    /// Downloads an image from the URL and shows it in m_VisionImage. A failed request leaves the
    /// previous image on screen. The using block disposes the request once the coroutine leaves it,
    /// on both success and failure.
    /// </summary>
    IEnumerator LoadTextureFromUrl(string url)
    {
        if (m_VisionImage == null)
        {
            Utils.CustomLogger.LogError(this, "m_VisionImage is null, cannot load texture.", loggerColor);
            yield break;
        }
        Utils.CustomLogger.Log(this, "Loading image from URL: " + url, loggerColor);
        
        // Create a web request to download the image
        using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
        {
            // The coroutine waits here until the request completes. Like any coroutine, it stops
            // if this component is destroyed or its GameObject is deactivated during the wait.
            yield return www.SendWebRequest();
            
            if (www.result != UnityWebRequest.Result.Success)
            {
                Utils.CustomLogger.LogError(this, "Failed to load image: " + www.error + ". URL: " + url, loggerColor);
            }
            else
            {
                // Apply the downloaded texture to the RawImage
                Texture2D downloadedTexture = DownloadHandlerTexture.GetContent(www);
                // The new texture is assigned before the old one is destroyed, so the RawImage
                // never points at a destroyed texture. Only textures created by this coroutine are
                // destroyed.
                m_VisionImage.texture = downloadedTexture;
                if (m_DownloadedVisionTexture != null) Destroy(m_DownloadedVisionTexture);
                m_DownloadedVisionTexture = downloadedTexture;
                Utils.CustomLogger.Log(this, "Successfully loaded and displayed vision image", loggerColor);
            }
        }
    }

    /// <summary>
    /// Waits 0.5 s and then re-checks the conditions before unmuting. For example, with
    /// agent_stop_speak at t=0 and agent_start_speak at t=0.3, the flag is true again at t=0.5, so
    /// the unmute is skipped.
    /// </summary>
    IEnumerator UnmuteMicrophoneWithDelay()
    {
        yield return new WaitForSeconds(0.5f);
        // Add slightly more robust checks at the time of unmuting
        if (m_LivekitController != null && m_LivekitController.isRealtimeOn && !m_IsAgentSpeaking)
        {
             Utils.CustomLogger.Log(this, $"Unmuting mic after delay.", loggerColor);
             m_LivekitController.UnmuteMicrophone(false);
        } else {
             Utils.CustomLogger.Log(this, $"Skipping delayed unmute (Realtime: {m_LivekitController?.isRealtimeOn}, AgentSpeaking: {m_IsAgentSpeaking})", loggerColor);
        }
    }

    /// <summary>
    /// Returns whether user info has been successfully received and processed
    /// </summary>
    public bool HasUserInfoBeenReceived()
    {
        // Reflects the outcome of the most recent user_info message. It stays false until one
        // succeeds.
        return m_UserInfoReceived;
    }
}
