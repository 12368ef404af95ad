// The host's registry of programs: name → setup. A setup registers its scene builders
// (Engine.RegisterScene), starts the stand-in servers it needs and loads the first scene. Each program
// adds itself in its own file under host/<Program>/ by implementing its partial method, e.g.
//     public static partial class HostPrograms { static partial void RegisterFloors() => Add("floors", Floors.Setup); }
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class HostPrograms
{
    private static readonly Dictionary<string, Action<string[]>> s_all = new Dictionary<string, Action<string[]>>();
    public static IReadOnlyDictionary<string, Action<string[]>> All => s_all;

    static HostPrograms()
    {
        RegisterViewer();
        RegisterKiosk();
        RegisterFloors();
    }

    static partial void RegisterViewer();
    static partial void RegisterKiosk();
    static partial void RegisterFloors();

    public static void Add(string name, Action<string[]> setup) => s_all[name] = setup;

    /// <summary>
    /// A fresh engine with its data in dataFolder (Engine.Reset), the platform from "--android", then the
    /// program's setup with the remaining arguments. The caller runs the frames.
    /// </summary>
    public static void Start(string program, string dataFolder, params string[] args)
    {
        if (!s_all.TryGetValue(program, out var setup)) throw new ArgumentException($"no program named '{program}'");
        Directory.CreateDirectory(dataFolder);
        Engine.Reset(dataFolder);
        HostCommands.QuitRequested = false;
        if (Array.IndexOf(args, "--android") >= 0) Engine.Platform = RuntimePlatform.Android;
        setup(args);
    }
}
