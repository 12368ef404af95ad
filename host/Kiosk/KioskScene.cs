// The kiosk's one scene, built in code as its scene file would hold it: the "Kiosk" object with the
// managers (ScriptManager, LivekitController, LivekitTopicHandler, NativeMicrophoneModule, ChatSystem,
// the animation scripts ...), the avatar tagged "Character", "Canvas" (loading screen, microphone
// controls, user name, vision image, dance mode, hidden reconnect button), "Canvas (ChatSystem)" and
// "Canvas (Status)", with their serialized fields set; placeholder animation clips, dance music and the
// lip-sync profile are registered as Resources. Other parts of the kiosk add theirs through the hooks
// BuildUiPieces and BuildAndroid (called before the scene wakes), finding these objects by path or
// through the properties below.
using System.Collections.Generic;
using System.Linq;
using Animancer;
using FIMSpace.FLook;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static HostBuild;

public static partial class KioskScene
{
    public const string Name = "Kiosk";
    /// <summary>Length of every placeholder clip and of the dance music, in seconds.</summary>
    public const float ClipLength = 3f;
    public static readonly string[] VisemeShapes = { "Fcl_MTH_A", "Fcl_MTH_I", "Fcl_MTH_U", "Fcl_MTH_E", "Fcl_MTH_O" };
    public static readonly string[] FaceShapes = { "Fcl_MTH_Joy", "Fcl_MTH_Angry", "Fcl_MTH_Sorrow", "Fcl_EYE_Close", "Fcl_BRW_Fun" };

    public static GameObject Root { get; private set; }
    public static GameObject Character { get; private set; }
    public static GameObject MainCanvas { get; private set; }
    public static GameObject ChatCanvas { get; private set; }
    public static GameObject StatusCanvas { get; private set; }

    /// <summary>Kiosk UI pieces (envelope game, background, graphics settings, webcam ...).</summary>
    static partial void BuildUiPieces(GameObject sceneRoot);
    /// <summary>The Android plug-in controllers.</summary>
    static partial void BuildAndroid(GameObject sceneRoot);

