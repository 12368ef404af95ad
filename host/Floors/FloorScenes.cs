// The floors program's scenes, as their scene files would hold them:
//   Login: Canvas (Username, Password, RememberMe, LoginButton) with LoginUI, ConstantsManager, EventSystem.
//   Lobby: Canvas (FloorsPanel/Content with FloorsPanelUI, DoorsButton, ResetButton with the 5-tap
//          SceneManager), LobbyGet, Elevator (ElevatorDoorController, LeftDoor, RightDoor), EventSystem.
//   a floor (one per floor id): Main Camera, EventSystem, Canvas, World/Elevator (ElevatorFloorAnimation,
//          LeftDoor, RightDoor, CallButton: a SceneSwitcher back to the lobby), then the floor's own contents:
//              static partial void BuildFloorContents(FloorScene scene)
//          implemented in another file of host/Floors/ (FloorConnection, PlayerFactory, chairs, emoji, minimap, rooms).
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class FloorsHost
{
    /// <summary>What a floor scene holds before its own contents are added.</summary>
    public sealed class FloorScene
    {
        /// <summary>
        /// The id this scene was registered under. BuildFloorContents uses it as the
        /// FloorConnection's floorId and to look up the floor's rooms in the backend's data file.
        /// </summary>
        public string FloorId;
        public Camera Camera;    // "Main Camera", tagged MainCamera, looking down at the origin
        public Transform Canvas; // "Canvas": screen UI
        public Transform World;  // "World": the floor's objects ("World/Elevator" near the origin)
    }

    /// <summary>
    /// Its body is in FloorContents.cs. BuildFloor calls it last, so the camera, canvas and world
    /// it receives already exist.
    /// </summary>
    static partial void BuildFloorContents(FloorScene scene);

    /// <summary>
    /// BuildLogin sets these, and InputField reads TextfieldSprite. Fields built before they are
    /// set get a null sprite.
    /// </summary>
    public static Sprite TextfieldSprite, TextfieldDeniedSprite;

    private static void BuildLogin()
    {
        // These must be set before the InputField calls below, which copy TextfieldSprite into
        // each field's Image.
        TextfieldSprite = NamedSprite("Textfield");
        TextfieldDeniedSprite = NamedSprite("TextfieldDenied");
        var canvas = Canvas();
        var username = InputField(canvas, "Username");
        var password = InputField(canvas, "Password");
        var remember = Ui(canvas, "RememberMe").AddComponent<Toggle>();
        Label(remember.transform, "Remember me");
        canvas.gameObject.AddComponent<LoginUI>()
             .Set("usernameInput", username)
             .Set("passwordInput", password)
             .Set("rememberMeToggle", remember)
             .Set("loginButton", Button(canvas, "LoginButton", "Log in"))
             .Set("textfieldDeniedSprite", TextfieldDeniedSprite)
             .Set("nextScene", LobbyScene);
        // A root ConstantsManager pointing at Backend.BaseUrl. StartApp also registers this
        // builder as the ConstantsManager resource.
        Constants(null);
        EventSystem();
    }

    private static void BuildLobby()
    {
        var canvas = Canvas();
        var panel = Ui(canvas, "FloorsPanel");
        var content = Ui(panel.transform, "Content");
        // One template button with an empty label, handed to FloorsPanelUI rather than placed in
        // the panel.
        var buttonPrefab = Engine.Prefab(() => Button(null, "FloorButton", "").gameObject);
        panel.AddComponent<FloorsPanelUI>().Set("contentParent", content.transform).Set("buttonPrefab", buttonPrefab);

        var elevator = HostBuild.Child(null, "Elevator");
        elevator.transform.position = new Vector3(0, 0, 3);
        var doors = elevator.AddComponent<ElevatorDoorController>();
        // The doors sit at local x -0.75 and 0.75, so they are 1.5 apart, centred on the elevator
        // at (0, 0, 3).
        doors.leftDoor = Door(elevator.transform, "LeftDoor", -0.75f);
        doors.rightDoor = Door(elevator.transform, "RightDoor", 0.75f);
        doors.triggerButton = Button(canvas, "DoorsButton", "Doors");

        Button(canvas, "ResetButton", "").gameObject.AddComponent<SceneManager>();
        HostBuild.Child(null, "LobbyGet").AddComponent<LobbyGet>().Set("elevatorDoorController", doors);
        EventSystem();
    }

    /// <summary>
    /// StartApp registers this builder under each floor id. The camera, event system, canvas, world
    /// and elevator come first, then the floor's own contents.
    /// </summary>
    private static void BuildFloor(string floorId)
    {
        var camera = HostBuild.Child(null, "Main Camera").AddComponent<Camera>();
        camera.tag = "MainCamera";
        // Pitched 45° down, the camera's forward is (0, -0.707, 0.707). From (0, 8, -8) it drops 8
        // in y while advancing 8 in z, so it reaches the ground at the origin.
        camera.transform.SetPositionAndRotation(new Vector3(0, 8, -8), Quaternion.Euler(45, 0, 0));
        EventSystem();
        var canvas = Canvas();
        var world = HostBuild.Child(null, "World").transform;

        var elevator = HostBuild.Child(world, "Elevator");
        // World sits at the origin, so the elevator stands at world (0, 0, 2) and its call button
        // at (1, 1, 2).
        elevator.transform.localPosition = new Vector3(0, 0, 2);
        var doors = elevator.AddComponent<ElevatorFloorAnimation>();
        doors.leftDoor = Door(elevator.transform, "LeftDoor", -0.75f);
        doors.rightDoor = Door(elevator.transform, "RightDoor", 0.75f);
        var call = HostBuild.Child(elevator.transform, "CallButton");
        call.transform.localPosition = new Vector3(1, 1, 0);
        call.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        // The collider above gives the call button something to be clicked in the world. The
        // doors' ElevatorFloorAnimation is passed to the SceneSwitcher as the one it triggers when
        // switching to the lobby.
        call.AddComponent<SceneSwitcher>().Set("sceneName", LobbyScene).Set("sceneTriggerable", doors);

        BuildFloorContents(new FloorScene { FloorId = floorId, Camera = camera, Canvas = canvas, World = world });
    }

    // ---- parts ----

    private static Transform Canvas()
    {
        // ui: true gives the object a RectTransform before the Canvas is added.
        var canvas = HostBuild.Child(null, "Canvas", ui: true);
        canvas.AddComponent<Canvas>();
        return canvas.transform;
    }

    private static void EventSystem()
    {
        var es = HostBuild.Child(null, "EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<StandaloneInputModule>();
    }

    private static GameObject Ui(Transform parent, string name) => HostBuild.Child(parent, name, ui: true);

    private static TextMeshProUGUI Label(Transform parent, string text)
    {
        // Every label is a child named "Label". Pick finds a button by reading the first TMP_Text
        // under it.
        var label = Ui(parent, "Label").AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static TMP_InputField InputField(Transform parent, string name)
    {
        var go = Ui(parent, name);
        var image = go.AddComponent<Image>();
        image.sprite = TextfieldSprite;
        var field = go.AddComponent<TMP_InputField>();
        field.image = image;
        // The field's text shows in its own "Label" child. Its Image, which carries
        // TextfieldSprite, is set as the field's graphic.
        field.textComponent = Label(go.transform, "");
        return field;
    }

    private static Button Button(Transform parent, string name, string label)
    {
        var go = Ui(parent, name);
        go.AddComponent<Image>();
        // The Image is added first, so the button has a graphic. Even an empty label leaves a
        // "Label" child reading "".
        var button = go.AddComponent<Button>();
        Label(go.transform, label);
        return button;
    }

    private static Transform Door(Transform elevator, string name, float x)
    {
        var door = HostBuild.Child(elevator, name).transform;
        door.localPosition = new Vector3(x, 0, 0);
        return door;
    }

    private static Sprite NamedSprite(string name)
    {
        // Each call makes a new 8×8 texture with a centred pivot. Sprites differ only by name, so
        // two calls with one name give two distinct sprites.
        var sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
