// The viewer's lobby in its LiveKit room - joining as a viewer, the roster, the multi, single and
// full views, sound and the top menu - run through the host's viewer scenes with stand-in participants
// (`peer ...`); then the rules they rest on (role filter, sorting, grid columns, the join token, rotation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using Telbenix.Client;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test runs the viewer against the room server from ViewerServerTest. Participants are added
/// and removed with the host's peer command through Peer. The assertions read tiles, the Saved data
/// and the LiveKit service object in the work scene.
/// </summary>
public class LobbyTests : ViewerServerTest
{
    /// <summary>
    /// Path of the grid that holds the multi view's tiles; GridNames reads the MultiViewUserItem
    /// children under it.
    /// </summary>
    private const string Grid = Lobby + "MultiView/Grid";

    /// <summary>
    /// Prefixes the host's peer command: Peer("leave Sam") sends "peer leave Sam".
    /// </summary>
    private void Peer(string command) => Command("peer " + command);

    /// <summary>
    /// Finds a tile by participant name; the tests treat a null result as the tile being gone.
    /// </summary>
    private static GameObject Tile(string name) => ViewerWorkScene.FindTile(name);

    /// <summary>
    /// Reads the texture of the Screen child's RawImage, which tiles, the selected view and the
    /// full view all have; null means no video is shown.
    /// </summary>
    private static Texture Video(GameObject tileOrView) => tileOrView.transform.Find("Screen").GetComponent<RawImage>().texture;

    /// <summary>The names on the grid's visible tiles, in their order.</summary>
    private string[] GridNames() => Find(Grid).GetComponentsInChildren<MultiViewUserItem>().Select(t => t.Name).ToArray();

    /// <summary>
    /// The null-conditional operator returns null while the participant's audio object does not
    /// exist yet, so RunUntil can poll it.
    /// </summary>
    private AudioSource Sound(string name) => Engine.Find($"WorkScene/LiveKitService/audio_{name}_microphone")?.GetComponent<AudioSource>();

    /// <summary>
    /// Waits until every named tile exists and shows a texture; the is pattern skips a name whose
    /// tile is still missing.
    /// </summary>
    private void WaitForVideo(params string[] names) =>
        RunUntil(() => names.All(n => Tile(n) is GameObject t && Video(t) != null), because: "no video tile of " + string.Join(", ", names));

    /// <summary>Opens the split dialog from the top menu, picks a split type and a sorting, and saves.</summary>
    private void ChooseLayout(string split, string sorting)
    {
        // The waits on either side make the clicks land only after the dialog is shown, and return
        // to the caller only after it has closed with the choice saved.
        Click(Lobby + "TopMenu/SplitScreenButton");
        RunUntil(() => IsShown(Work + "LobbySplitScreen"));
        Click(Work + "LobbySplitScreen/SplitScreen/" + split);
        Click(Work + "LobbySplitScreen/Sorting/" + sorting);
        Click(Work + "LobbySplitScreen/SaveButton");
        RunUntil(() => !IsShown(Work + "LobbySplitScreen"));
    }

    [Fact]
    public void Joining_shows_progress_and_enters_the_class_code_room_as_a_subscribe_only_viewer_from_offline_or_online_info()
    {
        Enter("CLS101");
        // The progress circle must appear while joining and be gone once the connected toast
        // shows.
        RunUntil(() => IsShown(Main + "CircleProgress"));
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        Assert.False(IsShown(Main + "CircleProgress"));
        var viewer = ViewerParticipant("CLS101");
        // The identity is the device's unique identifier, an underscore, then a lowercase GUID in
        // 8-4-4-4-12 hex groups. Regex.Escape stops characters in the identifier from acting as
        // pattern syntax.
        Assert.Matches("^" + Regex.Escape(SystemInfo.deviceUniqueIdentifier) + "_[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}$", viewer.Identity);
        Assert.Equal("Viewer_127.0.0.1", viewer.Name);
        // The attributes must be exactly these two entries, with a device model and the viewer
        // role.
        Assert.Equal(new Dictionary<string, string> { ["deviceModel"] = "windows", ["role"] = "viewer" }, viewer.Attributes);
        Assert.Equal("CLS101", Get<TMP_Text>(Lobby + "TopMenu/ClassCodeButton/Text").text);

        // After returning to the title, the saved data switches to online mode with another class
        // code, and the join must then use CLS202 from the online info.
        Boot();
        Saved.connectionMode = ConnectionMode.ONLINE;
        Saved.onlineInfo.classCode = "CLS202";
        SavedData.SaveSavedData();
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        Assert.NotNull(ViewerParticipant("CLS202"));
    }