    public static void Build()
    {
        var camera = Child(null, "Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        Child(null, "EventSystem").AddComponent<EventSystem>().gameObject.AddComponent<StandaloneInputModule>();

        Character = BuildCharacter();
        StatusCanvas = BuildStatusCanvas();
        ChatCanvas = BuildChatCanvas();
        MainCanvas = BuildMainCanvas();
        Root = BuildManagers();

        BuildUiPieces(Root);
        BuildAndroid(Root);
    }

    private static GameObject BuildCharacter()
    {
        var character = Child(null, "Character");
        character.tag = "Character";
        var mesh = new Mesh { name = "FaceMesh" };
        foreach (var shape in VisemeShapes.Concat(FaceShapes)) mesh.AddBlendShapeFrame(shape, 100f, null, null, null);
        var face = Child(character.transform, "Face").AddComponent<SkinnedMeshRenderer>();
        face.sharedMesh = mesh;

        var clips = new List<AnimationClip>();
        foreach (var entry in JObject.Parse(Resources.Load<TextAsset>("facial_expressions").text).Properties().SelectMany(p => p.Value))
            foreach (var part in new[] { "faceData", "eyebrowData" })
                if (clips.All(c => c.name != (string)entry[part]["name"])) clips.Add(Clip((string)entry[part]["name"]));
        character.AddComponent<NamedAnimancerComponent>().Animations = clips.ToArray();

        var mouth = character.AddComponent<MouthBlendshapeCollector>();
        mouth.faceMesh = face;
        mouth.currentGender = "female";
        mouth.logResults = false;
        mouth.FindMouthBlendshapes();
        character.AddComponent<FLookAnimator>();
        var lipSync = character.AddComponent<uLipSync.uLipSyncBlendShape>();
        lipSync.skinnedMeshRenderer = face;
        lipSync.blendShapes = VisemeShapes.Select(s => new uLipSync.uLipSyncBlendShape.BlendShapeInfo { phoneme = s[^1..], index = mesh.GetBlendShapeIndex(s) }).ToList();
        Child(character.transform, "NativeRuntimeClothing");
        Child(character.transform, "WebGLRuntimeClothing");

        // The animation data names its clips; blank placeholder clips of one length stand for them.
        foreach (var item in JObject.Parse(Resources.Load<TextAsset>("animations").text)["data"])
        {
            var category = (string)item["category"];
            Register($"Animations/{category}/{item["bodyAnimation"]}", Clip((string)item["bodyAnimation"]));
            Register($"Animations/VFX/{item["vfx"]}", Clip((string)item["vfx"]));
            if (Resources.Load<AudioClip>($"Dance/music/{category}") == null && ((string)item["name"]).EndsWith("Dance"))
                Engine.RegisterResource($"Dance/music/{category}", AudioClip.Create(category, (int)(ClipLength * 44100), 2, 44100, false));
        }
        Register("Animations/default/default_Body", Clip("default_Body"));
        Register("Animations/VFX/default_VFX", Clip("default_VFX"));
        Engine.RegisterResource("LipSyncProfile/uLipSync-Profile-Agent", ScriptableObject.CreateInstance<uLipSync.Profile>());
        return character;
    }

    private static AnimationClip Clip(string name) => new AnimationClip { name = name, length = ClipLength };

    private static void Register(string path, AnimationClip clip)
    {
        if (Resources.Load<AnimationClip>(path) == null) Engine.RegisterResource(path, clip);
    }

    private static GameObject BuildStatusCanvas()
    {
        var canvas = UiRoot("Canvas (Status)");
        var display = Child(canvas.transform, "StatusDisplay", true).transform;
        foreach (var (group, on, off) in new[] { ("MicConnection", "Mic(Connected)", "Mic(Disconnected)"),
                     ("WifiConnection", "Connected", "Disconnected"), ("NetworkStatus", "Maximum", "NoSignal") })
        {
            var g = Child(display, group, true).transform;
            Icon(g, on);
            Icon(g, off).SetActive(false);
        }
        return canvas;
    }

    private static GameObject BuildChatCanvas()
    {
        var canvas = UiRoot("Canvas (ChatSystem)");
        var panel = Child(canvas.transform, "ChatPanel", true);
        panel.AddComponent<CanvasGroup>();
        var scroll = Child(Child(panel.transform, "Mask", true).transform, "Scroll View", true);
        var content = Child(Child(scroll.transform, "Viewport", true).transform, "Content", true).transform;
        scroll.AddComponent<ScrollRect>().content = content as RectTransform;
        foreach (var (box, text) in new[] { ("UserChatBox", ""), ("AIChatBox", ""), ("IndicationBox", "Listening..."),
                     ("SeparatorBox", "New conversation"), ("FunctionCallBox", "Calling function, please hold on...") })
        {
            var template = Child(content, box, true);
            Text(Child(template.transform, "OverlayBox", true).transform, "Name", "");
            Text(Child(template.transform, "TextBox", true).transform, "Text", text);
            template.SetActive(false);
        }
        var imageBox = Child(content, "ImageDisplayBox", true);
        var imageText = Child(imageBox.transform, "TextBox", true).transform;
        Text(imageText, "Text", "");
        Child(imageText, "Image", true).AddComponent<Image>().gameObject.SetActive(false);
        Text(imageText, "Loading", "Loading...").gameObject.SetActive(false);
        imageBox.SetActive(false);
        canvas.AddComponent<ChatPanelAdjuster>().chatPanel = panel.GetComponent<RectTransform>();

        var bar = Child(canvas.transform, "MessageBarPanel", true);
        var barContent = Child(Child(bar.transform, "Viewport", true).transform, "Content", true).transform;
        var input = Child(barContent, "UserInputField", true).AddComponent<InputField>();
        input.textComponent = Child(input.transform, "Text", true).AddComponent<Text>();
        input.placeholder = Child(input.transform, "Placeholder", true).AddComponent<Text>();
        Child(barContent, "SendIcon", true).AddComponent<Button>();
        Child(barContent, "StopIcon", true).AddComponent<Button>();
        var realtime = Child(barContent, "Realtime", true);
        realtime.AddComponent<Button>();
        Icon(realtime.transform, "Realtime-On");
        Icon(realtime.transform, "Realtime-Off");
        bar.AddComponent<MessageBarController>();

        var popup = Child(canvas.transform, "ImagePopup", true);
        popup.AddComponent<Button>();
        var imageBoxInPopup = Child(Child(popup.transform, "ImageContainer", true).transform, "ImageBox", true);
        imageBoxInPopup.AddComponent<Image>();
        Child(imageBoxInPopup.transform, "CloseButton", true).AddComponent<Button>();
        popup.SetActive(false);
        return canvas;
    }

    private static GameObject BuildMainCanvas()
    {
        var canvas = UiRoot("Canvas");
        Text(canvas.transform, "LoadingScreen", "Connecting...");
        var user = Child(canvas.transform, "Username", true);
        Text(user.transform, "Text", "");
        user.SetActive(false);
        Child(canvas.transform, "VisionImage", true).AddComponent<RawImage>();
        var mic = Child(canvas.transform, "MicrophonePanel", true).transform;
        Child(mic, "MicrophoneToggle", true).AddComponent<Toggle>().isOn = false;
        var dropdown = Child(mic, "MicrophoneDropdown", true).AddComponent<TMP_Dropdown>();
        dropdown.captionText = Text(dropdown.transform, "Label", "");
        dropdown.placeholder = Text(dropdown.transform, "Placeholder", "");
        var volume = Child(mic, "VolumeBar", true).AddComponent<Image>();
        volume.type = Image.Type.Filled;
        volume.fillAmount = 0f;
        Child(mic, "InterruptToggle", true).AddComponent<Toggle>().isOn = false;
        var dance = Child(canvas.transform, "DanceMode", true);
        Text(dance.transform, "Title", "Dance mode");
        Child(canvas.transform, "ReconnectButton", true).AddComponent<Button>();
        return canvas;
    }

    private static GameObject BuildManagers()
    {
        var root = Child(null, "Kiosk");
        root.AddComponent<SetupSettings>().Set("NeedReconnectFeature", true).Set("NeedChangeBackgound", true);
        var livekit = root.AddComponent<LivekitController>();
        var topics = root.AddComponent<LivekitTopicHandler>();
        root.AddComponent<NativeMicrophoneModule>();
        var status = root.AddComponent<ConnectionStatusController>();
        var chat = root.AddComponent<ChatSystem>();
        root.AddComponent<AnimationDataJsonLoader>();
        root.AddComponent<DatabaseLanguageHandler>();
        var animation = root.AddComponent<AnimationController>();
        var manager = root.AddComponent<AnimationManager>();
        var reconnect = root.AddComponent<ReinitializeAndConnect>();
        root.AddComponent<ScriptManager>()
            .Set("_livekitController", livekit).Set("_livekitTopicHandler", topics).Set("_chatSystem", chat)
            .Set("_animationController", animation).Set("_animationManager", manager)
            .Set("_connectionStatusController", status).Set("_setupSettings", root.GetComponent<SetupSettings>());

        var status1 = StatusCanvas.transform;
        status.microphoneUnmuted = status1.Find("StatusDisplay/MicConnection/Mic(Connected)").gameObject;
        status.microphoneMuted = status1.Find("StatusDisplay/MicConnection/Mic(Disconnected)").gameObject;
        status.networkConnected = status1.Find("StatusDisplay/WifiConnection/Connected").gameObject;
        status.networkDisconnected = status1.Find("StatusDisplay/WifiConnection/Disconnected").gameObject;
        status.livekitAgentConnected = status1.Find("StatusDisplay/NetworkStatus/Maximum").gameObject;
        status.livekitAgentDisconnected = status1.Find("StatusDisplay/NetworkStatus/NoSignal").gameObject;
        status.NativePlatformRuntimeClothing = Character.transform.Find("NativeRuntimeClothing").gameObject;
        status.WebGLPlatformRuntimeClothing = Character.transform.Find("WebGLRuntimeClothing").gameObject;

        var main = MainCanvas.transform;
        livekit.Set("tokenApiUrl", Servers.Backend.BaseUrl)
            .Set("canBeInterruptToggle", main.Find("MicrophonePanel/InterruptToggle").GetComponent<Toggle>())
            .Set("_topicHandler", topics).Set("_connectionStatusController", status)
            .Set("_messageBarController", ChatCanvas.transform.Find("MessageBarPanel").GetComponent<MessageBarController>());
        livekit.loadingScreen = main.Find("LoadingScreen").gameObject;
        livekit.microphoneVolumeBar = main.Find("MicrophonePanel/VolumeBar").GetComponent<Image>();
        livekit.microphoneAccessToggle = main.Find("MicrophonePanel/MicrophoneToggle").GetComponent<Toggle>();
        livekit.microphoneAccessButton = ChatCanvas.transform.Find("MessageBarPanel/Viewport/Content/Realtime").GetComponent<Button>();
        livekit.microphoneDropdown = main.Find("MicrophonePanel/MicrophoneDropdown").GetComponent<TMP_Dropdown>();
        topics.Set("m_LivekitController", livekit).Set("m_ChatSystem", chat).Set("m_AnimationManager", manager)
            .Set("m_UsernameGameObject", main.Find("Username").gameObject)
            .Set("m_VisionImage", main.Find("VisionImage").GetComponent<RawImage>());
        chat.Set("imagePopupPrefab", ChatCanvas.transform.Find("ImagePopup").gameObject);
        animation.StartUpAnimation = Clip("Startup_Greeting");
        animation.faceLayerDefault = Clip("F_Neutral_Face");
        animation.currentGender = "female";
        manager.danceModeGameObject = main.Find("DanceMode").gameObject;
        main.Find("ReconnectButton").GetComponent<Button>().onClick.AddListener(reconnect.OnReinitializeAndConnectButtonClick);
        return root;
    }

    private static GameObject UiRoot(string name)
    {
        var canvas = Child(null, name, true);
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<CanvasScaler>();
        canvas.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var t = Child(parent, name, true).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    private static GameObject Icon(Transform parent, string name)
    {
        var icon = Child(parent, name, true);
        icon.AddComponent<Image>();
        return icon;
    }
}
