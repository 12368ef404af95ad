// The viewer's start: the root scene (first scene of the build) and, as Addressables keys, the main scene and the
// splash and work sub-scenes, built in code with the objects and serialized fields their scene files would hold.
// Views without clips show and hide through their CanvasGroup; the scene transition overlay and the splash views
// play blank placeholder clips (they stay active: `show` prints each view's visual status).
// Extension points for other host files (partial methods): StartServers(args) runs before the root scene loads,
// ConfigureViewer(config) sets the VRViewerConfig the root scene holds, ExtendWorkScene(root, canvas) adds to the
// work scene; each view has its own builder method (Title, Lobby, TopMenu, MultiView ...) returning the view.
using System;
using System.Collections.Generic;
using System.IO;
using Animancer;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public static partial class HostPrograms
{
    /// <summary>
    /// Program picks a program by its first argument, so "viewer" runs Setup with the remaining
    /// arguments.
    /// </summary>
    static partial void RegisterViewer() => Add("viewer", Viewer.Setup);
}

public static partial class Viewer
{
    /// <summary>
    /// This key and the three scene keys below are bound to their builders in Setup, and this one
    /// is loaded first.
    /// </summary>
    public const string RootSceneKey = "vr_viewer_root_scene";
    public const string MainSceneKey = "local/scenes/main/vr_viewer_main_scene.unity";
    public const string SplashSceneKey = "local/scenes/sub/vr_viewer_splash_screen_sub_scene.unity";
    public const string WorkSceneKey = "local/scenes/sub/vr_viewer_work_sub_scene.unity";
    public const string Version = "1.0.0";
    /// <summary>Length of the splash views' placeholder show and hide clips, in seconds.</summary>
    public const float SplashClipLength = 0.5f;
    /// <summary>Length of the scene transition overlay's placeholder fade clips, in seconds.</summary>
    public const float TransitionClipLength = 0.3f;

    /// <summary>The UIThemes asset the root repository service and the lobby option share.</summary>
    public static UIThemes.Theme Theme { get; private set; }
    /// <summary>
    /// Setup creates this with a target frame rate of 60 and a vSync count of 0 before
    /// ConfigureViewer may change it. The root scene then takes it as _config.
    /// </summary>
    public static VRViewerConfig Config { get; private set; }

    /// <summary>
    /// If no host file implements a hook, C# removes the call to it, so each hook is optional.
    /// </summary>
    static partial void StartServers(string[] args);
    static partial void ConfigureViewer(VRViewerConfig config);
    static partial void ExtendWorkScene(Transform root, Transform canvas);

    /// <summary>
    /// Setup runs in this order: a describer, the application details, the localization path, the
    /// theme, the default config, the two hooks, then the four scene registrations before the root
    /// scene loads.
    /// </summary>
    public static void Setup(string[] args)
    {
        // The Contains check keeps a second Setup call from adding the describer twice, which
        // would print each view's status twice.
        if (!HostCommands.Describers.Contains(DescribeView)) HostCommands.Describers.Add(DescribeView);
        Application.version = Version;
        Application.productName = "VRViewer";
        // The string tables are read from Resources/Localization/strings.json next to the running
        // binary.
        LocalizationSettings.StringTablesPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", "strings.json");
        Theme = ScriptableObject.CreateInstance<UIThemes.Theme>();
        Theme.name = "Theme";
        // The theme gets one variation per name of the Telbenix.Root.Theme enum, in declaration
        // order.
        Theme.variations.AddRange(Enum.GetNames(typeof(Telbenix.Root.Theme)));
        Config = new VRViewerConfig { targetFrameRate = 60, vSyncCount = 0 };
        StartServers(args);
        ConfigureViewer(Config);

        Engine.RegisterScene(RootSceneKey, BuildRootScene);
        Engine.RegisterScene(MainSceneKey, BuildMainScene);
        Engine.RegisterScene(SplashSceneKey, BuildSplashScene);
        Engine.RegisterScene(WorkSceneKey, BuildWorkScene);
        Engine.LoadFirstScene(RootSceneKey);
    }

