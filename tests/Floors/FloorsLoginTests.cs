// The login scene's jobs: log in, remember me, the session kept over a restart, log out, Tab navigation.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives the login scene as a user would, with typing, keys and clicks, then checks the
/// AuthManager singleton's token and LoginData. It also checks the PlayerPrefs keys auth_token and
/// login_data, which let a session survive a restart and are cleared by logout. The last test
/// covers Tab moving the selection between the two input fields.
/// </summary>
public class FloorsLoginTests : FloorsTest
{
    /// <summary>
    /// Returns the field's sprite name, which is "TextfieldDenied" for a marked field and
    /// "Textfield" otherwise.
    /// </summary>
    private string DeniedOrNot(string path) => Get<Image>(path).sprite.name;


    [Fact]
    public void Enter_logs_in_stores_the_session_and_loads_the_first_allowed_floor()
    {
        Type("Canvas/Username", "carol");
        Type("Canvas/Password", "carol-pass");
        // Pressing Enter submits just as the login button does.
        Key("enter");
        RunUntil(() => ActiveScene == "floor_1", because: "carol's only floor did not load");

        var auth = LazySingleton<AuthManager>.Instance;
        Assert.False(string.IsNullOrEmpty(auth.HttpRequest.Token));
        // Both the live token and the saved one must match.
        Assert.Equal(auth.HttpRequest.Token, Pref("auth_token"));
        Assert.Contains("\"Carol\"", Pref("login_data"));
        Assert.Equal("Carol", auth.LoginData.data.name);
    }

    [Fact]
    public void A_user_with_no_allowed_floor_goes_to_the_next_scene()
    {
        // Dave has no allowed floor, so login goes to the lobby, and its floor list stays empty.
        Login("dave", "dave-pass", FloorsHost.LobbyScene);
        RunFor(1f);
        Assert.Empty(FloorButtons());
    }

    [Fact]
    public void An_empty_field_is_marked_and_nothing_is_sent_a_wrong_password_marks_both_and_stays()
    {
        Type("Canvas/Username", "bob");
        // Only the username is filled in, so just the password gets marked. No login attempt
        // reaches AuthManager, as the missing log line shows.
        Click("Canvas/LoginButton");
        RunFor(1f);
        Assert.Equal("Textfield", DeniedOrNot("Canvas/Username"));
        Assert.Equal("TextfieldDenied", DeniedOrNot("Canvas/Password"));
        Assert.DoesNotContain(Logs, l => l.message.StartsWith("AuthManager received login attempt"));

        Type("Canvas/Password", "wrong");
        Click("Canvas/LoginButton");
        // The failure is only visible in the log. One more frame lets both fields show their
        // denied sprite.
        RunUntil(() => Logs.Any(l => l.message.StartsWith("Login failed")));
        Engine.Frame();
        Assert.Equal("TextfieldDenied", DeniedOrNot("Canvas/Username"));
        Assert.Equal("TextfieldDenied", DeniedOrNot("Canvas/Password"));
        Assert.Equal(FloorsHost.LoginScene, ActiveScene);
        // PlayerPrefs.GetString with a null default returns null when no token was ever saved.
        Assert.Null(Pref("auth_token"));
    }

    [Fact]
    public void Remember_me_fills_the_name_on_the_next_start_and_unticked_forgets_it()
    {
        // The toggle starts unticked, so this click ticks it before logging in.
        Click("Canvas/RememberMe");
        Login("alice", "alice-pass", "ground_floor");
        Command("restart");
        Assert.Equal("alice", Get<TMPro.TMP_InputField>("Canvas/Username").text);
        Assert.True(Get<Toggle>("Canvas/RememberMe").isOn);

        // Clicking again unticks it, so the next restart leaves the name empty.
        Click("Canvas/RememberMe");
        Login("alice", "alice-pass", "ground_floor");
        Command("restart");
        Assert.Equal("", Get<TMPro.TMP_InputField>("Canvas/Username").text);
        Assert.False(Get<Toggle>("Canvas/RememberMe").isOn);
    }

    [Fact]
    public void A_restart_keeps_the_session_and_sends_its_token_with_the_next_request()
    {
        Login("bob", "bob-pass", "ground_floor");
        // The token is captured before the restart, to compare it with the one restored
        // afterwards.
        var token = LazySingleton<AuthManager>.Instance.HttpRequest.Token;
        Command("restart");

        var auth = LazySingleton<AuthManager>.Instance;
        Assert.Equal(token, auth.HttpRequest.Token);
        Assert.Equal("Bob", auth.LoginData.data.name);
        // Loading the lobby directly skips the login scene. Bob's two floors can therefore only be
        // fetched with the token restored from PlayerPrefs.
        UnityEngine.SceneManagement.SceneManager.LoadScene(FloorsHost.LobbyScene);
        RunUntil(() => ActiveScene == FloorsHost.LobbyScene && FloorButtons().Length == 2, because: "the lobby did not list bob's floors with the cached token");
    }

    [Fact]
    public void Logout_clears_the_token_and_the_cache()
    {
        Login("bob", "bob-pass", "ground_floor");
        Command("logout");

        var auth = LazySingleton<AuthManager>.Instance;
        Assert.Null(auth.HttpRequest.Token);
        Assert.Null(auth.LoginData);
        Assert.Null(Pref("auth_token"));
        Assert.Null(Pref("login_data"));
        // The same HttpRequest that held the token is used here, and now it is refused.
        var floors = auth.HttpRequest.GetAsync<FloorValue[]>("maps/user/floors");
        RunUntil(() => floors.IsCompleted);
        Assert.False(floors.Result.IsSuccess);
    }

    [Fact]
    public void Tab_and_shift_tab_move_between_the_two_fields()
    {
        // The username field is selected when the scene starts. With only two fields, Tab and
        // Shift+Tab both wrap around.
        GameObject Selected() => EventSystem.current.currentSelectedGameObject;
        Assert.Equal(Find("Canvas/Username"), Selected());

        Key("tab");
        Assert.Equal(Find("Canvas/Password"), Selected());
        Assert.True(Get<TMPro.TMP_InputField>("Canvas/Password").isFocused);
        Key("tab");
        Assert.Equal(Find("Canvas/Username"), Selected());
        Key("shift+tab");
        Assert.Equal(Find("Canvas/Password"), Selected());
        Key("shift+tab");
        Assert.Equal(Find("Canvas/Username"), Selected());
    }
}
