// Shared steps of the floors tests: the program started as `dotnet run --project host -- floors` does,
// logging in through the login scene, and riding a floor's elevator down to the lobby.
using System.Linq;
using UnityEngine;

public abstract class FloorsTest : HostTest
{
    protected FloorsTest() => Start("floors");

    protected static string ActiveScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    protected static string Pref(string key) => PlayerPrefs.GetString(key, null);

    protected void Login(string user, string password, string expectedScene)
    {
        Type("Canvas/Username", user);
        Type("Canvas/Password", password);
        Click("Canvas/LoginButton");
        RunUntil(() => ActiveScene == expectedScene, because: $"{expectedScene} did not load after logging in as {user}");
        Engine.Frame();
    }

    /// <summary>The local avatar beside the elevator (placed as the host may place it), then a click on the call button.</summary>
    protected void RideElevatorToLobby()
    {
        if (!LocalCharacter.Instance) new GameObject("LocalPlayer", typeof(LocalCharacter));
        if (!Object.FindAnyObjectByType<LocalInteractor>()) LocalCharacter.Instance.gameObject.AddComponent<LocalInteractor>();
        LocalCharacter.Instance.transform.position = Vector3.zero;
        Click("World/Elevator/CallButton");
        RunUntil(() => ActiveScene == FloorsHost.LobbyScene, because: "the elevator did not take the player to the lobby");
        Engine.Frame();
    }

    protected string[] FloorButtons() =>
        Find("Canvas/FloorsPanel/Content").GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();
}