    /// <summary>
    /// Returns "view " plus the current visual status value, or null for objects with no view or no
    /// status. The extra != null test uses Unity's equality, which also treats a destroyed
    /// component as null, something the type pattern alone does not catch.
    /// </summary>
    private static string DescribeView(GameObject go)
        => go.GetComponent<ViewObjectBase>() is ViewObjectBase view && view != null && view.CurrentVisualStatus != null
            ? "view " + view.CurrentVisualStatus.CurrentValue
            : null;

    // ---- scenes

    public static void BuildRootScene()
    {
        // RootRepositoryService gets the same Theme instance that LobbyOption receives in the work
        // scene.
        var root = SceneRoot<RootScene>("Root").Set("_config", Config).transform;
        Obj<RootRepositoryService>(root, "RootRepositoryService").Set("_theme", Theme);
        Obj<RootLogService>(root, "RootLogService");
        Obj<RootSerialLogObject>(root, "RootSerialLogObject");
    }

    public static void BuildMainScene()
    {
        var root = SceneRoot<ClientVRViewerMainScene>("MainScene").transform;
        // The view camera sits at z = -540 / tan 30° ≈ -540 / 0.5774 ≈ -935.3. Half the canvas
        // height, 540 pixels, therefore spans 30°, which is half of a 60° view.
        var cameras = Obj<ClientCameraService>(root, "Cameras").transform;
        // In front of the canvases (centred on the origin) at the distance where its 60-degree view spans their
        // 1080 pixels, so a screen point's ray meets a canvas at that point's pixel, as a screen-space-camera canvas does.
        CameraObject<ClientViewCameraObject>(cameras, "ViewCamera").transform.position = new Vector3(0f, 0f, -540f / Mathf.Tan(30f * Mathf.Deg2Rad));
        // Only the view camera renders at start, because the action camera's Camera is disabled.
        CameraObject<ClientActionCameraObject>(cameras, "ActionCamera").CurrentCamera.enabled = false;
        Obj<EventSystem>(root, "EventSystem").gameObject.AddComponent<StandaloneInputModule>();
        // The views become children of the canvas in this order. Unity UI draws later siblings
        // over earlier ones, so the toast is drawn above the message box and the scene transition
        // is drawn under everything else.
        var canvas = Canvas<ClientMainSceneViewService>(root);
        SceneTransition(canvas);
        CircleProgress(canvas);
        Quit(canvas);
        QuitOrLogOut(canvas);
        MessageBox(canvas);
        Toast(canvas);
    }

    public static void BuildSplashScene()
    {
        // Both splash views get show and hide clips of 0.5 seconds.
        var root = SceneRoot<ClientVRViewerSplashScreenSubScene>("SplashScene").transform;
        var canvas = Canvas<ClientSplashScreenSubSceneViewService>(root);
        View<ClientBackgroundSplashScreenSubSceneViewObject>(canvas, "Background", SplashClipLength);
        View<ClientLogoSplashScreenSubSceneViewObject>(canvas, "Logo", SplashClipLength);
    }

    public static void BuildWorkScene()
    {
        // ExtendWorkScene runs after every view here is built, so what it adds comes last among
        // the canvas children and can find these views.
        var root = SceneRoot<ClientVRViewerWorkSubScene>("WorkScene").transform;
        Obj<ClientVRViewerLiveKitService>(root, "LiveKitService");
        var canvas = Canvas<ClientVRViewerWorkSubSceneViewService>(root);
        // Lobby is built before the dialogs that follow it, so those dialogs are drawn over it.
        Title(canvas);
        Lobby(canvas);
        ServerOption(canvas);
        RegisterClassCode(canvas);
        LobbySplitScreen(canvas);
        LobbyOption(canvas);
        ConnectedServerInfo(canvas);
        ExtendWorkScene(root, canvas);
    }

    // ---- main-scene views

    public static ClientSceneTransitionMainSceneViewObject SceneTransition(Transform canvas)
        => View<ClientSceneTransitionMainSceneViewObject>(canvas, "SceneTransition", TransitionClipLength);

    /// <summary>
    /// The view holds a single Image named Spinner.
    /// </summary>
    public static ClientCircleProgressMainSceneViewObject CircleProgress(Transform canvas)
    {
        var view = View<ClientCircleProgressMainSceneViewObject>(canvas, "CircleProgress");
        Ui<Image>(view.transform, "Spinner");
        return view;
    }

