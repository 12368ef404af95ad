// A floor's data-room jobs: entering a floor, remote movement, ping, sitting, emoji, the minimap; then the
// rules they rest on: envelope routing by type, the message subscription's drop check, PlayerFactory's
// spawn and despawn rules.
using System.Linq;
using System.Text.RegularExpressions;
using Metaverse;
using UnityEngine;
using Xunit;

public class FloorWorldTests : FloorWorldTest
{
    [Fact]
    public void Entering_a_floor_spawns_the_local_avatar_from_the_server_with_the_players_there_and_joiners_and_leavers()
    {
        Peer("join bob ground_floor");
        EnterFloor("alice", "ground_floor");

        var sent = Logs.Select(l => l.message).Where(m => m.StartsWith("GameConnection: Sent data")).ToList();
        // The WorldStateRequest must be sent before the PlayerJoin. FindIndex gives -1 for a
        // missing message, so this test only passes when the request is actually present.
        Assert.True(sent.FindIndex(m => m.Contains("'WorldStateRequest'")) < sent.FindIndex(m => m.Contains("'PlayerJoin'")));
        Assert.Equal("user-alice", LocalCharacter.Instance.Participant.Identity);
        // bob holds the server's first spawn slot, so alice stands in the second one
        Assert.True(Near(At(LocalCharacter.Instance.gameObject), new Vector3(1.5f, 0, 0)));
        Assert.Equal("bob", Get<RemoteCharacter>("bob").Participant.Identity);

        // carol joins with no floor argument and still appears, then leaves. The extra frame after
        // her object is gone lets the check see whether her tag went too.
        Peer("join carol");
        RunUntil(() => IsShown("carol"));
        Peer("leave carol");
        RunUntil(() => Engine.Find("carol") == null);
        Engine.Frame();
        Assert.Equal(new[] { "bob", "user-alice" }, Object.FindObjectsOfType<EmojiTag>().Select(t => t.Participant.Identity).OrderBy(i => i));
    }

    [Fact]
    public void A_peers_player_state_moves_its_avatar()
    {
        Peer("join bob ground_floor");
        EnterFloor("alice", "ground_floor");

        // The move command gives x, z and a yaw in degrees. The yaw is checked to one decimal
        // place.
        Peer("move bob 3 -2 90");
        RunUntil(() => Near(At(Find("bob")), new Vector3(3, 0, -2)));
        Assert.Equal(90f, Find("bob").transform.eulerAngles.y, 1);
    }

    [Fact]
    public void Every_five_seconds_a_ping_goes_out_and_the_pongs_delay_is_kept()
    {
        EnterFloor("alice", "ground_floor");
        var delays = new System.Collections.Generic.List<int>();
        FloorConnection.Instance.OnPingUpdated += delays.Add;
        int before = CountLogs("Sent data of type='Ping'");

        // 10.5 seconds can hold two or three five-second ticks, depending on where the timer
        // stands when counting begins; for example, ticks at 0.2, 5.2 and 10.2 give three.
        RunFor(10.5f);
        Assert.InRange(CountLogs("Sent data of type='Ping'") - before, 2, 3);
        RunUntil(() => delays.Count >= 2);
        Assert.All(delays, d => Assert.True(d >= 0));
        // PingDelayMs must hold the newest delay reported through OnPingUpdated.
        Assert.Equal(delays.Last(), FloorConnection.Instance.PingDelayMs);
    }

    [Fact]
    public void A_chair_within_reach_seats_the_avatar_E_stands_it_up_and_a_far_chair_refuses()
    {
        EnterFloor("alice", "ground_floor");

        // Chair_2 lies out of reach. The refusal is logged once, and no PlayerSit is sent.
        Click("World/Chair_2");
        RunFor(0.5f);
        Assert.Equal(1, CountLogs("Interação recusada: Muito longe."));
        Assert.Equal(0, CountLogs("type='PlayerSit'"));

        Click("World/Chair_1");
        RunUntil(() => LocalCharacter.Instance.IsSitting);
        // Sitting puts the avatar at the chair's SitPoint, turned to a yaw of 180 degrees.
        Assert.True(Near(At(LocalCharacter.Instance.gameObject), At(Find("World/Chair_1/SitPoint"))));
        Assert.Equal(180f, LocalCharacter.Instance.transform.eulerAngles.y, 1);

        Key("e");
        RunUntil(() => !LocalCharacter.Instance.IsSitting);
        // Over the whole test only one PlayerMove is logged, and the avatar ends at the chair's
        // StandPoint.
        Assert.Equal(1, CountLogs("Sent data of type='PlayerMove'"));
        Assert.True(Near(At(LocalCharacter.Instance.gameObject), At(Find("World/Chair_1/StandPoint"))));
    }

