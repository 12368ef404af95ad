// The floors program's start: the stand-in servers on 127.0.0.1 (backend, LiveKit room server, a game
// server in each floor's data room), the login scene first, then the lobby scene and one scene per floor
// id of the backend's data file, loaded by name as the code asks for them. Commands: `restart` (the app
// quits, its preferences saved, and starts again; the backend keeps its sessions), `logout` (AuthManager.Logout).
// A floor scene's own contents are added by BuildFloorContents (FloorScenes.cs).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LiveKit.Server;
using Servers;
using UnityEngine;

public static partial class HostPrograms
{
    static partial void RegisterFloors() => Add("floors", FloorsHost.Setup);
}

public static partial class FloorsHost
{
    public const string LoginScene = "Login";
    public const string LobbyScene = "Lobby";
    public const string LiveKitApiKey = "floors-host";

    public static RoomServer LiveKitServer { get; private set; }
    public static IReadOnlyList<FloorGameServer> GameServers { get; private set; }

    public static void Setup(string[] args)
    {
        Backend.Start();
        StartApp();
        HostCommands.Register("restart", _ => Restart());
        HostCommands.Register("logout", _ => LazySingleton<AuthManager>.Instance.Logout());
        if (!HostCommands.Describers.Contains(Position)) HostCommands.Describers.Add(Position);
    }

    /// <summary>
    /// The app quits (preferences saved, as Unity saves them on quit) and starts again on a fresh engine,
    /// at the same speed, running its first frame as the first start does.
    /// </summary>
    public static void Restart()
    {
        var speed = Engine.SpeedFactor;
        PlayerPrefs.Save();
        Engine.Reset(Engine.DataRoot);
        Engine.SpeedFactor = speed;
        StartApp();
        Engine.Frame();
    }

    /// <summary>
    /// The app on a fresh engine: a LiveKit room server and its game servers bound to this engine's loop, the
    /// Resources prefabs the singletons fall back on, the scene builders, and the login scene.
    /// </summary>
    public static void StartApp()
    {
        if (GameServers != null) foreach (var g in GameServers) g.Dispose();
        LiveKitServer?.Dispose();
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        LiveKitServer = new RoomServer(FreePort(), LiveKitApiKey, secret);
        Backend.UseLiveKit(LiveKitServer.Url, LiveKitApiKey, secret);
        GameServers = FloorGameServer.AttachAll(LiveKitServer);

        Engine.RegisterResource("ConstantsManager", Engine.Prefab(() => Constants(null)));
        Engine.RegisterResource("AuthManager", Engine.Prefab(() => new GameObject("AuthManager", typeof(AuthManager))));
        Engine.RegisterScene(LoginScene, BuildLogin);
        Engine.RegisterScene(LobbyScene, BuildLobby);
        foreach (var floorId in Backend.FloorIds) Engine.RegisterScene(floorId, () => BuildFloor(floorId));
        Engine.LoadFirstScene(LoginScene);
    }

    /// <summary>A ConstantsManager pointing at the backend stand-in.</summary>
    private static GameObject Constants(Transform parent)
    {
        var go = HostBuild.Child(parent, "ConstantsManager");
        go.AddComponent<ConstantsManager>().Set("backendUrl", Backend.BaseUrl);
        return go;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>`show` detail of a world object away from the origin: its position.</summary>
    private static string Position(GameObject go)
    {
        if (go.transform is RectTransform || go.transform.localPosition == Vector3.zero) return null;
        var p = go.transform.position;
        return FormattableString.Invariant($"at ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
    }
}