    [Fact]
    public void A_failed_join_leaves_turns_auto_enter_off_and_returns_to_the_title_with_its_toast()
    {
        // For each failure, the matching toast must show, the title must stay up with the lobby
        // hidden, and autoEnter must be cleared. The helper then turns auto enter back on for the
        // next case and waits for the toast to go away.
        void EnterFails(string toast)
        {
            Click(Title + "/EnterButton");
            WaitForToast(toast);
            Assert.True(IsShown(Title));
            Assert.False(IsShown(Lobby.TrimEnd('/')));
            Assert.False(Saved.autoEnter);
            Click(Title + "/AutoEnterToggle");
            RunUntil(() => ToastText == null);
        }

        Boot();
        Click(Title + "/AutoEnterToggle");
        // The first case points the offline info at a port one above the room server's, where the
        // connection is expected to fail.
        SaveOfflineInfo("CLS101", port: ViewerServers.RoomPort + 1);
        EnterFails("FAILED_TO_CONNECT_TO_MEDIA_SERVER");

        SaveOfflineInfo("CLS101");
        // The room server is disposed, and a new one is opened on the same port and key but with a
        // different secret, so the viewer's token does not match. The using block closes that
        // server after the attempt.
        ViewerServers.Room.Dispose();
        using (new LiveKit.Server.RoomServer(ViewerServers.RoomPort, ViewerServers.ApiKey, "a secret the viewer does not know"))
            EnterFails("FAILED_TO_CONNECT_TO_MEDIA_SERVER");

        // In online mode, an unknown class code makes fetching the access info fail, which has its
        // own toast.
        Saved.connectionMode = ConnectionMode.ONLINE;
        Saved.onlineInfo.classCode = "NOPE99";
        SavedData.SaveSavedData();
        EnterFails("FAILED_GET_APP_ACCESS_INFO");
    }

    [Fact]
    public void Logging_out_while_joining_returns_to_the_title_without_a_failure_or_the_progress_circle_and_enter_works_again()
    {
        Enter("CLS101");
        RunUntil(() => IsShown(Main + "CircleProgress"));
        // The log out happens while the progress circle is still up, before the connected toast.
        Click(Lobby + "TopMenu/QuitButton");
        Click(Main + "QuitOrLogOut/LogOutButton");
        RunUntil(() => IsShown(Title) && !IsShown(Lobby.TrimEnd('/')));
        // Two seconds give a late join result time to show; afterwards no circle, toast or
        // exception may remain.
        RunFor(2f);
        Assert.False(IsShown(Main + "CircleProgress"), "the progress circle stayed up");
        Assert.Null(ToastText);
        Assert.DoesNotContain(Logs, l => l.type == LogType.Exception);

        // A second Enter must still connect, so the interrupted join left nothing in its way.
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        RunFor(1f);
        Assert.True(IsShown(Lobby.TrimEnd('/')));
    }

    [Fact]
    public void Each_student_with_video_gets_a_tile_and_a_leavers_tile_stays_only_while_pinned()
    {
        EnterLobby();
        // Only the student gets a tile; the teacher and the viewer both publish video but stay off
        // the grid.
        Peer("join Sam role=student video=640x480");
        Peer("join Tom role=teacher video=640x480 mic");
        Peer("join Val role=viewer video=640x480 mic");
        WaitForVideo("Sam");
        Assert.Equal((640, 480), (Video(Tile("Sam")).width, Video(Tile("Sam")).height));
        // The extra 0.5 s gives any tile for Tom or Val time to appear before the grid is checked
        // to hold Sam alone.
        RunFor(0.5f);
        Assert.Equal(new[] { "Sam" }, GridNames());

        // Pinning starts on, so after Sam leaves, the tile stays with its Left marker shown and no
        // video.
        Assert.True(Get<Toggle>(Lobby + "TopMenu/PinToggle").isOn);
        Peer("leave Sam");
        RunUntil(() => Tile("Sam").transform.Find("Left").gameObject.activeSelf);
        Assert.Null(Video(Tile("Sam")));

        // With pinning off, the leaver's tile is removed. A student who then joins and leaves
        // loses the tile at once, leaving the grid empty.
        Click(Lobby + "TopMenu/PinToggle");
        RunUntil(() => Tile("Sam") == null);
        Peer("join Amy role=student video=320x240");
        WaitForVideo("Amy");
        Peer("leave Amy");
        RunUntil(() => Tile("Amy") == null);
        Assert.Empty(GridNames());
    }