    [Fact]
    public void Picked_emoji_show_on_the_players_tags_temporary_ones_clear_fixed_ones_stay_until_cleared()
    {
        Peer("join bob ground_floor");
        EnterFloor("alice", "ground_floor");

        Click("Canvas/Emoji/OpenButton");
        // Picking closes the window. A temporary emoji shows on alice's tag, then has to clear by
        // itself.
        Command("pick Canvas/Emoji/Window 😂");
        RunUntil(() => EmojiOf("user-alice") == "😂");
        Assert.False(IsShown("Canvas/Emoji/Window"));
        RunUntil(() => EmojiOf("user-alice") == "", 10f, "the temporary emoji was not cleared");

        Click("Canvas/Emoji/OpenButton");
        // With the fixed button selected, the emoji must still show after seven seconds, until
        // ClearButton removes it.
        Click("Canvas/Emoji/Window/FixedButton");
        Assert.Equal("fixed-selected", Sprite("Canvas/Emoji/Window/FixedButton"));
        Command("pick Canvas/Emoji/Window 😇");
        RunFor(7f);
        Assert.Equal("😇", EmojiOf("user-alice"));

        Click("Canvas/Emoji/OpenButton");
        Click("Canvas/Emoji/Window/ClearButton");
        RunUntil(() => EmojiOf("user-alice") == "");

        // A peer's emoji shows on that peer's tag only; alice's stays empty.
        Peer("emoji bob 😎");
        RunUntil(() => EmojiOf("bob") == "😎");
        Assert.Equal("", EmojiOf("user-alice"));
    }

