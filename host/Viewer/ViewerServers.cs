// The viewer's servers, started by its setup after Engine.Reset: the backend stand-in (class codes, patch
// manifest) and a LiveKit room server at ws://127.0.0.1:7880 that accepts the key and secret the host
// gives the root scene's VRViewerConfig. The code's fixed addresses are pointed at them through its
// TELBENIX_* settings, and the patcher stand-in is placed where the title's relative path
// "../cl_mirror_vr_patcher.exe" finds it: the working directory becomes <data>/player, the patcher
// <data>/cl_mirror_vr_patcher.exe, which logs how it was started to <data>/cl_mirror_vr_patcher.log.
// Argument: --manifest-version=X (the newest version the manifest offers; empty offers none).
using System;
using System.IO;
using System.Threading;
using LiveKit.Server;
using Telbenix.Root;
using UnityEngine;

public static partial class Viewer
{
    static partial void StartServers(string[] args) => ViewerServers.Start(args);

    static partial void ConfigureViewer(VRViewerConfig config)
    {
        config.apiKey = ViewerServers.ApiKey;
        config.apiSecret = ViewerServers.ApiSecret;
    }
}

public static class ViewerServers
{
    public const string ApiKey = "viewer-api-key";
    public const string ApiSecret = "viewer-api-secret-for-the-local-room-server";
    /// <summary>The room server's port: OfflineInfo's default server port.</summary>
    public const int RoomPort = 7880;
    public const string PatcherFile = "cl_mirror_vr_patcher.exe";

    public static RoomServer Room { get; private set; }
    public static string PatcherLog => Path.Combine(Engine.DataRoot, "cl_mirror_vr_patcher.log");

    private static string s_initialDirectory;

    public static void Start(string[] args)
    {
        // The in-process servers answer on the thread pool, which grows by about a thread a second once its
        // minimum is busy: on a machine with few cores replies would then outlast the code's timeouts.
        ThreadPool.GetMinThreads(out var workers, out var ports);
        ThreadPool.SetMinThreads(Math.Max(workers, 16), Math.Max(ports, 16));
        RoomServer.StopAll();
        Room = new RoomServer(RoomPort, ApiKey, ApiSecret);
        Servers.Backend.Start();
        Servers.Backend.UseLiveKit(Room.Url, ApiKey, ApiSecret);
        foreach (var arg in args)
            if (arg.StartsWith("--manifest-version=", StringComparison.Ordinal))
                Servers.Backend.ManifestVersion = arg.Substring("--manifest-version=".Length);

        Environment.SetEnvironmentVariable("TELBENIX_BACKEND_URL", Servers.Backend.BaseUrl + "/");
        Environment.SetEnvironmentVariable("TELBENIX_VERSION_CHECK_URL", Servers.Backend.ManifestUrl);
        Environment.SetEnvironmentVariable("TELBENIX_ROUTE_PROBE_IP", "127.0.0.1");

        var patcher = Path.Combine(Engine.DataRoot, PatcherFile);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Patcher", PatcherFile), patcher, true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(patcher, File.GetUnixFileMode(patcher) | UnixFileMode.UserExecute);
        var player = Path.Combine(Engine.DataRoot, "player");
        Directory.CreateDirectory(player);
        if (s_initialDirectory == null)
        {
            s_initialDirectory = Environment.CurrentDirectory;
            Engine.Resetting += Restore;
        }
        Environment.CurrentDirectory = player;
        ViewerPeers.Register();
        ViewerWorkScene.Register();
    }

    /// <summary>At the next engine reset the servers stop and the working directory is given back.</summary>
    private static void Restore()
    {
        Engine.Resetting -= Restore;
        Environment.CurrentDirectory = s_initialDirectory;
        s_initialDirectory = null;
        Room?.Dispose();
        Room = null;
        Servers.Backend.Stop();
    }
}