    [Fact]
    public void The_grid_follows_the_saved_split_and_sorting_and_a_double_click_opens_the_full_view_until_return()
    {
        EnterLobby();
        // The default split gives the grid 4 columns.
        Assert.Equal(4, Get<GridLayoutGroup>(Grid).constraintCount);
        foreach (var name in new[] { "Cal", "Ann", "Bob" })
        {
            Peer($"join {name} role=student video=640x480");
            // The 0.2 s gaps give the three a distinct join order, Cal first, and the grid starts
            // in that order.
            RunFor(0.2f);
        }
        WaitForVideo("Cal", "Ann", "Bob");
        Assert.Equal(new[] { "Cal", "Ann", "Bob" }, GridNames());

        // Split 9 with name sorting is saved and turns the grid into 3 columns, the square root of
        // 9, in alphabetical order.
        ChooseLayout("9", "NAME_ASC");
        Assert.Equal((SplitScreenType._9, SortingType.NAME_ASC), (Saved.displayInfo.splitScreenType, Saved.displayInfo.sortingType));
        RunUntil(() => Get<GridLayoutGroup>(Grid).constraintCount == 3);
        Assert.Equal(new[] { "Ann", "Bob", "Cal" }, GridNames());

        // "tile Bob double" double-clicks the tile; the full view then shows the tile's own
        // texture, which Assert.Same checks by reference.
        Command("tile Bob double");
        RunUntil(() => IsShown(Lobby + "FullView/Root"));
        Assert.Same(Video(Tile("Bob")), Video(Find(Lobby + "FullView/Root")));
        Assert.False(IsShown(Lobby + "FullView/Root/Unpublished"), "the unpublished image covers live video");
        Click(Lobby + "FullView/Root/ReturnButton");
        RunUntil(() => !IsShown(Lobby + "FullView/Root"));
        Assert.True(IsShown(Lobby + "MultiView"));
    }

    [Fact]
    public void Split_type_1_shows_the_user_list_beside_the_selected_users_large_view_and_the_divider_drags()
    {
        Boot();
        // The split type is saved before entering, so the lobby opens in the single view instead
        // of the grid.
        Saved.displayInfo.splitScreenType = SplitScreenType._1;
        SaveOfflineInfo("CLS101");
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        Assert.True(IsShown(Lobby + "SingleView"));
        Assert.False(IsShown(Lobby + "MultiView"));

        Peer("join Ann role=student video=640x480");
        Peer("join Bob role=student video=320x240");
        WaitForVideo("Ann", "Bob");
        var selected = Find(Lobby + "SingleView/SelectedUser");
        // The selected view first shows Ann's 640-wide video. Choosing Bob's tile switches it to
        // the 320-wide one, and only Bob's tile carries the Selected marker.
        RunUntil(() => Video(selected) != null && Video(selected).width == 640);
        Command("tile Bob");
        RunUntil(() => Video(selected).width == 320);
        Assert.True(Tile("Bob").transform.Find("Selected").gameObject.activeSelf);
        Assert.False(Tile("Ann").transform.Find("Selected").gameObject.activeSelf);

        // After Bob leaves, the selected view shows its Left image; selecting Ann must bring back
        // her video and hide that image.
        Peer("leave Bob");
        RunUntil(() => IsShown(Lobby + "SingleView/SelectedUser/Left"));
        Command("tile Ann");
        RunUntil(() => Video(selected)?.width == 640);
        Assert.False(IsShown(Lobby + "SingleView/SelectedUser/Left"), "Bob's left image stayed over Ann");

        // Dragging the divider to x = 800 on a 1920-wide screen gives the user list 800 and the
        // selected view the remaining 1120, within 1 unit.
        Command($"drag {Lobby}SingleView/Divider 800 500");
        RunFor(0.1f);
        Assert.Equal(800f, ((RectTransform)Find(Lobby + "SingleView/Users").transform).sizeDelta.x, 1);
        Assert.Equal(1920f - 800f, ((RectTransform)selected.transform).sizeDelta.x, 1);
        // Dragging to x = 100 stops at a floor of 20 % of the width, so the list is 1920 × 0.2 =
        // 384 wide.
        Command($"drag {Lobby}SingleView/Divider 100 500");
        RunFor(0.1f);
        Assert.Equal(1920f * 0.2f, ((RectTransform)Find(Lobby + "SingleView/Users").transform).sizeDelta.x, 1);
    }