    public static ClientQuitMainSceneViewObject Quit(Transform canvas)
    {
        var view = View<ClientQuitMainSceneViewObject>(canvas, "Quit");
        // Each pair names a field and the child Button, with an Image, that is created for it.
        return Buttons(view, ("_cancelBtn", "CancelButton"), ("_quitBtn", "QuitButton"), ("_closeBtn", "CloseButton"));
    }

    public static ClientQuitOrLogOutMainSceneViewObject QuitOrLogOut(Transform canvas)
    {
        var view = View<ClientQuitOrLogOutMainSceneViewObject>(canvas, "QuitOrLogOut");
        return Buttons(view, ("_cancelBtn", "CancelButton"), ("_logOutBtn", "LogOutButton"), ("_quitBtn", "QuitButton"), ("_closeBtn", "CloseButton"));
    }

    /// <summary>
    /// Every button and text in the two groups must be created before the "ActionButton/Text" and
    /// "CancelButton/Text" paths, because Ui finds their parent by path. The object initializers
    /// assign their members in textual order, which keeps that true.
    /// </summary>
    public static ClientMessageBoxMainSceneViewObject MessageBox(Transform canvas)
    {
        var view = View<ClientMessageBoxMainSceneViewObject>(canvas, "MessageBox");
        var t = view.transform;
        view.Set("_messageText", Text(t, "Message"));
        var one = Ui(t, "OneButton");
        var two = Ui(t, "TwoButton");
        view.Set("_oneButtonInfo", new ClientMessageBoxMainSceneViewObject.OneButtonInfo
        {
            root = one, actionBtn = Button(one.transform, "ActionButton"), actionBtnText = Text(one.transform, "ActionButton/Text")
        });
        view.Set("_twoButtonInfo", new ClientMessageBoxMainSceneViewObject.TwoButtonInfo
        {
            root = two,
            cancelBtn = Button(two.transform, "CancelButton"), cancelBtnText = Text(two.transform, "CancelButton/Text"),
            actionBtn = Button(two.transform, "ActionButton"), actionBtnText = Text(two.transform, "ActionButton/Text")
        });
        return Buttons(view, ("_closeBtn", "CloseButton"));
    }

    public static ClientToastMessageMainSceneViewObject Toast(Transform canvas)
    {
        var view = View<ClientToastMessageMainSceneViewObject>(canvas, "Toast");
        return view.Set("_messageText", Text(view.transform, "Message"));
    }

    // ---- work-scene views

    public static ClientTitleVRViewerWorkSubSceneViewObject Title(Transform canvas)
    {
        var view = View<ClientTitleVRViewerWorkSubSceneViewObject>(canvas, "Title");
        // Sets the version text and the auto-enter toggle, then the enter, option and quit
        // buttons.
        view.Set("_versionText", Text(view.transform, "Version")).Set("_autoEnterToggle", Toggle(view.transform, "AutoEnterToggle"));
        return Buttons(view, ("_enterBtn", "EnterButton"), ("_optionBtn", "OptionButton"), ("_quitBtn", "QuitButton"));
    }

    public static ClientServerOptionVRViewerWorkSubSceneViewObject ServerOption(Transform canvas)
    {
        var view = View<ClientServerOptionVRViewerWorkSubSceneViewObject>(canvas, "ServerOption");
        Buttons(view, ("_onlineBtn", "OnlineButton"), ("_offlineBtn", "OfflineButton"), ("_closeBtn", "CloseButton"));
        var online = Ui(view.transform, "Online").transform;
        var offline = Ui(view.transform, "Offline").transform;
        // The online panel shows the server IP, port and class code as texts with edit, save and
        // cancel buttons. The offline panel below has input fields for the same three values and a
        // button for the local IP.
        view.Set("_onlinePanel", new ClientServerOptionVRViewerWorkSubSceneViewObject.OnlinePanel
        {
            root = online.gameObject,
            serverIpText = Text(online, "ServerIp"), serverPortText = Text(online, "ServerPort"), classCodeText = Text(online, "ClassCode"),
            classCodeEditBtn = Button(online, "EditButton"), saveBtn = Button(online, "SaveButton"), cancelBtn = Button(online, "CancelButton")
        });
        return view.Set("_offlinePanel", new ClientServerOptionVRViewerWorkSubSceneViewObject.OfflinePanel
        {
            root = offline.gameObject,
            serverIpInputField = Input(offline, "ServerIpInput"), serverPortInputField = Input(offline, "ServerPortInput"),
            classCodeInputField = Input(offline, "ClassCodeInput"),
            getLocalIpBtn = Button(offline, "GetLocalIpButton"), saveBtn = Button(offline, "SaveButton"), cancelBtn = Button(offline, "CancelButton")
        });
    }

