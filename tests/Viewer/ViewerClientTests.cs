// The viewer's main scene and sub-scenes: boot to the title through the splash, the auto-enter toggle,
// the quit dialog, entering without server info, toast and progress circle, and the rules they rest on
// (view visual statuses, the sub-scene loop's hand-over, the message box result per button).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using TMPro;
using Telbenix.Client;
using Telbenix.Root;
using UnityEngine;
using Xunit;
using Status = Telbenix.Core.ViewObjectBase.VisualStatus;

public class ViewerClientTests : ViewerTest
{
    /// <summary>
    /// Path prefixes for the splash and main scene canvases, joined with child names when looking
    /// up views.
    /// </summary>
    private const string Splash = "SplashScene/Canvas/";
    private const string Main = "MainScene/Canvas/";

    [Fact]
    public void Boot_runs_the_splash_background_then_logo_for_a_second_then_shows_the_title_with_the_version()
    {
        StartViewer();
        // Watchers are attached as soon as each view exists, so their status records begin early
        // in boot.
        var transition = Watch(WaitForView<ClientSceneTransitionMainSceneViewObject>(Main + "SceneTransition"));
        var background = Watch(WaitForView<ClientBackgroundSplashScreenSubSceneViewObject>(Splash + "Background"));
        var logo = Watch(WaitForView<ClientLogoSplashScreenSubSceneViewObject>(Splash + "Logo"));

        RunUntil(() => IsShown(Title));

        // The optional after argument skips earlier entries, because the overlay shows and hides
        // more than once during boot.
        float When(List<(Status status, float time)> seen, Status status, float after = 0f) => seen.First(s => s.status == status && s.time >= after).time;
        var overlayUp = When(transition, Status.SHOWN);
        // The splash background is up before the overlay hides, and the overlay is fully hidden
        // before the logo starts showing.
        Assert.True(When(background, Status.SHOWN) <= When(transition, Status.HIDING, overlayUp));
        Assert.True(When(transition, Status.HIDDEN, overlayUp) <= When(logo, Status.SHOWING));
        // The overlay comes back between 0.99 and 1.2 seconds after the logo is shown, so the logo
        // stays up for about a second.
        Assert.InRange(When(transition, Status.SHOWING, When(logo, Status.SHOWN)) - When(logo, Status.SHOWN), 0.99f, 1.2f);
        // The splash scene is unloaded once the title is up.
        Assert.Null(Engine.Find("SplashScene"));
        Assert.Equal("V" + Application.version, Get<TMP_Text>(Title + "/Version").text);
        // One view camera serves as the world camera of both the work and main canvases.
        var viewCamera = Get<ClientViewCameraObject>("MainScene/Cameras/ViewCamera").CurrentCamera;
        Assert.NotNull(viewCamera);
        Assert.Same(viewCamera, Get<Canvas>("WorkScene/Canvas").worldCamera);
        Assert.Same(viewCamera, Get<Canvas>("MainScene/Canvas").worldCamera);
        RunUntil(() => transition.Last().status == Status.HIDDEN, because: "the overlay did not lift");
        // Without auto-enter the boot stops at the title and the lobby stays hidden.
        Assert.False(IsShown("WorkScene/Canvas/Lobby"));
    }

    [Fact]
    public void Auto_enter_toggle_saves_at_once_and_the_next_start_asks_for_the_lobby()
    {
        BootToTitle();
        // The saved file changes on the toggle click itself, with no separate save step.
        var before = File.ReadAllText(SavedDataFile);
        Click(Title + "/AutoEnterToggle");
        Assert.NotEqual(before, File.ReadAllText(SavedDataFile));

        StartViewer();
        var lobby = Watch(WaitForView<ClientLobbyVRViewerWorkSubSceneViewObject>("WorkScene/Canvas/Lobby"));
        var title = Watch(Get<ClientTitleVRViewerWorkSubSceneViewObject>(Title));
        RunUntil(() => lobby.Any(s => s.status == Status.SHOWING));
        // The title's recorded entries, taken up to the lobby's first SHOWING entry, must contain
        // no SHOWING.
        Assert.DoesNotContain(title.TakeWhile(s => s != lobby.First(l => l.status == Status.SHOWING)), s => s.status == Status.SHOWING);
    }

    [Fact]
    public void Quit_button_opens_the_quit_dialog_whose_cancel_and_close_hide_it_and_quit_quits()
    {
        BootToTitle();
        // Cancel and Close both hide the dialog without requesting a quit.
        foreach (var button in new[] { "CancelButton", "CloseButton" })
        {
            Click(Title + "/QuitButton");
            Assert.True(IsShown(Main + "Quit"));
            Click(Main + "Quit/" + button);
            Assert.False(IsShown(Main + "Quit"), button + " did not hide the dialog");
            Assert.False(Engine.QuitRequested);
        }

        Click(Title + "/QuitButton");
        Click(Main + "Quit/QuitButton");
        RunUntil(() => Engine.QuitRequested);
    }