    [Fact]
    public void Each_microphone_plays_muted_until_solo_unmutes_it_alone_and_mute_silences_it_again()
    {
        EnterLobby();
        Peer("join Ann role=student video=640x480 mic");
        Peer("join Bob role=student video=640x480 mic");
        RunUntil(() => Sound("Ann") != null && Sound("Bob") != null);
        // Each microphone source is already playing, but muted.
        Assert.True(Sound("Ann").isPlaying && Sound("Ann").mute && Sound("Bob").mute);

        Command("tile Ann");
        // Selecting Ann's tile reveals its VoiceOffButton. Pressing it unmutes Ann alone while Bob
        // stays muted, and VoiceOnButton mutes her again.
        RunUntil(() => Tile("Ann").transform.Find("VoiceOffButton").gameObject.activeSelf);
        Command("tile Ann VoiceOffButton");
        RunFor(0.1f);
        Assert.False(Sound("Ann").mute);
        Assert.True(Sound("Bob").mute);

        Command("tile Ann VoiceOnButton");
        RunFor(0.1f);
        Assert.True(Sound("Ann").mute);
    }

    [Fact]
    public void Top_menu_pins_shows_the_server_collects_selected_tiles_sets_the_theme_and_logs_out_or_quits()
    {
        EnterLobby("CLS202");
        var service = Get<ClientVRViewerLiveKitService>("WorkScene/LiveKitService");
        // Pinning is on at entry and shows as the service's KeepRemoteUsers; one click on the
        // toggle clears it.
        Assert.True(service.KeepRemoteUsers);
        Click(Lobby + "TopMenu/PinToggle");
        Assert.False(service.KeepRemoteUsers);

        Click(Lobby + "TopMenu/ClassCodeButton");
        RunUntil(() => IsShown(Work + "ConnectedServerInfo"));
        // The server info dialog shows the address, the room port and the class code, compared in
        // that order.
        Assert.Equal(new[] { "127.0.0.1", ViewerServers.RoomPort.ToString(), "CLS202" },
            new[] { "ServerIp", "ServerPort", "ClassCode" }.Select(t => Get<TMP_Text>(Work + "ConnectedServerInfo/" + t).text));
        Click(Work + "ConnectedServerInfo/CloseButton");
        RunUntil(() => !IsShown(Work + "ConnectedServerInfo"));

        Peer("join Ann role=student video=640x480");
        Peer("join Bob role=student video=640x480");
        WaitForVideo("Ann", "Bob");
        Command("tile Ann");
        RunUntil(() => Tile("Ann").transform.Find("Selected").gameObject.activeSelf);
        // The collect toggle narrows the grid to the selected tile, here Ann's, and a second click
        // shows both tiles again.
        Click(Lobby + "TopMenu/CollectViewToggle");
        Assert.Equal(new[] { "Ann" }, GridNames());
        Click(Lobby + "TopMenu/CollectViewToggle");
        Assert.Equal(new[] { "Ann", "Bob" }, GridNames());

        Click(Lobby + "TopMenu/OptionButton");
        RunUntil(() => IsShown(Work + "LobbyOption"));
        // Choosing the dark theme saves Theme.DARK, sets the active variation to "DARK" and turns
        // the white toggle off.
        Click(Work + "LobbyOption/Theme/DarkToggle");
        Assert.Equal(Theme.DARK, Saved.theme);
        Assert.Equal("DARK", Viewer.Theme.ActiveVariation);
        Assert.False(Get<Toggle>(Work + "LobbyOption/Theme/WhiteToggle").isOn);
        Click(Work + "LobbyOption/CloseButton");
        RunUntil(() => !IsShown(Work + "LobbyOption"));

        // autoEnter is forced on so the log out can be seen clearing it; the viewer must also
        // leave the room.
        Saved.autoEnter = true;
        Click(Lobby + "TopMenu/QuitButton");
        RunUntil(() => IsShown(Main + "QuitOrLogOut"));
        Click(Main + "QuitOrLogOut/LogOutButton");
        RunUntil(() => IsShown(Title) && !IsShown(Lobby.TrimEnd('/')));
        Assert.False(Saved.autoEnter);
        RunUntil(() => ViewerParticipant("CLS202") == null, because: "the viewer stayed in the room");

        // The viewer enters again and this time quits, which must set Engine.QuitRequested.
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        Click(Lobby + "TopMenu/QuitButton");
        RunUntil(() => IsShown(Main + "QuitOrLogOut"));
        Click(Main + "QuitOrLogOut/QuitButton");
        RunUntil(() => Engine.QuitRequested);
    }