    public static ClientRegisterClassCodeVRViewerWorkSubSceneViewObject RegisterClassCode(Transform canvas)
    {
        var view = View<ClientRegisterClassCodeVRViewerWorkSubSceneViewObject>(canvas, "RegisterClassCode");
        view.Set("_classCodeInputField", Input(view.transform, "ClassCodeInput"));
        return Buttons(view, ("_registerBtn", "RegisterButton"), ("_closeBtn", "CloseButton"));
    }

    public static ClientLobbySplitScreenVRViewerWorkSubSceneViewObject LobbySplitScreen(Transform canvas)
    {
        // Each toggle is keyed by its enum value. Its name is that value's name with the leading
        // underscores trimmed, so it is the bare number.
        var view = View<ClientLobbySplitScreenVRViewerWorkSubSceneViewObject>(canvas, "LobbySplitScreen");
        // 20 and 30 have no toggle: the dialog shows them as 16.
        var splits = Ui(view.transform, "SplitScreen").transform;
        var splitToggles = new Dictionary<SplitScreenType, Toggle>();
        foreach (SplitScreenType type in Enum.GetValues(typeof(SplitScreenType)))
            if (type != SplitScreenType._20 && type != SplitScreenType._30) splitToggles[type] = Toggle(splits, type.ToString().TrimStart('_'));
        var sorts = Ui(view.transform, "Sorting").transform;
        var sortToggles = new Dictionary<SortingType, Toggle>();
        // Sorting toggles keep the enum names unchanged as object names.
        foreach (SortingType type in Enum.GetValues(typeof(SortingType))) sortToggles[type] = Toggle(sorts, type.ToString());
        view.Set("_splitScreenTypeToggles", splitToggles).Set("_sortingTypeToggles", sortToggles);
        return Buttons(view, ("_saveBtn", "SaveButton"), ("_closeBtn", "CloseButton"));
    }

    public static ClientLobbyOptionVRViewerWorkSubSceneViewObject LobbyOption(Transform canvas)
    {
        var view = View<ClientLobbyOptionVRViewerWorkSubSceneViewObject>(canvas, "LobbyOption");
        var panel = Ui(view.transform, "Theme").transform;
        // The panel's white and dark toggles sit beside the same Theme instance that the root
        // repository service holds.
        view.Set("_theme", Theme).Set("_themePanel", new ClientLobbyOptionVRViewerWorkSubSceneViewObject.ThemePanel
        {
            root = panel.gameObject, whiteThemeToggle = Toggle(panel, "WhiteToggle"), darkThemeToggle = Toggle(panel, "DarkToggle")
        });
        return Buttons(view, ("_closeBtn", "CloseButton"));
    }

    public static ClientLobbyConnectedServerInfoVRViewerWorkSubSceneViewObject ConnectedServerInfo(Transform canvas)
    {
        var view = View<ClientLobbyConnectedServerInfoVRViewerWorkSubSceneViewObject>(canvas, "ConnectedServerInfo");
        var t = view.transform;
        view.Set("_serverIpText", Text(t, "ServerIp")).Set("_serverPortText", Text(t, "ServerPort")).Set("_classCodeText", Text(t, "ClassCode"));
        return Buttons(view, ("_closeBtn", "CloseButton"));
    }

    public static ClientLobbyVRViewerWorkSubSceneViewObject Lobby(Transform canvas)
    {
        var view = View<ClientLobbyVRViewerWorkSubSceneViewObject>(canvas, "Lobby");
        var t = view.transform;
        // TopMenu, MultiView, SingleView and FullView are built as the lobby's children in that
        // order, so FullView is drawn over the other three.
        return view.Set("_topMenuView", TopMenu(t)).Set("_multiView", MultiView(t)).Set("_singleView", SingleView(t)).Set("_fullView", FullView(t));
    }

