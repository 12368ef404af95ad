// Shared steps of the viewer's server and lobby tests: the localized texts, the toast, the
// saved server info, and the way into the lobby through the title's Enter.
using System.Linq;
using TMPro;
using UnityEngine;
using Telbenix.Root;
using UnityEngine.Localization.Settings;

public abstract class ViewerServerTest : ViewerTest
{
    protected const string Main = "MainScene/Canvas/";
    protected const string Work = "WorkScene/Canvas/";
    protected const string Lobby = Work + "Lobby/";

    /// <summary>
    /// Game seconds per real second for these tests: the code's own timeouts (10 s for a lookup or a join)
    /// run in game time while the servers answer in real time.
    /// </summary>
    protected const double IoSpeed = 10.0;

    /// <summary>Starts the viewer (with host arguments) at IoSpeed and runs until the title screen is up.</summary>
    protected void Boot(params string[] args)
    {
        Start("viewer", args);
        Engine.SpeedFactor = IoSpeed;
        RunUntil(() => IsShown(Title), because: "the title screen did not come up");
    }

    protected static string Localized(string key) => LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LanguageTable", key).Result;

    protected string ToastText => IsShown(Main + "Toast") ? Get<TMP_Text>(Main + "Toast/Message").text : null;

    /// <summary>Runs until the toast shows the localized text of key.</summary>
    protected void WaitForToast(string key) =>
        RunUntil(() => ToastText == Localized(key), because: $"no toast \"{Localized(key)}\" (last: \"{ToastText}\")");

    protected SavedData Saved => SavedData.GetSavedData();

    /// <summary>Offline server info for the room server on this machine, saved as the server dialog saves it.</summary>
    protected void SaveOfflineInfo(string classCode, int port = ViewerServers.RoomPort)
    {
        Saved.connectionMode = ConnectionMode.OFFLINE;
        Saved.offlineInfo.serverIp = "127.0.0.1";
        Saved.offlineInfo.serverPort = port;
        Saved.offlineInfo.classCode = classCode;
        SavedData.SaveSavedData();
    }

    /// <summary>Boots to the title, saves offline info for the class code and presses Enter.</summary>
    protected void Enter(string classCode, int port = ViewerServers.RoomPort)
    {
        Boot();
        SaveOfflineInfo(classCode, port);
        Click(Title + "/EnterButton");
    }

    /// <summary>Enters the lobby of the class code's room and runs until the viewer is connected.</summary>
    protected void EnterLobby(string classCode = "CLS101")
    {
        Enter(classCode);
        WaitForToast("CONNECTED_TO_MEDIA_SERVER");
    }

    /// <summary>The viewer program's own participant in the room, as the room server lists it.</summary>
    protected LiveKit.Server.ParticipantSummary ViewerParticipant(string room) =>
        ViewerServers.Room.ListParticipants(room).SingleOrDefault(p => ViewerServers.Room.FindPeer(p.Identity, room) == null);
}
