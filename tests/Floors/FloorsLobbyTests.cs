// The lobby and the elevators: the floor list, the ride to a floor, the doors, the 5-tap reset.
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Enters the lobby by logging in on ground_floor and riding the elevator down. It then asserts on
/// three things: the floor buttons' labels, the elevator doors' local x positions and the active
/// scene. The doors sit at ±0.75 when closed and ±2.25 when open. The reset button's tap counting
/// is driven with timed clicks.
/// </summary>
public class FloorsLobbyTests : FloorsTest
{
    /// <summary>
    /// Every test user's password is the name followed by "-pass", and each user used here lands on
    /// ground_floor first.
    /// </summary>
    private void EnterLobbyAs(string user)
    {
        Login(user, user + "-pass", "ground_floor");
        RideElevatorToLobby();
    }

    /// <summary>
    /// Uses Engine.Find instead of the Find helper, so a missing door gives a
    /// NullReferenceException rather than the helper's message.
    /// </summary>
    private static float DoorX(string path) => Engine.Find(path).transform.localPosition.x;

    [Fact]
    public void The_lobby_lists_the_allowed_floors_and_a_chosen_floor_loads_after_the_doors_open()
    {
        EnterLobbyAs("bob");
        RunUntil(() => FloorButtons().Length > 0, because: "no floor buttons");
        // Only allowed floors get buttons: bob's third floor is not allowed, so two of his three
        // floors are listed.
        Assert.Equal(new[] { "Ground Floor", "First Floor" }, FloorButtons());

        // The second button, "First Floor", leads to floor_1. After 1.5 s the lobby is still
        // active with the doors fully open, and the floor loads only after that.
        Click("Canvas/FloorsPanel/Content/FloorButton (1)");
        RunFor(1.5f);
        Assert.Equal(FloorsHost.LobbyScene, ActiveScene);
        Assert.Equal(-2.25f, DoorX("Elevator/LeftDoor"), 3);
        Assert.Equal(2.25f, DoorX("Elevator/RightDoor"), 3);
        RunUntil(() => ActiveScene == "floor_1", because: "the chosen floor did not load");
    }

    [Fact]
    public void A_failed_fetch_clears_the_floor_list()
    {
        EnterLobbyAs("alice");
        RunUntil(() => FloorButtons().Length == 3, because: "alice's floors were not listed");
        // Logging out drops the token, so the fetch started next is refused and the list must
        // empty.
        Command("logout");
        var fetch = Get<LobbyGet>("LobbyGet").FetchFloors();
        RunUntil(() => fetch.IsCompleted && FloorButtons().Length == 0, because: "the list was not cleared");
        Assert.False(fetch.Result.IsSuccess);
    }

    [Fact]
    public void Elevator_doors_open_and_close_and_the_floor_elevator_switches_to_the_lobby()
    {
        Login("alice", "alice-pass", "ground_floor");
        // Repeats RideElevatorToLobby's setup inline so the doors can be checked before the lobby
        // loads.
        if (!LocalCharacter.Instance) new GameObject("LocalPlayer", typeof(LocalCharacter));
        if (!Object.FindAnyObjectByType<LocalInteractor>()) LocalCharacter.Instance.gameObject.AddComponent<LocalInteractor>();
        LocalCharacter.Instance.transform.position = Vector3.zero;

        Click("World/Elevator/CallButton");
        RunFor(0.5f);
        Assert.Equal("ground_floor", ActiveScene);
        // Half a second after the call, the floor scene is still active and the left door is
        // between closed (-0.75) and open (-2.25).
        Assert.InRange(DoorX("World/Elevator/LeftDoor"), -2.2f, -0.8f);
        RunUntil(() => ActiveScene == FloorsHost.LobbyScene, because: "the scene switcher did not load the lobby");
        Engine.Frame();

        // The doors button toggles: the first click opens the doors and the second closes them
        // again.
        Click("Canvas/DoorsButton");
        RunFor(1.5f);
        Assert.Equal(-2.25f, DoorX("Elevator/LeftDoor"), 3);
        Click("Canvas/DoorsButton");
        RunFor(1.5f);
        Assert.Equal(-0.75f, DoorX("Elevator/LeftDoor"), 3);
        Assert.Equal(0.75f, DoorX("Elevator/RightDoor"), 3);
    }

    [Fact]
    public void Five_quick_taps_on_the_reset_button_reload_the_lobby()
    {
        EnterLobbyAs("bob");
        var canvas = Find("Canvas");
        // Each click runs one frame, so the five taps land well within a second of each other.
        for (int i = 0; i < 5; i++) Click("Canvas/ResetButton");
        // The old canvas reference turns false once Unity destroys it. A new canvas found by path
        // then shows that the scene reloaded.
        RunUntil(() => !canvas && Engine.Find("Canvas") != null, because: "the lobby was not reloaded");
        Assert.Equal(FloorsHost.LobbyScene, ActiveScene);
    }

    [Fact]
    public void Taps_count_while_each_follows_the_last_within_a_second_and_a_slow_tap_starts_a_new_count()
    {
        EnterLobbyAs("bob");
        var canvas = Find("Canvas");
        void Taps(int n, float apart)
        {
            for (int i = 0; i < n; i++) { Click("Canvas/ResetButton"); RunFor(apart); }
        }

        // With taps 1.4 s apart, each tap starts a new count. Four quick taps reach only four, and
        // the 1.5 s pause then resets the count.
        Taps(5, 1.4f);
        Taps(4, 0.1f);
        RunFor(1.5f);
        Taps(1, 0.1f);
        Assert.True(canvas, "slow taps reloaded the scene");

        Taps(4, 0.6f);
        RunUntil(() => !canvas, because: "five taps 0.6 s apart (3 s in all) did not reload the scene");
    }
}