    [Fact]
    public void An_emoji_tag_with_no_auto_look_shows_its_players_emoji_and_goes_when_the_player_leaves()
    {
        EnterFloor("alice", "ground_floor");
        // Reflection sets autoLook to null on the private tag prefab. Tags made after this, such
        // as bob's, have no auto look; alice's tag was already made.
        var prefab = typeof(EmojiTagFactory).GetField("emojiTagPrefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        ((EmojiTag)prefab.GetValue(Get<EmojiTagFactory>("EmojiTagFactory"))).Set("autoLook", null);

        Peer("join bob ground_floor");
        RunUntil(() => IsShown("bob"));
        Peer("emoji bob 😎");
        RunUntil(() => EmojiOf("bob") == "😎");
        Peer("leave bob");
        RunUntil(() => Engine.Find("bob") == null);
        Engine.Frame();
        // Only alice's tag may remain, and nothing may be logged as an error while bob's tag goes.
        Assert.Single(Object.FindObjectsOfType<EmojiTag>());
        Assert.Empty(Errors);
    }

    /// <summary>
    /// Reads the minimap's description and returns "at (x, y)", with " hidden" after it when shown
    /// so. A missing marker gives "".
    /// </summary>
    private static string Marker(string owner) =>
        Regex.Match(HostCommands.Show("Canvas/Minimap"), $@"marker of {Regex.Escape(owner)} (at \([^)]*\)( hidden)?)").Groups[1].Value;

    [Fact]
    public void Minimap_markers_follow_the_local_avatar_and_the_objects_of_the_map()
    {
        Peer("join bob ground_floor");
        EnterFloor("alice", "ground_floor");
        RunFor(0.1f);

        // ten map units a metre, around the local avatar at (1.5, 0)
        Assert.Equal("at (0, 0)", Marker("LocalPlayer(Clone)"));
        // Chair_1 at (-2, 0.5) minus alice at (1.5, 0) is (-3.5, 0.5) metres, giving (-35, 5). bob
        // in the first spawn slot at x 0 gives (-15, 0).
        Assert.Equal("at (-35, 5)", Marker("Chair_1"));
        Assert.Equal("at (-15, 0)", Marker("bob"));

        // With alice at (-2, -3), Chair_1 is (0, 3.5) metres away, giving (0, 35). bob moved to
        // (2, -3) is 4 metres off in x, giving (40, 0).
        Command("place -2 -3");
        RunFor(0.1f);
        Assert.Equal("at (0, 0)", Marker("LocalPlayer(Clone)"));
        Assert.Equal("at (0, 35)", Marker("Chair_1"));
        Peer("move bob 2 -3");
        RunUntil(() => Marker("bob") == "at (40, 0)");

        Command("place 9 -3");
        RunFor(0.1f);
        // From alice at (9, -3), Chair_2 at (-5, 0.5) is 14 metres away in x and is drawn hidden.
        Assert.Equal("at (-140, 35) hidden", Marker("Chair_2"));
    }

    // ---- rules ----

    [Fact]
    public void Envelopes_go_to_every_subscriber_of_their_type_and_an_unknown_type_only_warns()
    {
        Peer("join bob ground_floor");
        EnterFloor("alice", "ground_floor");

        // A type no one subscribes to must give exactly one warning.
        SendToClient("bob", "Mystery", new Empty(), Now);
        RunUntil(() => CountLogs("No handler for message type='Mystery'") == 1);

        // PlayerFactory and bob's emoji tag both take PlayerState
        SendToClient("bob", "PlayerState", new PlayerState { Id = "bob", X = 4, Z = 1, Status = PlayerStatus.Idle, Emoji = "🙂" }, Now);
        // One envelope must reach both subscribers: bob's emoji and his position both change, and
        // no error is logged.
        RunUntil(() => EmojiOf("bob") == "🙂" && Near(At(Find("bob")), new Vector3(4, 0, 1)));
        Assert.Empty(Errors);
    }

    [Fact]
    public void A_player_state_older_than_the_last_kept_one_of_that_player_is_dropped_other_players_are_not_held_back()
    {
        Peer("join bob ground_floor");
        Peer("join carol ground_floor");
        EnterFloor("alice", "ground_floor");
        // A minute ahead of the clock, so later envelopes stamped before it count as older.
        var newest = Now + 60_000;

        SendToClient("bob", "PlayerState", new PlayerState { Id = "bob", X = 4, Emoji = "🙂" }, newest);
        RunUntil(() => EmojiOf("bob") == "🙂");
        SendToClient("bob", "PlayerState", new PlayerState { Id = "bob", X = -4, Emoji = "😡" }, newest - 1);
        // Both older envelopes come from bob, but the one about carol applies. The age check
        // therefore goes by the state's player Id, not by the sender.
        SendToClient("bob", "PlayerState", new PlayerState { Id = "carol", X = -4, Emoji = "😡" }, newest - 1);
        RunUntil(() => EmojiOf("carol") == "😡");
        // Two seconds give the dropped state time to show if it were applied: bob must keep 🙂 and
        // x 4.
        RunFor(2f);

        Assert.Equal("🙂", EmojiOf("bob"));
        Assert.True(Near(At(Find("bob")), new Vector3(4, 0, 0)));
        Assert.NotEqual(0, CountLogs("Dropping message of type='PlayerState'"));
    }

    [Fact]
    public void The_local_avatar_spawns_once_from_its_first_state_unknown_players_are_ignored_and_a_leaver_comes_back_fresh()
    {
        // Login is called directly, not through EnterFloor, so the test can check that connecting
        // alone spawns no avatar before the first state arrives.
        Login("alice", "alice-pass", "ground_floor");
        RunUntil(() => CountLogs("Connected to Floor ground_floor.") == 1);
        Engine.Frame();
        Assert.False(LocalCharacter.Instance, "spawned on connect, before any state");
        RunUntil(() => LocalCharacter.Instance);
        Click("Canvas/Emoji/OpenButton");
        Command("pick Canvas/Emoji/Window 🙂");
        RunUntil(() => EmojiOf("user-alice") == "🙂");
        // Picking an emoji produces further local states, yet there must still be just one
        // LocalCharacter.
        Assert.Single(Object.FindObjectsOfType<LocalCharacter>());

        Peer("join bob");
        RunUntil(() => IsShown("bob"));
        // The state for the unknown Id "ghost" must spawn nothing, so only alice and bob count as
        // characters.
        SendToClient("bob", "PlayerState", new PlayerState { Id = "ghost", X = 2 }, Now);
        SendToClient("bob", "PlayerState", new PlayerState { Id = "bob", X = 4 }, Now + 60_000);
        RunUntil(() => Near(At(Find("bob")), new Vector3(4, 0, 0)));
        Assert.Equal(2, Object.FindObjectsOfType<CharacterBase>().Length);

        // the leaver's avatar and tag go, and so does the newest time kept for it, so its new states count
        Peer("leave bob");
        RunUntil(() => Engine.Find("bob") == null);
        Engine.Frame();
        Assert.Single(Object.FindObjectsOfType<EmojiTag>());
        Peer("join bob");
        // bob's last kept time was a minute ahead of the clock. This move must land after he
        // rejoins, and it must leave no error.
        Peer("move bob 2 2");
        RunUntil(() => IsShown("bob") && Near(At(Find("bob")), new Vector3(2, 0, 2)));
        Assert.Empty(Errors);
    }
}
