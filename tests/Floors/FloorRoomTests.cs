// A room's jobs: its area joins its audio room, the microphone and connection-quality icons, the media
// content, the admin kick; then the rules they rest on: which avatar an area answers to and going from room
// to room, the microphone's one publication, a non-admin's refused kick.
using System.Linq;
using UnityEngine;
using Xunit;

public class FloorRoomTests : FloorWorldTest
{
    private const string Players = "Canvas/RoomUI/Players/Content/";

    /// <summary>
    /// Place(7, 2) is the lobby_stage area on ground_floor. The wait covers the asynchronous join,
    /// and one more frame runs after the connection so the checks after this call see that frame's
    /// work.
    /// </summary>
    private void EnterLobbyStage()
    {
        Place(7, 2);
        RunUntil(() => RoomConnection.Instance.IsConnected, because: "the audio room was not joined");
        Engine.Frame();
    }

    /// <summary>
    /// Sorting the identities makes the array comparisons below independent of the order the server
    /// lists participants in.
    /// </summary>
    private string[] InRoom(string room) => FloorsHost.LiveKitServer.ListParticipants(room).Select(p => p.Identity).OrderBy(i => i).ToArray();

    [Fact]
    public void Walking_into_a_room_area_joins_its_audio_room_and_shows_the_room_buttons_walking_out_leaves()
    {
        EnterFloor("alice", "ground_floor");
        Assert.False(IsShown("Canvas/RoomUI/MicButton"));

        EnterLobbyStage();
        Assert.Equal("lobby_stage", RoomConnection.Instance.GetLivekitRoom().Name);
        Assert.Equal(new[] { "user-alice" }, InRoom("lobby_stage"));
        Assert.True(IsShown("Canvas/RoomUI/MicButton"));
        Assert.True(IsShown(Players + "user-alice"));

        // Back at (0, 0) is outside every room area. The test waits for the button to hide, then
        // expects the connection closed and the server's lobby_stage empty.
        Place(0, 0);
        RunUntil(() => !IsShown("Canvas/RoomUI/MicButton"));
        Assert.False(RoomConnection.Instance.IsConnected);
        Assert.Empty(InRoom("lobby_stage"));
    }

    [Fact]
    public void Microphone_icons_are_set_on_joining_and_follow_the_local_switch_and_the_peers_mutes()
    {
        // Both peers are in lobby_stage before alice arrives, with carol joined muted. The icons
        // must therefore come from the participants' state at join time rather than from later
        // mute events.
        Peer("join bob ground_floor");
        Peer("room bob lobby_stage");
        Peer("join carol ground_floor");
        Peer("room carol lobby_stage muted");
        EnterFloor("alice", "ground_floor");

        EnterLobbyStage();
        Assert.Equal("mic-on", Sprite("bob/Status/MicIcon"));
        Assert.Equal("mic-off", Sprite("carol/Status/MicIcon"));

        // The local microphone starts off, so the first click turns it on and the second turns it
        // off. Each change is awaited because it is not done within the click's frame.
        Click("Canvas/RoomUI/MicButton");
        RunUntil(() => Sprite("LocalPlayer(Clone)/Status/MicIcon") == "mic-on");
        Click("Canvas/RoomUI/MicButton");
        RunUntil(() => Sprite("LocalPlayer(Clone)/Status/MicIcon") == "mic-off");

        Peer("mute bob");
        Peer("unmute carol");
        RunUntil(() => Sprite("bob/Status/MicIcon") == "mic-off" && Sprite("carol/Status/MicIcon") == "mic-on");
    }

    [Fact]
    public void A_participants_connection_quality_shows_its_sprite()
    {
        Peer("join bob ground_floor");
        Peer("room bob lobby_stage");
        EnterFloor("alice", "ground_floor");
        EnterLobbyStage();

        Peer("quality bob poor");
        RunUntil(() => Sprite("bob/Status/QualityIcon") == "quality-poor");
        Peer("quality bob excellent");
        RunUntil(() => Sprite("bob/Status/QualityIcon") == "quality-excellent");
        // Sprite gives null when the Image has no sprite, so the local entry is expected never to
        // get a quality icon.
        Assert.Null(Sprite("LocalPlayer(Clone)/Status/QualityIcon"));
    }

    [Fact]
    public void Clicking_a_rooms_screen_opens_its_content_url_and_E_leaves_the_interaction()
    {
        EnterFloor("alice", "ground_floor");
        // Only Place is used here, not EnterLobbyStage, because opening the screen needs the
        // avatar in the area but not the audio connection.
        Place(7, 2);

        // Application.OpenURL writes to standard output, so the URL is read from what PrintedUntil
        // captures.
        var printed = PrintedUntil("[OpenURL]", () => Click("World/Room_lobby_stage/Screen"));
        Assert.Contains("[OpenURL] https://content.example/rooms/lobby_stage", printed);
        var screen = Get<MediaRoomContentOpen>("World/Room_lobby_stage/Screen");
        Assert.True(screen.IsInteracting);

        Key("e");
        Assert.False(screen.IsInteracting);
        // Exactly one end log is expected from the single E press.
        Assert.Equal(1, CountLogs("Interaction ended with Screen_"));
    }