    [Fact]
    public void Students_and_participants_without_a_role_are_kept_while_teachers_and_viewers_are_left_out_on_every_path()
    {
        Boot();
        // already in the room when the viewer joins: reached only through their tracks
        Peer("join Old room=CLS101 role=student video=640x480");
        Peer("join Anon room=CLS101 video=640x480");
        // Role checks ignore case: Teacher here and VIEWER below are left out just like teacher
        // and viewer.
        Peer("join Tina room=CLS101 role=Teacher mic");
        Peer("join Mic room=CLS101 mic");
        SaveOfflineInfo("CLS101");
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        // joining while the viewer is in the room
        Peer("join Live");
        Peer("join Vera role=VIEWER video=640x480 mic");
        // Four are kept: Old, Anon and Mic, already in the room, plus Live. The grid and the
        // service list are compared sorted by name, so their display order does not matter here.
        RunUntil(() => GridNames().Length == 4);
        RunFor(0.5f);
        Assert.Equal(new[] { "Anon", "Live", "Mic", "Old" }, GridNames().OrderBy(n => n));
        var service = Get<ClientVRViewerLiveKitService>("WorkScene/LiveKitService");
        Assert.Equal(new[] { "Anon", "Live", "Mic", "Old" }, service.RemoteUsers.Select(u => u.Name).OrderBy(n => n));
    }

    [Fact]
    public void Users_are_sorted_by_join_time_or_by_name_in_the_service_and_in_the_single_view_list()
    {
        Boot();
        Saved.displayInfo.splitScreenType = SplitScreenType._1;
        Saved.displayInfo.sortingType = SortingType.NAME_ASC;
        SaveOfflineInfo("CLS101");
        Click(Title + "/EnterButton");
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
        // The three join 0.2 s apart, in the order Cal, Ann, Bob, so name order and join order
        // differ.
        foreach (var name in new[] { "Cal", "Ann", "Bob" })
        {
            Peer($"join {name} role=student video=640x480");
            RunFor(0.2f);
        }
        WaitForVideo("Cal", "Ann", "Bob");
        var service = Get<ClientVRViewerLiveKitService>("WorkScene/LiveKitService");
        string[] ListNames() => Find(Lobby + "SingleView/Users/List").GetComponentsInChildren<SingleViewUserItem>().Select(t => t.Name).ToArray();
        // With NAME_ASC saved, both the service list and the single view list read Ann, Bob, Cal.
        Assert.Equal(new[] { "Ann", "Bob", "Cal" }, service.RemoteUsers.Select(u => u.Name));
        Assert.Equal(new[] { "Ann", "Bob", "Cal" }, ListNames());

        // Switching to JOINED_TIME puts the list in arrival order, Cal, Ann, Bob. Abe, joining
        // last, goes to the end even though his name sorts first.
        ChooseLayout("1", "JOINED_TIME");
        Assert.Equal(new[] { "Cal", "Ann", "Bob" }, ListNames());
        Peer("join Abe role=student video=640x480");
        WaitForVideo("Abe");
        Assert.Equal(new[] { "Cal", "Ann", "Bob", "Abe" }, service.RemoteUsers.Select(u => u.Name));
    }