    [Fact]
    public void Enter_with_no_server_info_opens_the_not_set_up_message_box_and_cancel_closes_it()
    {
        BootToTitle();
        Click(Title + "/EnterButton");
        RunUntil(() => IsShown(Main + "MessageBox"));

        // The texts are checked in English, and the two-button layout is used with the one-button
        // layout hidden.
        Assert.Equal("The server information is not set up.", Get<TMP_Text>(Main + "MessageBox/Message").text);
        Assert.Equal("Cancel", Get<TMP_Text>(Main + "MessageBox/TwoButton/CancelButton/Text").text);
        Assert.Equal("Set up server", Get<TMP_Text>(Main + "MessageBox/TwoButton/ActionButton/Text").text);
        Assert.False(IsShown(Main + "MessageBox/OneButton"));

        // Cancel closes the box, does not open the server options and leaves the title up.
        Click(Main + "MessageBox/TwoButton/CancelButton");
        Assert.False(IsShown(Main + "MessageBox"));
        Assert.False(IsShown("WorkScene/Canvas/ServerOption"));
        Assert.True(IsShown(Title));
    }

    [Fact]
    public void Progress_circle_shows_while_the_title_checks_the_version_and_the_toast_shows_the_lobby_fallback_for_two_seconds()
    {
        BootToTitle();
        // Auto-enter is saved as on, so the next start tries the lobby with no server info and
        // falls back to the title with a toast.
        SavedData.GetSavedData().autoEnter = true;
        SavedData.SaveSavedData();

        StartViewer();
        var circle = Watch(WaitForView<ClientCircleProgressMainSceneViewObject>(Main + "CircleProgress"));
        RunUntil(() => IsShown(Main + "Toast"));
        Assert.Equal("The server information is not set up.", Get<TMP_Text>(Main + "Toast/Message").text);
        Assert.True(IsShown(Title));
        // The toast stays up for about two seconds, measured between 1.9 and 2.5 seconds to allow
        // for frame steps.
        var shownAt = Time.time;
        RunUntil(() => !IsShown(Main + "Toast"));
        Assert.InRange(Time.time - shownAt, 1.9f, 2.5f);
        // Hiding the toast also clears its message text.
        Assert.Equal("", Get<TMP_Text>(Main + "Toast/Message").text);

        RunUntil(() => circle.Last().status == Status.HIDDEN && !IsShown(Main + "CircleProgress"));
        // The circle must have reached SHOWN at least once before it ends hidden.
        Assert.Contains(Status.SHOWN, circle.Select(s => s.status));
    }

    [Fact]
    public void View_statuses_move_through_showing_to_shown_and_hiding_to_hidden_a_clip_taking_its_length()
    {
        StartViewer();
        var background = WaitForView<ClientBackgroundSplashScreenSubSceneViewObject>(Splash + "Background");
        var seen = Watch(background);
        // Watch records the current status first, so right after the start there is a single
        // HIDDEN entry.
        Assert.Equal(Status.HIDDEN, seen.Single().status);
        RunUntil(() => seen.Count >= 3);
        Assert.Equal(new[] { Status.HIDDEN, Status.SHOWING, Status.SHOWN }, seen.Select(s => s.status));
        // SHOWING lasts the clip's length, with up to 0.2 seconds allowed for frame steps.
        Assert.InRange(seen[2].time - seen[1].time, Viewer.SplashClipLength, Viewer.SplashClipLength + 0.2f);
        RunUntil(() => seen.Count >= 5);
        Assert.Equal(new[] { Status.HIDING, Status.HIDDEN }, seen.Skip(3).Select(s => s.status));
        // HIDING and HIDDEN share one timestamp, so this view hides with no transition.
        Assert.Equal(seen[3].time, seen[4].time);
        RunUntil(() => IsShown(Title));
        // Once the splash scene is gone its view's status stream is null.
        Assert.Null(background.CurrentVisualStatus);

        var quit = Get<ClientQuitMainSceneViewObject>(Main + "Quit");
        var group = quit.RootCanvasGroup;
        seen = Watch(quit);
        Click(Title + "/QuitButton");
        // The quit dialog has no transition: clicking shows it at once, active with alpha 1, and
        // Cancel hides it at once, inactive with alpha 0.
        Assert.True(group.gameObject.activeSelf && group.alpha == 1f);
        Click(Main + "Quit/CancelButton");
        Assert.False(group.gameObject.activeSelf || group.alpha != 0f);
        Assert.Equal(new[] { Status.HIDDEN, Status.SHOWING, Status.SHOWN, Status.HIDING, Status.HIDDEN }, seen.Select(s => s.status));
    }