    [Fact]
    public void The_kick_button_of_a_players_entry_removes_that_player_from_the_room()
    {
        Peer("join bob ground_floor");
        Peer("room bob lobby_stage");
        EnterFloor("alice", "ground_floor");
        EnterLobbyStage();
        // The local player's own entry shows no kick button.
        Assert.False(IsShown(Players + "user-alice/KickButton"));

        Click(Players + "bob/KickButton");
        // The server side is checked first, then the list entry. A check on the entry alone would
        // pass before the removal had reached the server.
        RunUntil(() => FloorsHost.FindPlayer("bob", audioRoom: true) == null, because: "bob was not removed");
        RunUntil(() => !IsShown(Players + "bob"));
        Assert.Equal(new[] { "user-alice" }, InRoom("lobby_stage"));
        Assert.Empty(Errors);
    }

    // ---- rules ----

    [Fact]
    public void A_non_admins_kick_is_refused_and_the_player_stays()
    {
        // Here bob is the local user, and the test expects his kick request to fail where alice's
        // succeeded.
        Peer("join carol ground_floor");
        Peer("room carol lobby_stage");
        EnterFloor("bob", "ground_floor");
        EnterLobbyStage();

        Click(Players + "carol/KickButton");
        RunUntil(() => CountLogs("AdminHelper: Kick request failed") == 1);
        // A second of waiting gives a late removal time to happen before the test checks that none
        // did.
        RunFor(1f);
        Assert.NotNull(FloorsHost.FindPlayer("carol", audioRoom: true));
        Assert.True(IsShown(Players + "carol"));
        Assert.Equal(0, CountLogs("Kicked participant"));
    }

    [Fact]
    public void Only_the_local_avatar_joins_a_rooms_audio_and_walking_from_room_to_room_changes_rooms()
    {
        // bob walks into the area at (7, 2) on floor_1, which is meeting_room_a. Half a second of
        // triggers after his arrival must still leave the local client in no room.
        Peer("join bob floor_1");
        EnterFloor("carol", "floor_1");

        Peer("move bob 7 2");
        RunUntil(() => Near(At(Find("bob")), new Vector3(7, 0, 2)));
        RunFor(0.5f);
        Assert.Null(RoomConnection.Instance.CurrentRoomId);

        Place(7, 2);
        RunUntil(() => RoomConnection.Instance.IsConnected && RoomConnection.Instance.GetLivekitRoom().Name == "meeting_room_a");
        // Going from (7, 2) to (7, 8) passes straight from meeting_room_a to meeting_room_b.
        // Leaving the first room must empty it on the server.
        Place(7, 8);
        RunUntil(() => RoomConnection.Instance.IsConnected && RoomConnection.Instance.GetLivekitRoom().Name == "meeting_room_b");
        Assert.Empty(InRoom("meeting_room_a"));
        Assert.Equal(new[] { "user-carol" }, InRoom("meeting_room_b"));
    }

    [Fact]
    public void The_microphone_is_published_once_then_muted_and_unmuted_and_starts_off_again_in_the_next_room_visit()
    {
        EnterFloor("alice", "ground_floor");
        EnterLobbyStage();
        // A function rather than a value, so each call reads the current server list. Single also
        // asserts that alice is lobby_stage's only participant.
        var alice = new System.Func<LiveKit.Server.ParticipantSummary>(() => FloorsHost.LiveKitServer.ListParticipants("lobby_stage").Single());

        Click("Canvas/RoomUI/MicButton");
        RunUntil(() => RoomConnection.Instance.AudioHelper.IsMicrophoneEnabled);
        // Turning the microphone off and on again must not publish a second track: the test
        // expects one track and the microphone enabled.
        Click("Canvas/RoomUI/MicButton");
        Click("Canvas/RoomUI/MicButton");
        RunFor(0.5f);
        Assert.True(RoomConnection.Instance.AudioHelper.IsMicrophoneEnabled);
        Assert.Single(alice().Tracks);

        Place(0, 0);
        RunUntil(() => !RoomConnection.Instance.IsConnected);
        // A fresh visit starts with the microphone off and no track, and one click publishes
        // again.
        EnterLobbyStage();
        Assert.False(RoomConnection.Instance.AudioHelper.IsMicrophoneEnabled);
        Assert.Empty(alice().Tracks);
        Click("Canvas/RoomUI/MicButton");
        RunUntil(() => alice().Tracks.Count == 1);
    }
}
