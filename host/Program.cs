// The start: `dotnet run --project host -- viewer|kiosk|floors [--android]`. Picks the program by name
// (HostPrograms), resets the engine into the program's data folder, lets the program build its first
// scene, then runs the frame loop in real time while commands typed on standard input (HostCommands)
// run on the loop thread, each echoed before what follows it. Ends when the application quits, on
// `quit`, or at the end of input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        if (args.Length == 0 || !HostPrograms.All.ContainsKey(args[0]))
        {
            Console.Error.WriteLine($"usage: dotnet run --project host -- <{string.Join("|", HostPrograms.All.Keys)}> [--android]");
            return 2;
        }
        var program = args[0];
        var data = Environment.GetEnvironmentVariable("HOST_DATA")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity-host", program);
        HostPrograms.Start(program, data, args.Skip(1).ToArray());
        Engine.FrameSleepMs = 0;
        RunLoop();
        return 0;
    }

    /// <summary>The real-time frame loop with commands read on a background thread.</summary>
    private static void RunLoop()
    {
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        float waitUntil = -1f;
        while (!Engine.QuitRequested)
        {
            double frameStart = clock.Elapsed.TotalSeconds;
            Engine.Frame();
            if (Engine.QuitRequested) break;
            if (Time.time >= waitUntil)
            {
                waitUntil = -1f;
                while (waitUntil < 0f && lines.TryTake(out var line))
                {
                    var wait = HostCommands.Execute(line);
                    if (wait > 0f) waitUntil = Time.time + wait;
                    if (Engine.QuitRequested || HostCommands.QuitRequested) break;
                }
                if (HostCommands.QuitRequested || (lines.IsCompleted && waitUntil < 0f)) { Application.Quit(); }
            }
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double left = 1.0 / fps - (clock.Elapsed.TotalSeconds - frameStart);
            if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
        }
        Console.Out.Flush();
    }
}
