// The kiosk scene's own UI pieces (its scene file's objects, built in code): the red-envelope game with its three
// bags, overlays, QR code and countdown; the background switcher with its hidden mode button; the settings canvas
// with the graphics panel, the canvas layout, the webcam panel and its frame sender, sprite buttons, tabs, fades,
// the link label, the soft-masked notices, the dropdown sample and the validated inputs; and the second chat
// overlay. Handlers the scene file wires in the Inspector are wired here. Objects of the agent part of the scene
// (ScriptManager, LivekitController, the chat canvas, the Character, the main camera) are looked up, not made.
using System.Collections.Generic;
using Animancer;
using Coffee.UISoftMask;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class KioskPieces
{
    public const int ScreenWidth = 1920, ScreenHeight = 1080;

    /// <summary>Lengths of the red-envelope game's placeholder clips, in seconds.</summary>
    public const float BagIdleClip = 1f, BagShakeClip = 0.6f, BagWaitClip = 1f, BagBurstClip = 1.2f;

    public static void BuildUi(GameObject sceneRoot)
    {
        RegisterCommands();
        // The settings canvas carries its own layout, resolution and raycast scripts on its root
        // object; this same object is later handed to the BackgroundSwitcher as canvasSettings, so
        // the pieces built below into it are shown and hidden together.
        var settings = Canvas("Settings", 10);
        settings.gameObject.AddComponent<CanvasGroup>();
        settings.gameObject.AddComponent<CanvasResolutionAdjuster>();
        settings.gameObject.AddComponent<UIRaycastChecker>();

        // Each piece adds its own objects; BuildWebcam gets whatever LivekitController the agent
        // part of the scene holds, or null when there is none, and that null is passed on to the
        // frame sender unchanged.
        BuildAngpao();
        BuildBackground(sceneRoot, settings);
        BuildGraphics(settings);
        BuildWebcam(settings, FindInScene<LivekitController>(sceneRoot));
        BuildUpperButtons(settings);
        BuildTabs(settings);
        BuildFades(settings);
        BuildLinkAndNotices(settings);
        BuildSamples(settings);
        BuildChatOverlay();
    }

    // ---- the red-envelope game

    private static void BuildAngpao()
    {
        // The game's root is made without a parent, next to the other scene roots; the music
        // source shares its object, while the sound effects get an AudioSource on a child of their
        // own.
        var root = HostBuild.Child(null, "Angpao");
        var game = root.AddComponent<Angpao>();
        var music = root.AddComponent<AudioSource>();
        var effects = HostBuild.Child(root.transform, "Effects").AddComponent<AudioSource>();

        var bags = HostBuild.Child(root.transform, "FortuneBags");
        // Each bag sits at height 1 and depth 4, spaced 1.6 apart (x = -1.6, 0, 1.6), with a 1 x
        // 1.4 x 1 box collider that physics raycasts can hit; the AnimancerComponent is what
        // `show` reads through Describe (scale and layer 0's clip).
        GameObject Bag(string name, float x)
        {
            var bag = HostBuild.Child(bags.transform, name);
            bag.transform.localPosition = new Vector3(x, 1f, 4f);
            bag.AddComponent<AnimancerComponent>();
            var box = bag.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 1.4f, 1f);
            return bag;
        }
        var left = Bag("BagLeft", -1.6f);
        var middle = Bag("BagMiddle", 0f);
        var right = Bag("BagRight", 1.6f);
        var audioVisual = HostBuild.Child(root.transform, "AudioObject");

        var canvas = Canvas("AngpaoCanvas", 20);
        // Both overlays cover the whole 1920 x 1080 reference screen; only the first starts
        // active.
        var overlay = Panel(canvas, "Overlay", ScreenWidth, ScreenHeight);
        var overlay1 = Panel(canvas, "Overlay1", ScreenWidth, ScreenHeight);
        var qr = Panel(canvas, "QRCode", 600, 600);
        qr.GetComponent<Image>().sprite = MakeSprite("qr-code");
        var countdown = Panel(canvas, "CountDown", 300, 100);
        countdown.AddComponent<CanvasGroup>().alpha = 0f;      // shown by the countdown itself
        Text(countdown.transform, "Time", "00:30");
        overlay1.SetActive(false);

        // Set assigns fields by name and returns its target, so the calls chain; each name must
        // match an Angpao field. The clips are silent 48 kHz placeholders, so the 30 s music is
        // 1,440,000 samples; the four animations use the lengths above, and only idle and shake
        // loop.
        game.Set("fortuneBagGameObject", bags).Set("fortuneBagLeft", left).Set("fortuneBagMiddle", middle).Set("fortuneBagRight", right)
            .Set("overlay", overlay).Set("overlay1", overlay1).Set("qrCode", qr).Set("audioObject", audioVisual)
            .Set("audioSourceBackground", music).Set("audioSourceSoundEffect", effects)
            .Set("backgroundMusic", Clip("AngpaoMusic", 30f)).Set("coinShakeSoundEffect", Clip("CoinShake", 2f)).Set("coinBurstSoundEffect", Clip("CoinBurst", 1.5f))
            .Set("defaultAnim", Anim("BagIdle", BagIdleClip, true)).Set("shakingAnimation", Anim("BagShake", BagShakeClip, true))
            .Set("coinExplore", Anim("BagBurst", BagBurstClip, false)).Set("waitForExplode", Anim("BagWait", BagWaitClip, false))
            .Set("countDownObject", countdown);
    }

    // ---- background switcher: its backgrounds, the hidden mode button and the UI button stay outside the settings canvas it hides

    private static void BuildBackground(GameObject sceneRoot, RectTransform settings)
    {
        // Four full-screen backgrounds share one canvas; their sprite names are what `show`
        // prints, so a test can tell which background is visible.
        var canvas = Canvas("Background", 0);
        var portrait = Panel(canvas, "NormalPortrait", ScreenWidth, ScreenHeight);
        var landscape = Panel(canvas, "NormalLandscape", ScreenWidth, ScreenHeight);
        var white = Panel(canvas, "White", ScreenWidth, ScreenHeight);
        var black = Panel(canvas, "Black", ScreenWidth, ScreenHeight);
        portrait.GetComponent<Image>().sprite = MakeSprite("background-portrait");
        landscape.GetComponent<Image>().sprite = MakeSprite("background-landscape");
        white.GetComponent<Image>().sprite = MakeSprite("background-white");
        black.GetComponent<Image>().sprite = MakeSprite("background-black");
        // No listener is wired here: the button is passed to the switcher as modeToggleButton.
        var modeButton = Button(canvas, "ModeButton", null);

        // Both lookups go into the agent part's chat canvas and yield null when it is missing; the
        // chat panel's RectTransform is guarded against that null, while the message bar is passed
        // on as it is.
        var chat = FindPath(sceneRoot, "Canvas (ChatSystem)/ChatPanel");
        var bar = FindPath(sceneRoot, "Canvas (ChatSystem)/MessageBarPanel");
        var switcher = canvas.gameObject.AddComponent<BackgroundSwitcher>();
        switcher.modeToggleButton = modeButton;
        switcher.normalPortraitBackground = portrait;
        switcher.normalLandscapeBackground = landscape;
        switcher.whiteBackground = white;
        switcher.blackBackground = black;
        switcher.canvasSettings = settings.gameObject;
        switcher.inputField = bar;
        switcher.chatPanelRectTransform = chat != null ? chat.GetComponent<RectTransform>() : null;
        switcher.chatPanelAdjuster = FindInScene<ChatPanelAdjuster>(sceneRoot);
        Button(canvas, "UiButton", switcher.ToggleUIInNormal);     // the Normal mode's show/hide of the settings UI
    }

    // ---- graphics settings panel

    private static void BuildGraphics(RectTransform settings)
    {
        // The three dropdowns are left without options and the fullscreen toggle starts on;
        // filling them is left to GraphicsSettingsManager.
        var panel = Panel(settings, "Graphics", 600, 400);
        var manager = panel.AddComponent<GraphicsSettingsManager>();
        manager.resolutionDropdown = Dropdown(panel.transform, "Resolution");
        manager.fullscreenToggle = Toggle(panel.transform, "Fullscreen", true);
        manager.qualityDropdown = Dropdown(panel.transform, "Quality");
        manager.framerateDropdown = Dropdown(panel.transform, "Framerate");
    }

    // ---- webcam panel: CameraManager and CameraFrameSender share their object

    private static void BuildWebcam(RectTransform settings, LivekitController livekit)
    {
        var panel = Panel(settings, "Camera", 400, 300);
        var preview = Panel(panel.transform, "Preview", 320, 180);
        // The RawImage shows the camera preview; the Image that Panel added is then removed,
        // leaving the RawImage as the object's only image component, and the same is done for the
        // sent-frame view below.
        var previewImage = preview.AddComponent<RawImage>();
        Object.DestroyImmediate(preview.GetComponent<Image>());
        // The preferred size repeats the 320 x 180 of the panel, so a layout group keeps the
        // preview at that size.
        var layoutElement = preview.AddComponent<LayoutElement>();
        layoutElement.preferredWidth = 320;
        layoutElement.preferredHeight = 180;
        var live = Panel(panel.transform, "Live", 60, 30);
        Text(live.transform, "Label", "LIVE");
        var sent = Panel(panel.transform, "SentFrame", 160, 120);
        var sentImage = sent.AddComponent<RawImage>();
        Object.DestroyImmediate(sent.GetComponent<Image>());
        // A 16 x 16 named texture that the CameraManager gets as defaultDisplayTexture, so `show`
        // can tell the no-camera picture from a live frame.
        var noCamera = new Texture2D(16, 16) { name = "no-camera" };

        // The sender reports what it sends through debugRawImage, the SentFrame view; the
        // manager's hiddenPartOfCamera is the LIVE badge panel.
        var sender = panel.AddComponent<CameraFrameSender>();
        sender.Set("livekitController", livekit).Set("debugRawImage", sentImage);
        panel.AddComponent<CameraManager>()
            .Set("cameraDisplay", previewImage).Set("cameraDropdown", Dropdown(panel.transform, "Dropdown"))
            .Set("cameraToggle", Toggle(panel.transform, "Toggle", false)).Set("defaultDisplayTexture", noCamera)
            .Set("hiddenPartOfCamera", live);
    }

    // ---- sprite buttons (one selected at a time), tabs

    private static void BuildUpperButtons(RectTransform settings)
    {
        var bar = Panel(settings, "UpperButtons", 600, 80);
        var controller = bar.AddComponent<UpperButtonsController>();
        var configs = new List<ButtonSpriteConfig>();
        foreach (var name in new[] { "Home", "Chat", "Camera" })
        {
            // Sprite names come from the lowercased button name: "Camera" gives camera-normal,
            // camera-hovered and camera-selected.
            var key = name.ToLowerInvariant();
            configs.Add(new ButtonSpriteConfig
            {
                button = Button(bar.transform, name, null),
                normalSprite = MakeSprite(key + "-normal"),
                hoveredSprite = MakeSprite(key + "-hovered"),
                selectedSprite = MakeSprite(key + "-selected"),
            });
        }
        // The buttons get no click listeners here; the controller receives them only through these
        // configs.
        controller.buttonConfigs = configs.ToArray();
    }

    private static void BuildTabs(RectTransform settings)
    {
        var root = Panel(settings, "Tabs", 600, 400);
        var tabs = root.AddComponent<TabsManager>();
        var pages = new List<GameObject>();
        var buttons = new List<Image>();
        var labels = new List<TextMeshProUGUI>();
        string[] names = { "General", "Display", "About" };
        for (int i = 0; i < names.Length; i++)
        {
            // A copy of the index is captured so each tab button switches to its own tab;
            // capturing i itself would leave every lambda reading the loop's final value, 3, which
            // names no tab.
            int id = i;
            var button = Button(root.transform, names[i] + "Tab", () => tabs.SwitchToTab(id));
            buttons.Add(button.GetComponent<Image>());
            labels.Add(Text(button.transform, "Label", names[i]));
            var page = Panel(root.transform, names[i] + "Page", 600, 300);
            Text(page.transform, "Text", names[i] + " settings");
            pages.Add(page);
        }
        // The three lists are parallel: index 1 is the Display page, its button's Image and its
        // label; defaultTab 0 opens General.
        tabs.Set("tabs", pages).Set("tabButtons", buttons).Set("tabButtonTexts", labels)
            .Set("inactiveTabBG", MakeSprite("tab-inactive")).Set("activeTabBG", MakeSprite("tab-active")).Set("defaultTab", 0);
    }

    // ---- fades: a help canvas shown and hidden by UIFadeController, an info panel toggled by GameObjectFadeController

    private static void BuildFades(RectTransform settings)
    {
        // The help canvas is a separate root; its open button lives on the settings canvas and its
        // close button inside help, both calling the same fader, and help starts inactive until
        // ShowUI.
        var help = Canvas("Help", 30);
        Text(help, "Text", "Say hello to the agent, or type a message below.");
        var helpButton = Button(settings, "HelpButton", null);
        var fader = helpButton.gameObject.AddComponent<UIFadeController>();
        fader.canvas = help.GetComponent<Canvas>();
        helpButton.onClick.AddListener(fader.ShowUI);
        Button(help, "CloseButton", fader.HideUI);
        help.gameObject.SetActive(false);

        // The CanvasGroup is added before the GameObjectFadeController; the panel starts inactive
        // and InfoButton toggles it.
        var info = Panel(settings, "InfoPanel", 400, 200);
        Text(info.transform, "Text", "Kiosk information");
        info.AddComponent<CanvasGroup>();
        var infoFader = info.AddComponent<GameObjectFadeController>();
        Button(settings, "InfoButton", infoFader.ToggleObject);
        info.SetActive(false);
    }

    // ---- link label, soft-masked notices

    private static void BuildLinkAndNotices(RectTransform settings)
    {
        var link = Text(settings, "Link", "Privacy policy");
        // Describe prints this label's colour because it has both a LinkLabel and a TMP_Text.
        link.gameObject.AddComponent<LinkLabel>();

        var notices = Panel(settings, "Notices", 400, 300);
        var scroll = notices.AddComponent<ScrollRect>();
        var viewport = Panel(notices.transform, "Viewport", 400, 300);
        var mask = viewport.AddComponent<SoftMask>();
        // The content is 900 tall inside a 300 tall viewport, leaving 600 pixels to scroll;
        // `scroll Settings/Notices 0` moves it to the bottom.
        var content = Panel(viewport.transform, "Content", 400, 900);
        scroll.content = content.GetComponent<RectTransform>();
        for (int i = 1; i <= 5; i++) Text(content.transform, "Notice" + i, "Notice " + i);
        // The controller gets the ScrollRect and the viewport's SoftMask, the mask whose mode
        // `show` reports.
        var controller = notices.AddComponent<ScrollViewSoftMaskController>();
        controller.scrollRect = scroll;
        controller.softMask = mask;
    }

    // ---- dropdown sample, validated inputs

    private static void BuildSamples(RectTransform settings)
    {
        var sample = Panel(settings, "DropdownSample", 400, 200);
        var text = Text(sample.transform, "Result", "");
        var plain = Dropdown(sample.transform, "Plain");
        plain.AddOptions(new List<string> { "Red", "Green", "Blue" });
        var withPlaceholder = Dropdown(sample.transform, "WithPlaceholder");
        // Only the second dropdown gets a placeholder; setting its value to -1 without notify
        // selects no option and fires no change event, so it starts on "Pick one" while the plain
        // one starts on Red.
        withPlaceholder.placeholder = Text(withPlaceholder.transform, "Placeholder", "Pick one");
        withPlaceholder.AddOptions(new List<string> { "Small", "Medium", "Large" });
        withPlaceholder.SetValueWithoutNotify(-1);
        var component = sample.AddComponent<DropdownSample>();
        component.Set("text", text).Set("dropdownWithoutPlaceholder", plain).Set("dropdownWithPlaceholder", withPlaceholder);
        Button(sample.transform, "Show", component.OnButtonClick);

        // Both validators are created at runtime as ScriptableObject instances and given to two
        // inputs on the settings canvas.
        Input(settings, "PhoneInput").inputValidator = ScriptableObject.CreateInstance<TMP_PhoneNumberValidator>();
        Input(settings, "PinInput").inputValidator = ScriptableObject.CreateInstance<TMP_DigitValidator>();
    }

    // ---- the second chat overlay with its channel list

    private static void BuildChatOverlay()
    {
        var canvas = Canvas("ChatOverlay", 40);
        var controller = canvas.gameObject.AddComponent<ChatUIController>();
        var toggle = Button(canvas, "ChatToggleButton", controller.OnChatToggleButtonClick);
        // Positions are offsets from the canvas centre on the 1920 x 1080 reference: the 80 wide
        // toggle at x = -900 spans -940 to -860, just inside the left edge at -960, and y = -480
        // puts it near the bottom edge at -540.
        Place(toggle.transform, new Vector2(-900, -480), new Vector2(80, 80));
        var panel = Panel(canvas, "ChatPanel", 600, 700);
        Place(panel.transform, new Vector2(-600, 0), new Vector2(600, 700));
        var inputPanel = Panel(canvas, "InputPanel", 600, 80);
        Place(inputPanel.transform, new Vector2(-600, -420), new Vector2(600, 80));
        var input = Input(inputPanel.transform, "InputField");
        // The input field's events pass the text, which the controller's handlers do not take, so
        // lambdas drop it.
        input.onSelect.AddListener(_ => controller.OnInputFieldSelected());
        input.onSubmit.AddListener(_ => controller.OnMessageSent());
        var channelButton = Button(canvas, "ChannelButton", controller.OnChannelSelectionButtonClick);
        Place(channelButton.transform, new Vector2(-600, 400), new Vector2(200, 60));
        Text(channelButton.transform, "Label", "Canal");
        var channels = Panel(canvas, "ChannelScrollView", 200, 300);
        Place(channels.transform, new Vector2(-600, 200), new Vector2(200, 300));
        channels.AddComponent<ScrollRect>();
        var content = Panel(Panel(channels.transform, "Viewport", 200, 300).transform, "Content", 200, 300);

        controller.chatToggleButton = toggle.gameObject;
        controller.chatPanel = panel;
        controller.inputPanel = inputPanel;
        controller.inputField = input;
        controller.channelScrollView = channels;
        controller.channelSelectionButton = channelButton.gameObject;
        controller.channelContent = content.GetComponent<RectTransform>();
        // The event is created here before a listener is added, and each channel change is logged
        // to the Unity log.
        controller.OnChannelChanged = new UnityEngine.Events.UnityEvent<string>();
        controller.OnChannelChanged.AddListener(name => Debug.Log($"[ChatOverlay] channel changed to {name}"));
    }

    // ---- small builders

    /// <summary>The first T on the objects of sceneRoot's scene (inactive included), or null.</summary>
    public static T FindInScene<T>(GameObject sceneRoot) where T : Component
    {
        // Roots are searched in the scene's order and each root's own components count; the first
        // match wins, inactive objects included.
        foreach (var root in sceneRoot.scene.GetRootGameObjects())
        {
            var found = root.GetComponentInChildren<T>(true);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>The object at "Root/Child" among the objects of sceneRoot's scene (inactive included), or null.</summary>
    public static GameObject FindPath(GameObject sceneRoot, string path)
    {
        // For "Canvas (ChatSystem)/ChatPanel" the root name is "Canvas (ChatSystem)" and
        // "ChatPanel" is found below it; a path without a slash names a root itself, and when two
        // roots share a name, the next one is tried if the first lacks the child.
        int slash = path.IndexOf('/');
        string rootName = slash < 0 ? path : path.Substring(0, slash);
        foreach (var root in sceneRoot.scene.GetRootGameObjects())
        {
            if (root.name != rootName) continue;
            var t = slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
            if (t != null) return t.gameObject;
        }
        return null;
    }

    /// <summary>A screen-space canvas covering the screen, with its scaler and raycaster.</summary>
    public static RectTransform Canvas(string name, int order)
    {
        // The order argument is not read here.
        var go = HostBuild.Child(null, name, ui: true);
        go.AddComponent<Canvas>();
        go.AddComponent<CanvasScaler>();
        go.AddComponent<GraphicRaycaster>();
        var rt = go.GetComponent<RectTransform>();
        // Every canvas gets the reference size and sits at its centre, (960, 540).
        rt.sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
        rt.anchoredPosition = new Vector2(ScreenWidth / 2f, ScreenHeight / 2f);
        return rt;
    }

    /// <summary>A UI object with an Image of the given size, centred in its parent.</summary>
    public static GameObject Panel(Transform parent, string name, float width, float height)
    {
        // Every widget below starts as a Panel, so each has an Image and a size: buttons 160 x 60,
        // dropdowns 300 x 60, toggles 60 x 60, sliders 300 x 40, inputs 400 x 60.
        var go = HostBuild.Child(parent, name, ui: true);
        go.AddComponent<Image>();
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
        return go;
    }

    public static void Place(Transform t, Vector2 position, Vector2 size)
    {
        // The cast throws for an object that has no RectTransform; the objects built here with ui:
        // true are the ones passed in.
        var rt = (RectTransform)t;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
    }

    public static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var label = HostBuild.Child(parent, name, ui: true).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static Button Button(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
    {
        var go = Panel(parent, name, 160, 60);
        var button = go.AddComponent<Button>();
        // A null handler gives a button with no listener, for callers that wire it later or hand
        // it to a component.
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    public static TMP_Dropdown Dropdown(Transform parent, string name)
    {
        var go = Panel(parent, name, 300, 60);
        var dropdown = go.AddComponent<TMP_Dropdown>();
        // The caption is a child label, empty until the dropdown has a value to show.
        dropdown.captionText = Text(go.transform, "Label", "");
        return dropdown;
    }

    public static Toggle Toggle(Transform parent, string name, bool isOn)
    {
        var toggle = Panel(parent, name, 60, 60).AddComponent<Toggle>();
        // Setting the value without notify fires no onValueChanged while the scene is built.
        toggle.SetIsOnWithoutNotify(isOn);
        return toggle;
    }

    public static Slider Slider(Transform parent, string name) => Panel(parent, name, 300, 40).AddComponent<Slider>();

    public static TMP_InputField Input(Transform parent, string name)
    {
        var go = Panel(parent, name, 400, 60);
        var field = go.AddComponent<TMP_InputField>();
        field.textComponent = Text(go.transform, "Text", "");
        return field;
    }

    /// <summary>A named sprite over a small blank texture (what `show` prints for an Image).</summary>
    public static Sprite MakeSprite(string name)
    {
        // Texture and sprite share the name, and the pivot is the centre of the 8 x 8 rectangle.
        var sprite = Sprite.Create(new Texture2D(8, 8) { name = name }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>
    /// A mono 48 kHz clip with the sample count truncated: 1.5 s gives 72,000 samples and 2 s gives
    /// 96,000.
    /// </summary>
    public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 48000), 1, 48000, false);

    /// <summary>
    /// Only the name, length and looping are set; the clip has no curves.
    /// </summary>
    public static AnimationClip Anim(string name, float length, bool looping) => new AnimationClip { name = name, length = length, isLooping = looping };
}
