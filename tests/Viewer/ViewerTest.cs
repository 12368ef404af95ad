// Shared steps of the viewer's tests: start the viewer as the host does, boot to its title, reach a scene's
// scope and its views, and watch a view's visual status.
using System.Collections.Generic;
using System.IO;
using R3;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using VContainer;

public abstract class ViewerTest : HostTest
{
    protected const string Title = "WorkScene/Canvas/Title";

    protected string SavedDataFile => Path.Combine(Application.persistentDataPath, "data", "sd.dat");

    protected void StartViewer() => Start("viewer");

    /// <summary>Starts the viewer and runs until the title screen is up.</summary>
    protected void BootToTitle()
    {
        StartViewer();
        RunUntil(() => IsShown(Title), because: "the title screen did not come up");
    }

    protected IObjectResolver Scope(string rootName) => Get<SceneScope>(rootName).Container;

    protected IRootSavedDataRepository SavedData => Scope("Root").Resolve<IRootSavedDataRepository>();

    /// <summary>The view at path once its scope has initialized it.</summary>
    protected T WaitForView<T>(string path) where T : ViewObjectBase
    {
        RunUntil(() => Engine.Find(path)?.GetComponent<T>() is T v && v != null && v.CurrentVisualStatus != null, because: $"no view at {path}");
        return Get<T>(path);
    }

    /// <summary>Every status the view takes from now on (its current one first), with the game time it took it.</summary>
    protected static List<(ViewObjectBase.VisualStatus status, float time)> Watch(ViewObjectBase view)
    {
        var seen = new List<(ViewObjectBase.VisualStatus, float)>();
        view.CurrentVisualStatus.Subscribe(s => seen.Add((s, Time.time)));
        return seen;
    }
}