    public static TopMenuView TopMenu(Transform lobby)
    {
        // The text at "ClassCodeButton/Text" depends on the Buttons call before it having created
        // ClassCodeButton, since Ui finds that parent by path.
        var menu = Ui<TopMenuView>(lobby, "TopMenu");
        var t = menu.transform;
        menu.Set("pinToggle", Toggle(t, "PinToggle")).Set("collectViewToggle", Toggle(t, "CollectViewToggle"));
        Buttons(menu, ("splitScreenBtn", "SplitScreenButton"), ("classCodeBtn", "ClassCodeButton"), ("optionBtn", "OptionButton"), ("quitBtn", "QuitButton"));
        return menu.Set("classCodeText", Text(t, "ClassCodeButton/Text"));
    }

    public static MultiView MultiView(Transform lobby)
    {
        var view = Ui<MultiView>(lobby, "MultiView");
        // The view is 1920 by 1000. The GridAutoSize on the grid is given the view as its target
        // region, fits by width, and has a width-to-height ratio of 16/9 ≈ 1.78.
        Size(view, 1920, 1000);
        var grid = Ui<GridLayoutGroup>(view.transform, "Grid");
        grid.gameObject.AddComponent<GridAutoSize>().Set("_targetRegionRectTransform", view.transform).Set("_fitType", GridAutoSize.FitType.BY_WIDTH)
            .Set("_widthPerHeight", 16f / 9f);
        var scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.content = (RectTransform)grid.transform;
        // The user tile prefab comes from a factory: a top-level inactive item with its screen,
        // status images, name, selection mark and voice buttons.
        var prefab = Engine.Prefab(() =>
        {
            var item = Ui<MultiViewUserItem>(null, "UserItem");
            UserItemParts(item, true);
            item.gameObject.SetActive(false);
            return item.gameObject;
        });
        return view.Set("_userItemPrefab", prefab).Set("_userScrollRect", scroll).Set("_userGridLayoutGroup", grid);
    }

    public static SingleView SingleView(Transform lobby)
    {
        var view = Ui<SingleView>(lobby, "SingleView");
        // The users list is 400 wide and the selected user is 1520 wide, and 400 + 1520 fills the
        // view's width of 1920.
        Size(view, 1920, 1000);
        var users = Ui<SingleViewUsers>(view.transform, "Users");
        Size(users, 400, 1000);
        var scroll = users.gameObject.AddComponent<ScrollRect>();
        scroll.content = (RectTransform)Ui(users.transform, "List").transform;
        // List tiles are built the same way as grid tiles, but without voice buttons.
        var prefab = Engine.Prefab(() =>
        {
            var item = Ui<SingleViewUserItem>(null, "UserItem");
            UserItemParts(item, false);
            item.gameObject.SetActive(false);
            return item.gameObject;
        });
        users.Set("_userItemPrefab", prefab).Set("_userScrollRect", scroll);

        var selected = Ui<SingleViewSelectedUser>(view.transform, "SelectedUser");
        Size(selected, 1520, 1000);
        ScreenParts(selected, "_selectedUserScreenRawImage", "_selectedUserScreenAspectRatioFitter");
        Buttons(selected, ("_voiceOffBtn", "VoiceOffButton"), ("_voiceOnBtn", "VoiceOnButton"));

        // The divider sits at x = 400, the width of the users list, and the drag handler gets the
        // parent and both sides as its left and right targets.
        var divider = Ui<SingleViewDragHandler>(view.transform, "Divider");
        ((RectTransform)divider.transform).anchoredPosition = new Vector2(400, 0);
        var guide = Ui<Image>(divider.transform, "DragGuide");
        // The drag guide image starts hidden.
        guide.gameObject.SetActive(false);
        divider.Set("_dragGuideImage", guide).Set("_parentRectTransform", view.transform)
            .Set("_leftTarget", users.transform).Set("_rightTarget", selected.transform);
        return view.Set("users", users).Set("selectedUser", selected);
    }

