/*
 * Keeps one persistent instance of this component and exposes static shortcuts to a set of scene
 * components. Awake claims the static Instance slot or removes any later copy, and Start then
 * fills the references by searching the scene.
 */
using UnityEngine;

public class ScriptManager : MonoBehaviour
{
    public static ScriptManager Instance { get; private set; }

    [Header("References")]
    [SerializeField] private LivekitController _livekitController;
    [SerializeField] private LivekitTopicHandler _livekitTopicHandler;
    [SerializeField] private ChatSystem _chatSystem;
    [SerializeField] private AnimationController _animationController;
    [SerializeField] private AnimationManager _animationManager;
    [SerializeField] private ConnectionStatusController _connectionStatusController;
    [SerializeField] private SetupSettings _setupSettings;
    /// <summary>
    /// Each static getter reads through Instance, so calling one before any Awake has set Instance
    /// throws a NullReferenceException.
    /// </summary>
    public static LivekitController LivekitController { get { return Instance._livekitController; } }
    public static LivekitTopicHandler LivekitTopicHandler { get { return Instance._livekitTopicHandler; } }
    public static AnimationController AnimationController { get { return Instance._animationController; } }
    public static AnimationManager AnimationManager { get { return Instance._animationManager; } }
    public static ChatSystem ChatSystem { get { return Instance._chatSystem; } }
    public static ConnectionStatusController ConnectionStatusController { get { return Instance._connectionStatusController; } }
    public static SetupSettings SetupSettings { get { return Instance._setupSettings; } }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // Because the object survives scene loads, a copy placed in a newly loaded scene finds
            // Instance already set and takes the else branch.
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // This destroys the whole GameObject, so any other components on the duplicate are
            // removed with it.
            Destroy(gameObject);
        }
    }
    void Start()
    {
        // These searches overwrite any references assigned in the Inspector, and a type with no
        // object in the scene leaves its field null.
        _animationController = FindAnyObjectByType<AnimationController>();
        _animationManager = FindAnyObjectByType<AnimationManager>();
        _livekitController = FindAnyObjectByType<LivekitController>();
        _livekitTopicHandler = FindAnyObjectByType<LivekitTopicHandler>();
        _chatSystem = FindAnyObjectByType<ChatSystem>();
        _connectionStatusController = FindAnyObjectByType<ConnectionStatusController>();
        _setupSettings = FindAnyObjectByType<SetupSettings>();
    }
}