    [Fact]
    public void A_videos_rotation_picks_its_uv_rect()
    {
        EnterLobby();
        // Each rotation maps to a uv rect: 90 uses the plain (0, 0, 1, 1), 180 flips only the
        // horizontal axis, and 0 and 270 flip both axes.
        var rotations = new Dictionary<string, Rect>
        {
            ["0"] = new Rect(1, 1, -1, -1), ["90"] = new Rect(0, 0, 1, 1), ["180"] = new Rect(1, 0, -1, 1), ["270"] = new Rect(1, 1, -1, -1),
        };
        // One participant per rotation is joined, named R plus the angle and with rot= set to it.
        foreach (var rotation in rotations.Keys) Peer($"join R{rotation} role=student video=640x480 rot={rotation}");
        WaitForVideo(rotations.Keys.Select(r => "R" + r).ToArray());
        foreach (var (rotation, rect) in rotations)
            Assert.Equal(rect, Tile("R" + rotation).transform.Find("Screen").GetComponent<RawImage>().uvRect);
    }

    [Fact]
    public void Grid_columns_are_the_square_root_of_the_tile_count()
    {
        // Square tile counts give their root, so 64 gives 8. The counts 20 and 30 are not squares,
        // and both give 4.
        var expected = new Dictionary<SplitScreenType, int>
        {
            [SplitScreenType._1] = 1, [SplitScreenType._4] = 2, [SplitScreenType._9] = 3, [SplitScreenType._16] = 4,
            [SplitScreenType._20] = 4, [SplitScreenType._25] = 5, [SplitScreenType._30] = 4, [SplitScreenType._36] = 6,
            [SplitScreenType._64] = 8, [SplitScreenType._100] = 10,
        };
        // Looping over every enum value makes a SplitScreenType missing from the table fail on the
        // dictionary lookup.
        foreach (SplitScreenType type in Enum.GetValues(typeof(SplitScreenType)))
            Assert.Equal(expected[type], SplitScreen.ConvertSplitScreenTypeToConstraintCount(type));
    }

    [Fact]
    public void The_join_token_carries_the_viewers_claims_signed_with_the_secret()
    {
        // The token is for a viewer that may subscribe but may not publish media or data, valid
        // for 24 hours.
        var token = new LiveKitTokenGenerator("key-1", "secret-1").GenerateToken("CLS101", "device_1", "Viewer_127.0.0.1",
            new Dictionary<string, string> { ["deviceModel"] = "windows", ["role"] = "viewer" },
            canPublish: false, canSubscribe: true, canPublishData: false, TimeSpan.FromHours(24));

        // The token must have three dot-separated base64url parts: header, claims and signature.
        var parts = token.Split('.');
        Assert.Equal(3, parts.Length);
        Assert.Equal("HS256", (string)JObject.Parse(Decode(parts[0]))["alg"]);
        var claims = JObject.Parse(Decode(parts[1]));
        Assert.Equal("key-1", (string)claims["iss"]);
        Assert.Equal("device_1", (string)claims["sub"]);
        Assert.Equal("Viewer_127.0.0.1", (string)claims["name"]);
        Assert.Equal("viewer", (string)claims["attributes"]["role"]);
        // iat equals nbf, so the token is valid from the moment it is issued, and exp falls
        // exactly 24 × 3600 = 86400 s later.
        Assert.Equal((long)claims["iat"], (long)claims["nbf"]);
        Assert.Equal(24 * 3600, (long)claims["exp"] - (long)claims["iat"]);
        var video = claims["video"];
        Assert.Equal("CLS101", (string)video["room"]);
        Assert.True((bool)video["roomJoin"]);
        Assert.False((bool)video["canPublish"]);
        Assert.True((bool)video["canSubscribe"]);
        Assert.False((bool)video["canPublishData"]);

        // The signature is recomputed as HMAC-SHA256 of "header.claims" with the secret, then
        // turned from base64 into base64url: padding removed, + to -, / to _.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("secret-1"));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(signature, parts[2]);

        // Without a lifetime the default is 12 hours; the range allows one extra second between
        // the two claims.
        var byDefault = JObject.Parse(Decode(new LiveKitTokenGenerator("key-1", "secret-1").GenerateToken("CLS101", "device_1", "Viewer", null).Split('.')[1]));
        Assert.InRange((long)byDefault["exp"] - (long)byDefault["iat"], 12 * 3600, 12 * 3600 + 1);
    }

    /// <summary>
    /// Turns base64url back into base64 and restores the padding. A 10-character part gets (4 - 10
    /// % 4) % 4 = 2 '=' signs, while a 12-character one gets (4 - 0) % 4 = 0.
    /// </summary>
    private static string Decode(string part)
    {
        var s = part.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)));
    }
}
