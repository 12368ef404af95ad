// Shared fixture for the tests: every test starts from a fresh engine (Engine.Reset) in its own temporary
// data folder, with game time sped up (SpeedFactor), builds a program's scenes through host/ code
// (Start) and drives it like a user through the host's commands: Click, Type, Key, Command, RunFor,
// RunUntil. Log lines are collected in Logs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public abstract class HostTest : IDisposable
{
    /// <summary>Game seconds per real second while a test runs.</summary>
    protected const double Speed = 100.0;

    protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
    private readonly ConcurrentQueue<(LogType type, string message)> _logs = new ConcurrentQueue<(LogType, string)>();

    protected HostTest()
    {
        Directory.CreateDirectory(DataFolder);
        Engine.Reset(DataFolder);
        Listen();
    }

    /// <summary>Every log line since the program started (type and message).</summary>
    protected IReadOnlyList<(LogType type, string message)> Logs => _logs.ToList();
    protected IEnumerable<string> Errors => Logs.Where(l => l.type is LogType.Error or LogType.Exception or LogType.Assert).Select(l => l.message);

    private void Listen()
    {
        Engine.SpeedFactor = Speed;
        Application.logMessageReceivedThreaded += (message, stack, type) => _logs.Enqueue((type, message));
    }

    /// <summary>Starts a program as `dotnet run --project host -- program args` does, and runs its first frame.</summary>
    protected void Start(string program, params string[] args)
    {
        HostPrograms.Start(program, DataFolder, args);
        Listen();
        Engine.Frame();
    }

    /// <summary>The object at "Root/Child/Leaf" (inactive included); fails the test when absent.</summary>
    protected GameObject Find(string path) => Engine.Find(path) ?? throw new Xunit.Sdk.XunitException($"no object at {path}");
    protected T Get<T>(string path) => Find(path).GetComponent<T>() is T c && c != null ? c : throw new Xunit.Sdk.XunitException($"no {typeof(T).Name} at {path}");
    protected bool IsShown(string path) => Engine.Find(path) is GameObject go && go.activeInHierarchy;

    /// <summary>A left click on the object, then one frame.</summary>
    protected void Click(string path)
    {
        var go = Find(path);
        Assert.True(go.activeInHierarchy, $"{path} is not active");
        Assert.True(Engine.Click(go), $"nothing at {path} took the click");
        Engine.Frame();
    }

    /// <summary>The host's `type PATH TEXT` command.</summary>
    protected void Type(string path, string text) => Command($"type {path} \"{text}\"");

    /// <summary>A key press ("enter", "shift+tab" ...): down on the next frame, up on the one after.</summary>
    protected void Key(string keys)
    {
        Engine.Press(keys);
        Engine.Frame();
        Engine.Frame();
    }

    /// <summary>Any host command line (click, key, wait, show, type, peer ...), run as the console runs it.</summary>
    protected void Command(string line)
    {
        float wait = HostCommands.Execute(line);
        if (wait > 0f) Engine.RunFor(wait);
    }

    protected void RunFor(float gameSeconds) => Engine.RunFor(gameSeconds);

    /// <summary>Frames until the condition holds; fails the test after timeout game seconds (and at least 5 real ones).</summary>
    protected void RunUntil(Func<bool> condition, float timeoutGameSeconds = 30f, string because = null)
        => Assert.True(Engine.RunUntil(condition, timeoutGameSeconds), because ?? "the condition did not come true in time");

    public virtual void Dispose()
    {
        Engine.Reset(DataFolder);
        try { Directory.Delete(DataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
