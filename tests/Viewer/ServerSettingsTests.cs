// The viewer's version check, server settings (online and offline), class-code registration and
// the way into the lobby, run through the host's viewer scenes against the backend stand-in; then the rules
// they rest on (server info validity, port checks, the backend's result codes).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TMPro;
using Telbenix.Client;
using Telbenix.Root;
using UnityEngine;
using Xunit;
using Status = Telbenix.Core.ViewObjectBase.VisualStatus;

public class ServerSettingsTests : ViewerServerTest
{
    private const string Option = Work + "ServerOption/";
    private const string Register = Work + "RegisterClassCode/";

    [Fact]
    public void A_newer_manifest_version_offers_the_patcher_whose_download_starts_it_and_quits_and_cancel_closes()
    {
        Boot();
        RunFor(1f);
        // A plain boot with no version argument leaves the message box closed for a full second,
        // so an update is offered only when the manifest version differs.
        Assert.False(IsShown(Main + "MessageBox"), "the same version offered an update");

        Boot("--manifest-version=1.2.0");
        RunUntil(() => IsShown(Main + "MessageBox"));
        // The version offer uses the single localized NEW_VERSION_AVAILABLE text, checked against
        // the localization table rather than a literal string.
        Assert.Equal(Localized("NEW_VERSION_AVAILABLE"), Get<TMP_Text>(Main + "MessageBox/Message").text);
        Click(Main + "MessageBox/TwoButton/CancelButton");
        RunUntil(() => !IsShown(Main + "MessageBox"));
        // Cancel must close the box without quitting and without starting the patcher, so neither
        // the quit flag nor the patcher log may appear.
        Assert.False(Engine.QuitRequested);
        Assert.False(File.Exists(ViewerServers.PatcherLog));

        Boot("--manifest-version=1.2.0");
        RunUntil(() => IsShown(Main + "MessageBox"));
        Click(Main + "MessageBox/TwoButton/ActionButton");
        // Pressing the action button has to request a quit before the patcher log is read.
        RunUntil(() => Engine.QuitRequested);
        // The patcher log can appear after the quit, so this polls up to 100 times at 50 ms, about
        // five seconds, before reading it.
        for (var i = 0; i < 100 && !File.Exists(ViewerServers.PatcherLog); i++) Thread.Sleep(50);
        var lines = File.ReadAllLines(ViewerServers.PatcherLog);
        // The first log line records the working directory the patcher was started in, which must
        // be the engine's data root.
        Assert.Equal("cwd " + Engine.DataRoot, lines[0]);
        // The one line starting with "arg " carries Base64 of UTF-8 JSON; Substring(4) drops the
        // "arg " prefix before decoding and parsing.
        var version = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(lines.Single(l => l.StartsWith("arg ")).Substring(4))));
        Assert.Equal("1.2.0", (string)version["version"]);
        // The download file name is built from the offered version, so 1.2.0 gives
        // vr_viewer_1.2.0.zip.
        Assert.Equal("vr_viewer_1.2.0.zip", (string)version["fileName"]);
    }

    [Fact]
    public void Online_mode_is_saved_at_once_and_the_panel_shows_the_saved_codes_server_or_a_failed_toast()
    {
        Boot();
        Click(Title + "/OptionButton");
        // With no saved class code the panel's access lookup fails, shows this toast and leaves
        // the server address blank.
        WaitForToast("FAILED_GET_APP_ACCESS_INFO");
        Assert.Equal("", Get<TMP_Text>(Option + "Online/ServerIp").text);

        // Each mode button switches to the other panel: OnlineButton shows the offline panel and
        // OfflineButton shows the online one.
        Click(Option + "OnlineButton");
        Assert.True(IsShown(Option + "Offline"));
        Click(Option + "OfflineButton");
        Assert.True(IsShown(Option + "Online"));
        // The code is written straight into the saved data, so reopening the panel looks it up
        // without going through registration.
        Saved.onlineInfo.classCode = "CLS101";
        SavedData.SaveSavedData();
        Click(Option + "Online/CancelButton");
        RunUntil(() => !IsShown(Option));

        Click(Title + "/OptionButton");
        // Waiting for the port text to match the room port means the lookup for the saved code has
        // finished.
        RunUntil(() => Get<TMP_Text>(Option + "Online/ServerPort").text == ViewerServers.RoomPort.ToString());
        Assert.Equal("127.0.0.1", Get<TMP_Text>(Option + "Online/ServerIp").text);
        Assert.Equal("CLS101", Get<TMP_Text>(Option + "Online/ClassCode").text);

        // Switching to offline without pressing Save and then rebooting shows that the mode is
        // written when the button is clicked.
        Click(Option + "OnlineButton");
        Boot();
        Assert.Equal(ConnectionMode.OFFLINE, Saved.connectionMode);
    }

    [Fact]
    public void Registering_a_known_code_saves_it_and_fills_the_panel_and_an_unknown_code_toasts_and_saves_nothing()
    {
        Boot();
        Click(Title + "/OptionButton");
        Click(Option + "Online/EditButton");
        RunUntil(() => IsShown(Register));

        // closed while the lookup runs: nothing is saved
        Type(Register + "ClassCodeInput", "CLS101");
        Engine.Click(Find(Register + "RegisterButton"));
        Click(Register + "CloseButton");
        // Two seconds give the abandoned lookup time to finish, and the saved code must still be
        // empty afterwards.
        RunFor(2f);
        Assert.Equal("", Saved.onlineInfo.classCode);
        Click(Option + "Online/EditButton");
        RunUntil(() => IsShown(Register));

        Type(Register + "ClassCodeInput", "NOPE99");
        Click(Register + "RegisterButton");
        WaitForToast("FAILED_REGISTER_CLASS_CODE");
        // A failed registration keeps the panel open and saves nothing.
        Assert.Equal("", Saved.onlineInfo.classCode);
        Assert.True(IsShown(Register));
        // The progress circle shown during the lookup also has to come down after a failure.
        RunUntil(() => !IsShown(Main + "CircleProgress"), because: "the progress circle stayed up");

        Type(Register + "ClassCodeInput", "CLS202");
        Click(Register + "RegisterButton");
        RunUntil(() => !IsShown(Register));
        // A successful registration closes the panel, saves the code and fills the online panel
        // with the host and port the backend returned.
        Assert.Equal("CLS202", Saved.onlineInfo.classCode);
        RunUntil(() => Get<TMP_Text>(Option + "Online/ClassCode").text == "CLS202");
        Assert.Equal("127.0.0.1", Get<TMP_Text>(Option + "Online/ServerIp").text);
        Assert.Equal(ViewerServers.RoomPort.ToString(), Get<TMP_Text>(Option + "Online/ServerPort").text);
    }

    [Fact]
    public void Saving_online_refuses_a_code_not_of_six_characters_and_saves_a_valid_one()
    {
        Boot();
        Click(Title + "/OptionButton");
        // CLASS-A1 has eight characters and CLS101 has six. Registration accepts both, so the
        // length is checked only when Save is pressed.
        foreach (var code in new[] { "CLASS-A1", "CLS101" })
        {
            Click(Option + "Online/EditButton");
            RunUntil(() => IsShown(Register));
            Type(Register + "ClassCodeInput", code);
            Click(Register + "RegisterButton");
            RunUntil(() => !IsShown(Register) && Get<TMP_Text>(Option + "Online/ClassCode").text == code);
            Click(Option + "Online/SaveButton");
            // Only the eight-character code is refused; the panel stays open with the
            // INVALID_CLASS_CODE toast.
            if (code.Length != 6)
            {
                WaitForToast("INVALID_CLASS_CODE");
                Assert.True(IsShown(Option));
            }
        }
        // The six-character code passes, the panel closes and that code is the one saved.
        RunUntil(() => !IsShown(Option));
        Assert.Equal("CLS101", Saved.onlineInfo.classCode);
    }

    [Fact]
    public void Saving_offline_checks_ip_then_port_range_then_a_free_port_then_the_code_and_saves_them()
    {
        Boot();
        Click(Title + "/OptionButton");
        WaitForToast("FAILED_GET_APP_ACCESS_INFO");
        Click(Option + "OnlineButton");
        Assert.Equal("127.0.0.1", Get<TMP_InputField>(Option + "Offline/ServerIpInput").text);
        // The offline panel starts with the loopback address and the default TCP port.
        Assert.Equal(OfflineInfo.DEFAULT_SERVER_TCP_PORT.ToString(), Get<TMP_InputField>(Option + "Offline/ServerPortInput").text);

        // Port 0 lets the OS choose a free port, and listening on it makes that port busy for the
        // PORT_NOT_AVAILABLE case.
        var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        try
        {
            // Each attempt is valid up to one field, so the toast shows the order of the checks:
            // an empty IP, then port 60001 out of range, then the busy port, then the
            // four-character code CLS1.
            var attempts = new[]
            {
                ("", "7880", "CLS1", "INVALID_IP_ADDRESS"),
                ("10.0.0.5", "60001", "CLS1", "INVALID_PORT_NUMBER"),
                ("10.0.0.5", ((IPEndPoint)busy.LocalEndpoint).Port.ToString(), "CLS1", "PORT_NOT_AVAILABLE"),
                ("10.0.0.5", "7880", "CLS1", "INVALID_CLASS_CODE"),
            };
            foreach (var (ip, port, code, toast) in attempts)
            {
                Type(Option + "Offline/ServerIpInput", ip);
                Type(Option + "Offline/ServerPortInput", port);
                Type(Option + "Offline/ClassCodeInput", code);
                Click(Option + "Offline/SaveButton");
                WaitForToast(toast);
                Assert.True(IsShown(Option));
            }
        }
        finally { busy.Stop(); }
        // None of the refused attempts saved anything.
        Assert.Equal("", Saved.offlineInfo.serverIp);

        Click(Option + "Offline/GetLocalIpButton");
        // The local-IP button fills in the loopback address.
        Assert.Equal("127.0.0.1", Get<TMP_InputField>(Option + "Offline/ServerIpInput").text);
        Type(Option + "Offline/ClassCodeInput", "CLS202");
        Click(Option + "Offline/SaveButton");
        RunUntil(() => !IsShown(Option));
        // The port is 7880 because the last failed attempt left 7880 in the port field and nothing
        // changed it.
        Assert.Equal(("127.0.0.1", 7880, "CLS202"), (Saved.offlineInfo.serverIp, Saved.offlineInfo.serverPort, Saved.offlineInfo.classCode));
    }

    [Fact]
    public void Enter_with_valid_server_info_covers_the_screen_hides_the_title_and_shows_the_lobby()
    {
        Boot();
        SaveOfflineInfo("CLS101");
        var overlay = Get<ClientSceneTransitionMainSceneViewObject>(Main + "SceneTransition");
        // The overlay first has to finish hiding after boot, so the recorded statuses start from a
        // clean HIDDEN.
        RunUntil(() => overlay.CurrentVisualStatus.CurrentValue == Status.HIDDEN);
        var transition = Watch(overlay);
        var title = Watch(Get<ClientTitleVRViewerWorkSubSceneViewObject>(Title));
        var lobby = Watch(Get<ClientLobbyVRViewerWorkSubSceneViewObject>(Lobby.TrimEnd('/')));
        Click(Title + "/EnterButton");
        RunUntil(() => transition.Last().status == Status.HIDDEN && lobby.Last().status == Status.SHOWN);

        // First picks the earliest time each view reached the given status.
        float When(System.Collections.Generic.List<(Status status, float time)> seen, Status status) => seen.First(s => s.status == status).time;
        // The overlay covers the screen before the title starts hiding; the title is fully hidden
        // before the lobby starts showing; the lobby is fully shown before the overlay lifts.
        Assert.True(When(transition, Status.SHOWN) <= When(title, Status.HIDING));
        Assert.True(When(title, Status.HIDDEN) <= When(lobby, Status.SHOWING));
        Assert.True(When(lobby, Status.SHOWN) <= When(transition, Status.HIDING));
        Assert.False(IsShown(Title));
    }

    [Fact]
    public void Server_info_is_valid_only_when_complete()
    {
        // An OnlineInfo needs only a class code.
        Assert.False(new OnlineInfo().IsValidInfo());
        Assert.True(new OnlineInfo { classCode = "CLS101" }.IsValidInfo());

        // An OfflineInfo needs an IP, a class code and a port from 1 to 60000. A constructed
        // instance with no port set passes, so its default port is in range.
        Assert.True(new OfflineInfo { serverIp = "127.0.0.1", classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "", classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", classCode = "" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 0, classCode = "CLS101" }.IsValidInfo());
        Assert.True(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 60000, classCode = "CLS101" }.IsValidInfo());
        Assert.False(new OfflineInfo { serverIp = "127.0.0.1", serverPort = 60001, classCode = "CLS101" }.IsValidInfo());
    }

    [Theory]
    [InlineData("7880", true)]
    [InlineData("0", false)]
    [InlineData("60000", true)]
    [InlineData("60001", false)]
    [InlineData("-1", false)]
    [InlineData("78x0", false)]
    [InlineData(" ", false)]
    public void Port_numbers_from_1_to_60000_are_valid(string port, bool valid)
    {
        Assert.Equal(valid, ClientNetworkUtility.IsValidPort(port));
    }

    [Fact]
    public void A_port_is_available_only_while_nothing_listens_on_it()
    {
        // The OS-chosen port is unavailable while the listener holds it and available again after
        // Stop.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.False(ClientNetworkUtility.IsPortAvailable(port));
        listener.Stop();
        Assert.True(ClientNetworkUtility.IsPortAvailable(port));
    }

    [Fact]
    public void The_backend_lookup_succeeds_only_when_both_result_codes_do()
    {
        ViewerServers.Start(new string[0]);

        var (ok, response) = Lookup("CLS101");
        Assert.True(ok);
        Assert.Equal("127.0.0.1", response.data.access_host);
        Assert.Equal(ViewerServers.RoomPort, response.data.access_port);

        (ok, response) = Lookup("NOCODE");
        Assert.False(ok);
        // An unknown code still gets return code 200, but its result code is FAILED, and that
        // alone makes the lookup fail.
        Assert.Equal(200, response.return_code);
        Assert.Equal((int)Response_GetAppAccessInfo.Data.ResultCode.FAILED, response.data.result_code);

        // After UseLiveKit(null, null, null) the same known code gets a non-200 return code, so
        // the lookup fails at the transport level.
        Servers.Backend.UseLiveKit(null, null, null);
        (ok, response) = Lookup("CLS101");
        Assert.False(ok);
        Assert.NotEqual(200, response.return_code);
    }

    /// <summary>
    /// Runs frames through RunUntil until the awaiter reports completion, then returns the
    /// (success, response) tuple from GetResult.
    /// </summary>
    private (bool, Response_GetAppAccessInfo) Lookup(string classCode)
    {
        var lookup = BackendUtility.GetAppAccessInfo(classCode, CancellationToken.None).GetAwaiter();
        RunUntil(() => lookup.IsCompleted);
        return lookup.GetResult();
    }
}