    public static FullView FullView(Transform lobby)
    {
        var view = Ui<FullView>(lobby, "FullView");
        // AnimationUI plays the two named transitions through the view's AnimancerComponent. Their
        // curves animate the active state of the child named Root.
        var animation = view.gameObject.AddComponent<AnimationUI>();
        // the show clip turns Root on, the hide clip turns it off
        var show = Clip("SHOW_FULL_VIEW", 0.25f);
        var hide = Clip("HIDE_FULL_VIEW", 0.25f);
        // The show curve holds m_IsActive at 1 for 0.25 seconds. The hide curve falls from 1 to 0
        // over the same 0.25 seconds.
        show.Clip.SetCurve("Root", typeof(GameObject), "m_IsActive", AnimationCurve.EaseInOut(0f, 1f, 0.25f, 1f));
        hide.Clip.SetCurve("Root", typeof(GameObject), "m_IsActive", AnimationCurve.EaseInOut(0f, 1f, 0.25f, 0f));
        animation.Set("_animancer", view.GetComponent<AnimancerComponent>()).Set("_clipTransitions", new Dictionary<string, ClipTransition>
        {
            ["SHOW_FULL_VIEW"] = show, ["HIDE_FULL_VIEW"] = hide
        });
        var root = Ui(view.transform, "Root");
        // Root starts inactive, so FullView's screen and buttons stay hidden until the show clip
        // runs.
        root.SetActive(false);
        view.Set("_animationUI", animation).Set("_root", root);
        // The screen parts and the return and voice buttons go under Root rather than the view, so
        // the show and hide clips switch them on and off together.
        ScreenParts(view, "_userScreenRawImage", "_userScreenAspectRatioFitter", root.transform);
        return ButtonsUnder(view, root.transform, ("_returnBtn", "ReturnButton"), ("_voiceOffBtn", "VoiceOffButton"), ("_voiceOnBtn", "VoiceOnButton"));
    }

    /// <summary>The parts a user tile has: screen, status images, name, selection mark (and voice buttons on the grid).</summary>
    private static void UserItemParts(Component item, bool voiceButtons)
    {
        // Grid and list tiles set the same field names, so both tile types must declare fields
        // with these names.
        ScreenParts(item, "_subscribedUserScreenRawImg", "_subscribedUserScreenAspectRatioFitter");
        item.Set("_userNameText", Text(item.transform, "Name")).Set("_selectedImg", Ui<Image>(item.transform, "Selected"));
        if (voiceButtons) Buttons(item, ("_voiceOffBtn", "VoiceOffButton"), ("_voiceOnBtn", "VoiceOnButton"));
    }

    /// <summary>A video surface (RawImage with its AspectRatioFitter) and the unpublished / left status images.</summary>
    private static void ScreenParts(Component owner, string rawImageField, string fitterField, Transform parent = null)
    {
        // When no parent is given, the parts go directly under the owner.
        parent ??= owner.transform;
        var screen = Ui<RawImage>(parent, "Screen");
        var unpublished = Ui<Image>(parent, "Unpublished");
        var left = Ui<Image>(parent, "Left");
        // the status images start hidden; the views turn them on
        unpublished.gameObject.SetActive(false);
        left.gameObject.SetActive(false);
        // The status image field names are the same for every owner, so each owner type needs
        // fields named _unpublishedImg and _leavedImg.
        owner.Set(rawImageField, screen).Set(fitterField, screen.gameObject.AddComponent<AspectRatioFitter>())
            .Set("_unpublishedImg", unpublished).Set("_leavedImg", left);
    }

    // ---- building blocks

    private static T SceneRoot<T>(string name) where T : SceneBase
    {
        // A scene root is a new top-level object that gets SceneScope before the scene component
        // T.
        var go = new GameObject(name);
        go.AddComponent<SceneScope>();
        return go.AddComponent<T>();
    }

    private static T Obj<T>(Transform parent, string name) where T : Component => HostBuild.Child(parent, name).AddComponent<T>();

    private static T CameraObject<T>(Transform parent, string name) where T : ClientCameraObjectBase
    {
        // Sets _camera to the Camera found on the camera object's own GameObject.
        var cameraObject = Obj<T>(parent, name);
        return cameraObject.Set("_camera", cameraObject.GetComponent<Camera>());
    }

