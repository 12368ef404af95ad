// A floor scene's own contents, as its scene file would hold them (BuildFloorContents, see FloorScenes.cs):
//   FloorConnection (the floor's data room), RoomConnection with AudioHelper and AdminHelper (a room's audio
//   room), PlayerFactory with the LocalPlayer / RemotePlayer prefabs (capsule collider, kinematic Rigidbody,
//   minimap marker), EmojiTagFactory with the EmojiTag prefab, LocalInteractor;
//   World: Chair_1 (near the spawn point), Chair_2 (far from it), and per room of the floor (backend data file)
//          Room_<id>: a trigger area with RoomDetector and a Screen (MediaRoomContentOpen) inside it;
//   Canvas: Minimap (markers), Emoji (OpenButton, Window with tabs, grid, Cancel/Close/Clear/Temporary/Fixed),
//           RoomUI (InOutRoomChange, PlayerListUI; MicButton and Players shown in a room, an entry per player
//           with Name and KickButton (KickController)).
// Also the commands `place X Z` (puts the local avatar there: nothing in the program moves it by input),
// `pick PATH TEXT` (clicks the button under PATH whose label reads TEXT) and `peer ...` (FloorPeers.cs), and
// the `show` details of avatars, emoji tags and minimap markers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LiveKit.Proto;
using Newtonsoft.Json.Linq;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class FloorsHost
{
    /// <summary>Where the local avatar stands on arrival (the game server's first spawn slot).</summary>
    public static readonly Vector3 SpawnPoint = Vector3.zero;
    /// <summary>The centre of a floor's first room area; the next ones follow RoomSpacing further along Z.</summary>
    public static readonly Vector3 FirstRoomCenter = new Vector3(7, 0, 2);
    public const float RoomSpacing = 6f;

    /// <summary>
    /// The floor commands are registered with every fresh engine, before the program's setup, so another
    /// program that names a command alike (`peer`) sets its own over them in its setup.
    /// </summary>
    static FloorsHost()
    {
        Engine.Resetting += RegisterFloorCommands;
        RegisterFloorCommands();
    }

    static partial void BuildFloorContents(FloorScene scene)
    {

        var connection = HostBuild.Child(null, "FloorConnection");
        connection.AddComponent<FloorConnection>().Set("floorId", scene.FloorId);

        var roomConnection = HostBuild.Child(null, "RoomConnection");
        roomConnection.AddComponent<RoomConnection>();
        var audioHelper = roomConnection.AddComponent<AudioHelper>();
        roomConnection.AddComponent<AdminHelper>();

        var minimap = Minimap(scene.Canvas);

        var status = new StatusSprites();
        var factory = HostBuild.Child(null, "PlayerFactory").AddComponent<PlayerFactory>();
        factory.Set("localPlayerPrefab", Engine.Prefab(() => Avatar("LocalPlayer", typeof(LocalCharacter), minimap.self, status).gameObject))
               .Set("remotePlayerPrefab", Engine.Prefab(() => Avatar("RemotePlayer", typeof(RemoteCharacter), minimap.player, status).gameObject));
        HostBuild.Child(null, "EmojiTagFactory").AddComponent<EmojiTagFactory>()
                 .Set("emojiTagPrefab", Engine.Prefab(() => EmojiTag().gameObject));
        HostBuild.Child(null, "LocalInteractor").AddComponent<LocalInteractor>();

        Chair(scene.World, "Chair_1", new Vector3(-2, 0, 0.5f), minimap.chair);
        Chair(scene.World, "Chair_2", new Vector3(-6, 0, 0.5f), minimap.chair);
        var rooms = RoomIds(scene.FloorId);
        for (int i = 0; i < rooms.Count; i++)
            Room(scene.World, rooms[i], FirstRoomCenter + new Vector3(0, 0, i * RoomSpacing), minimap.room);

        EmojiPicker(scene.Canvas);
        RoomUi(scene.Canvas, audioHelper);
    }

    /// <summary>The room ids of a floor, from the backend's data file (the rooms its scene holds).</summary>
    public static List<string> RoomIds(string floorId)
    {
        var data = JObject.Parse(File.ReadAllText(Backend.DefaultDataFile));
        var floor = data["floors"]?.FirstOrDefault(f => (string)f["id"] == floorId);
        return floor?["rooms"]?.Select(r => (string)r["id"]).ToList() ?? new List<string>();
    }

    // ---- world ----

    private static CharacterBase Avatar(string name, Type character, Sprite marker, StatusSprites status)
    {
        var go = HostBuild.Child(null, name);
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0, 1, 0);
        body.radius = 0.3f;
        body.height = 2f;
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<MinimapObject>().Set("icon", marker).Set("isRotating", true).Set("hideWhenOnEdge", false);
        var avatar = (CharacterBase)go.AddComponent(character);

        var icons = Ui(go.transform, "Status");
        icons.transform.localPosition = new Vector3(0, 2.1f, 0);
        var mic = Ui(icons.transform, "MicIcon");
        mic.AddComponent<Image>();
        mic.AddComponent<MuteShowUI>().Set("userIdBase", avatar).Set("speakingSprite", status.MicOn).Set("mutedSprite", status.MicOff);
        var quality = Ui(icons.transform, "QualityIcon");
        quality.AddComponent<Image>();
        quality.AddComponent<ConnectionQualityUI>().Set("userIdBase", avatar).Set("connectionQualitySprite", status.Qualities);
        return avatar;
    }

    /// <summary>The sprites of the microphone and connection-quality icons above an avatar.</summary>
    private sealed class StatusSprites
    {
        public Sprite MicOn = NamedSprite("mic-on"), MicOff = NamedSprite("mic-off");
        public List<ConnectionQualitySprite> Qualities =
            new[] { ConnectionQuality.QualityExcellent, ConnectionQuality.QualityGood, ConnectionQuality.QualityPoor, ConnectionQuality.QualityLost }
                .Select(q => new ConnectionQualitySprite().Set("connectionQuality", q)
                    .Set("connectionQualitySprite", NamedSprite("quality-" + q.ToString().Substring("Quality".Length).ToLowerInvariant())))
                .ToList();
    }

    private static EmojiTag EmojiTag()
    {
        var go = HostBuild.Child(null, "EmojiTag");
        var look = HostBuild.Child(go.transform, "Look");
        var autoLook = look.AddComponent<AutoLook>();
        var text = Ui(look.transform, "Emoji").AddComponent<TextMeshProUGUI>();
        return go.AddComponent<EmojiTag>().Set("emojiText", text).Set("autoLook", autoLook).Set("offset", new Vector3(0, 2.3f, 0));
    }

    private static void Chair(Transform world, string name, Vector3 position, Sprite marker)
    {
        var go = HostBuild.Child(world, name);
        go.transform.position = position;
        var seat = go.AddComponent<BoxCollider>();
        seat.center = new Vector3(0, 0.25f, 0);
        seat.size = new Vector3(0.6f, 0.5f, 0.6f);
        var sit = HostBuild.Child(go.transform, "SitPoint").transform;
        sit.localPosition = new Vector3(0, 0.5f, 0);
        sit.localRotation = Quaternion.Euler(0, 180, 0);
        var stand = HostBuild.Child(go.transform, "StandPoint").transform;
        stand.localPosition = new Vector3(0, 0, -1);
        go.AddComponent<Chair>().Set("sitPosition", sit).Set("standPosition", stand);
        go.AddComponent<MinimapObject>().Set("icon", marker);
    }

    private static void Room(Transform world, string roomId, Vector3 center, Sprite marker)
    {
        var go = HostBuild.Child(world, "Room_" + roomId);
        go.transform.position = center;
        var area = go.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.center = new Vector3(0, 1, 0);
        area.size = new Vector3(5, 2, 5);
        go.AddComponent<RoomDetector>().Set("roomId", roomId);
        go.AddComponent<MinimapObject>().Set("icon", marker);

        var screen = HostBuild.Child(go.transform, "Screen");
        screen.transform.localPosition = new Vector3(0, 1, 2);
        screen.AddComponent<BoxCollider>().size = new Vector3(1.6f, 0.9f, 0.1f);
        screen.AddComponent<MediaRoomContentOpen>();
    }

    // ---- screen UI ----

    private static (Sprite self, Sprite player, Sprite chair, Sprite room) Minimap(Transform canvas)
    {
        var go = Ui(canvas, "Minimap");
        var frame = Ui(go.transform, "Frame");
        frame.AddComponent<Image>().sprite = NamedSprite("minimap-frame");
        go.AddComponent<Minimap>().Set("minimapRectTransform", frame.GetComponent<RectTransform>()).Set("zoomLevel", 10f);
        return (NamedSprite("marker-self"), NamedSprite("marker-player"), NamedSprite("marker-chair"), NamedSprite("marker-room"));
    }

    private static void EmojiPicker(Transform canvas)
    {
        var root = Ui(canvas, "Emoji");
        var open = Button(root.transform, "OpenButton", "Emoji");
        var window = Ui(root.transform, "Window");
        var tabs = Ui(window.transform, "Tabs");
        var content = Ui(Ui(window.transform, "Scroll").transform, "Content");
        var temporary = Button(window.transform, "TemporaryButton", "Temporary");
        var fixedMode = Button(window.transform, "FixedButton", "Fixed");
        var picker = root.AddComponent<EmojiPickerController>();
        picker.windowPanel = window;
        picker.content = content.GetComponent<RectTransform>();
        picker.emojiButtonPrefab = Engine.Prefab(() => Button(null, "EmojiButton", "").gameObject);
        picker.tabsContainer = tabs.transform;
        picker.tabButtonPrefab = Engine.Prefab(() => Button(null, "TabButton", "").gameObject);
        picker.cancelButton = Button(window.transform, "CancelButton", "Cancel");
        picker.closeButton = Button(window.transform, "CloseButton", "X");
        picker.clearButton = Button(window.transform, "ClearButton", "Clear");
        picker.temporaryModeButton = temporary;
        picker.fixedModeButton = fixedMode;
        picker.tempNormalSprite = NamedSprite("temporary");
        picker.tempSelectedSprite = NamedSprite("temporary-selected");
        picker.fixedNormalSprite = NamedSprite("fixed");
        picker.fixedSelectedSprite = NamedSprite("fixed-selected");
        temporary.GetComponent<Image>().sprite = picker.tempSelectedSprite;
        fixedMode.GetComponent<Image>().sprite = picker.fixedNormalSprite;
        open.onClick.AddListener(picker.Toggle);
    }

    private static void RoomUi(Transform canvas, AudioHelper audioHelper)
    {
        var root = Ui(canvas, "RoomUI");
        var mic = Button(root.transform, "MicButton", "Mic");
        mic.onClick.AddListener(audioHelper.ToggleMicrophone);
        var players = Ui(root.transform, "Players");
        var content = Ui(players.transform, "Content");
        root.AddComponent<InOutRoomChange>().Set("buttonsToShowInRoom", new[] { mic.gameObject, players });

        var entry = Engine.Prefab(() =>
        {
            var go = Ui(null, "PlayerEntry");
            var ui = go.AddComponent<PlayerEntryUI>();
            ui.nameText = Label(go.transform, "");
            ui.nameText.gameObject.name = "Name";
            go.AddComponent<KickController>().Set("playerEntryUI", ui).Set("kickButton", Button(go.transform, "KickButton", "Kick"));
            go.SetActive(false);
            return go;
        });
        root.AddComponent<PlayerListUI>().Set("entryPrefab", entry.GetComponent<PlayerEntryUI>()).Set("content", content.transform);
    }

    // ---- commands and `show` details ----

    private static void RegisterFloorCommands()
    {
        HostCommands.Register("place", a => Console.Out.WriteLine(Place(a)));
        HostCommands.Register("pick", a => Console.Out.WriteLine(a.Length < 2 ? "usage: pick PATH TEXT" : Pick(a[0], string.Join(" ", a.Skip(1)))));
        HostCommands.Register("peer", a => Console.Out.WriteLine(Peer(a)));
        foreach (var d in new Func<GameObject, string>[] { DescribeAvatar, DescribeEmojiTag, DescribeMarker })
            if (!HostCommands.Describers.Contains(d)) HostCommands.Describers.Add(d);
    }

    /// <summary>`place X Z`: the local avatar stands at X, Z (as a walk there would leave it).</summary>
    public static string Place(string[] args)
    {
        if (args.Length < 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            return "usage: place X Z";
        var local = LocalCharacter.Instance;
        if (!local) return "no local avatar yet";
        local.transform.position = new Vector3(x, local.transform.position.y, z);
        return FormattableString.Invariant($"local avatar at ({x:0.##}, {z:0.##})");
    }

    /// <summary>`pick PATH TEXT`: a click on the active button under PATH whose label reads TEXT.</summary>
    public static string Pick(string path, string text)
    {
        var under = HostCommands.Require(path);
        var button = under.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == text);
        if (button == null) return $"no active button reading \"{text}\" under {path}";
        return Engine.Click(button.gameObject) ? $"picked \"{text}\"" : $"the button reading \"{text}\" took no click";
    }

    private static string DescribeAvatar(GameObject go)
    {
        var character = go.GetComponent<CharacterBase>();
        if (character == null) return null;
        var who = character.Participant?.Identity ?? "(no participant)";
        var yaw = go.transform.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture);
        return character is LocalCharacter local ? $"local player {who} yaw {yaw}" + (local.IsSitting ? " sitting" : "") : $"player {who} yaw {yaw}";
    }

    private static string DescribeEmojiTag(GameObject go)
    {
        var tag = go.GetComponent<EmojiTag>();
        return tag == null ? null : $"emoji tag of {tag.Participant?.Identity}";
    }

    private static readonly FieldInfo MinimapIcons = typeof(Minimap).GetField("spawnedIcons", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>A minimap marker: the object it stands for and where it sits on the map.</summary>
    private static string DescribeMarker(GameObject go)
    {
        var minimap = go.transform.parent != null ? go.transform.parent.GetComponent<Minimap>() : null;
        if (minimap == null || go.GetComponent<Image>() is not Image icon) return null;
        var owner = ((Dictionary<MinimapObject, Image>)MinimapIcons.GetValue(minimap)).FirstOrDefault(kv => kv.Value == icon).Key;
        if (owner == null) return null;
        var p = icon.rectTransform.anchoredPosition;
        return FormattableString.Invariant($"marker of {owner.name} at ({p.x:0.#}, {p.y:0.#})") + (icon.enabled ? "" : " hidden");
    }
}