    [Fact]
    public void Sub_scenes_hand_over_through_one_shared_info_and_the_main_scene_loops_splash_and_work()
    {
        StartViewer();
        RunUntil(() => Engine.Find("SplashScene") != null);
        var main = Get<ClientVRViewerMainScene>("MainScene");
        var splash = Get<ClientVRViewerSplashScreenSubScene>("SplashScene");
        var splashInfo = splash.ClientSubSceneInfo;
        // The splash sub-scene's info is one shared instance: the scene scope resolves the same
        // object, and the main scene holds it as its loaded info.
        Assert.Same(splashInfo, Scope("SplashScene").Resolve<ClientSubSceneInfo>());
        Assert.Same(splashInfo, LoadedInfo(main));
        Assert.Equal(Viewer.SplashSceneKey, splashInfo.currentSubSceneAddressablePath);
        // The install entry for the splash scene was already taken when the scope was built, so a
        // second unregister finds nothing.
        Assert.False(ClientSubSceneDataInstaller.UnregisterInstallData(Find("SplashScene").scene, out _), "the info was not consumed");

        RunUntil(() => IsShown(Title));
        // When the splash finishes, its info is marked finished and points to the work scene as
        // next.
        Assert.True(splashInfo.isFinished);
        Assert.Equal(Viewer.WorkSceneKey, splashInfo.nextSubSceneAddressablePath);
        var work = Get<ClientVRViewerWorkSubScene>("WorkScene");
        // The work scene gets a new info object, which the main scene now holds as its loaded
        // info.
        Assert.NotSame(splashInfo, work.ClientSubSceneInfo);
        Assert.Same(work.ClientSubSceneInfo, LoadedInfo(main));
        Assert.False(work.ClientSubSceneInfo.isFinished);
        // Calling Finish directly on the work sub-scene throws SubSceneFinishedException.
        Assert.Throws<SubSceneFinishedException>(() => work.Finish());

        // Pointing the work scene back to the splash unloads work, runs the splash again and ends
        // back in work, so the main scene loops the two.
        work.ChangeNextSubScene(Viewer.SplashSceneKey);
        RunUntil(() => Engine.Find("SplashScene") != null && Engine.Find("WorkScene") == null);
        RunUntil(() => IsShown(Title));
        Assert.Equal(Viewer.WorkSceneKey, LoadedInfo(main).currentSubSceneAddressablePath);
    }

    [Fact]
    public void Message_box_reports_the_button_pressed_and_a_superseded_box_reports_cancel()
    {
        BootToTitle();
        var box = Get<ClientMessageBoxMainSceneViewObject>(Main + "MessageBox");
        var results = new List<ClientMessageBoxMainSceneViewObject.Result>();
        // Forget discards the returned task; results arrive only through the callback.
        void ShowTwo() => box.ShowTwoButton("NOT_SETUP_SERVER_INFO", "BTN_CANCEL", "BTN_SETUP_SERVER_INFO", results.Add).Forget();

        // Each button has its own result: Cancel gives CANCEL, Action gives ACTION and Close gives
        // CLOSE, and each click closes the box.
        foreach (var (button, result) in new[]
                 {
                     ("TwoButton/CancelButton", ClientMessageBoxMainSceneViewObject.Result.CANCEL),
                     ("TwoButton/ActionButton", ClientMessageBoxMainSceneViewObject.Result.ACTION),
                     ("CloseButton", ClientMessageBoxMainSceneViewObject.Result.CLOSE)
                 })
        {
            results.Clear();
            ShowTwo();
            RunUntil(() => IsShown(Main + "MessageBox"));
            Click(Main + "MessageBox/" + button);
            RunUntil(() => results.Count > 0);
            Assert.Equal(new[] { result }, results);
            Assert.False(IsShown(Main + "MessageBox"));
        }

        results.Clear();
        box.ShowOneButton("NEW_VERSION_AVAILABLE", "BTN_DOWNLOAD", results.Add).Forget();
        RunUntil(() => IsShown(Main + "MessageBox/OneButton"));
        Assert.False(IsShown(Main + "MessageBox/TwoButton"));
        Assert.Equal("Download", Get<TMP_Text>(Main + "MessageBox/OneButton/ActionButton/Text").text);
        var later = new List<ClientMessageBoxMainSceneViewObject.Result>();
        // Opening a two-button box while the one-button box is up ends the first one with CANCEL
        // before the new box appears.
        box.ShowTwoButton("NOT_SETUP_SERVER_INFO", "BTN_CANCEL", "BTN_SETUP_SERVER_INFO", later.Add).Forget();
        RunUntil(() => IsShown(Main + "MessageBox/TwoButton"));
        Assert.Equal(new[] { ClientMessageBoxMainSceneViewObject.Result.CANCEL }, results);
        Click(Main + "MessageBox/TwoButton/ActionButton");
        RunUntil(() => later.Count > 0);
        Assert.Equal(new[] { ClientMessageBoxMainSceneViewObject.Result.ACTION }, later);
        // The first callback fired only once, and the later box reported its own ACTION.
        Assert.Single(results);
    }

    /// <summary>
    /// Reads the main scene's private loaded sub-scene info through reflection, because the field
    /// is not public.
    /// </summary>
    private static ClientSubSceneInfo LoadedInfo(ClientVRViewerMainScene main)
        => (ClientSubSceneInfo)typeof(ClientMainSceneBase).GetField("_loadedSubSceneInfo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
}