    /// <summary>The scene's canvas: its view service with Canvas, CanvasScaler and GraphicRaycaster, as the editor fills them.</summary>
    private static Transform Canvas<T>(Transform parent) where T : ViewServiceBase
    {
        // The canvas is 1920 by 1080 in screen space camera mode; the ViewCamera distance in the
        // main scene is worked out from its 1080-pixel height.
        var service = Ui<T>(parent, "Canvas");
        Size(service, 1920, 1080);
        service.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceCamera;
        service.Set("_canvas", service.GetComponent<Canvas>()).Set("_canvasScaler", service.GetComponent<CanvasScaler>())
            .Set("_graphicRaycaster", service.GetComponent<GraphicRaycaster>());
        return service.transform;
    }

    /// <summary>A view with its CanvasGroup and AnimancerComponent; with a clip length, blank show and hide clips of that length.</summary>
    public static T View<T>(Transform canvas, string name, float clipLength = 0f) where T : ViewObjectBase
    {
        // Each view gets a CanvasGroup, and its _animancer field is set to the AnimancerComponent
        // on the same object.
        var view = Ui<T>(canvas, name);
        view.gameObject.AddComponent<CanvasGroup>();
        view.Set("_animancer", view.GetComponent<AnimancerComponent>());
        // A length of 0.5 gives "Logo_SHOW" and "Logo_HIDE" clips of 0.5 seconds. With the default
        // length of 0, the transitions are left unset.
        if (clipLength > 0f) view.Set("_showTransition", Clip(name + "_SHOW", clipLength)).Set("_hideTransition", Clip(name + "_HIDE", clipLength));
        return view;
    }

    /// <summary>A blank placeholder clip of the given length in a transition.</summary>
    public static ClipTransition Clip(string name, float length)
        => new ClipTransition { Clip = new AnimationClip { name = name, length = length } };

    /// <summary>Buttons made under the owner and set into the named fields.</summary>
    private static T Buttons<T>(T owner, params (string field, string name)[] buttons) where T : Component => ButtonsUnder(owner, owner.transform, buttons);

    private static T ButtonsUnder<T>(T owner, Transform parent, params (string field, string name)[] buttons) where T : Component
    {
        // Every button is created under parent in argument order and set into its field, and the
        // owner is returned so calls can chain.
        foreach (var (field, name) in buttons) owner.Set(field, Button(parent, name));
        return owner;
    }

    /// <summary>A UI object; a name with slashes goes under the existing objects it names.</summary>
    private static GameObject Ui(Transform parent, string path)
    {
        // For "ActionButton/Text" the cut is at index 12, so the new object "Text" goes under the
        // existing child "ActionButton".
        var cut = path.LastIndexOf('/');
        if (cut >= 0) { parent = parent.Find(path.Substring(0, cut)); path = path.Substring(cut + 1); }
        return HostBuild.Child(parent, path, true);
    }

    private static T Ui<T>(Transform parent, string path) where T : Component => Ui(parent, path).AddComponent<T>();

    /// <summary>
    /// Buttons, toggles and input fields each get an Image alongside the control.
    /// </summary>
    private static Button Button(Transform parent, string name)
    {
        var go = Ui(parent, name);
        go.AddComponent<Image>();
        return go.AddComponent<Button>();
    }

    private static Toggle Toggle(Transform parent, string name)
    {
        var go = Ui(parent, name);
        go.AddComponent<Image>();
        return go.AddComponent<Toggle>();
    }

    private static TMP_InputField Input(Transform parent, string name)
    {
        var go = Ui(parent, name);
        go.AddComponent<Image>();
        return go.AddComponent<TMP_InputField>();
    }

    /// <summary>
    /// Text accepts a slash path just like Ui.
    /// </summary>
    private static TMP_Text Text(Transform parent, string path) => Ui<TextMeshProUGUI>(parent, path);

    /// <summary>
    /// Size casts the transform to RectTransform, so it applies only to objects that have one.
    /// </summary>
    private static void Size(Component c, float width, float height) => ((RectTransform)c.transform).sizeDelta = new Vector2(width, height);
}
