// The viewer's root: boot settings, the encrypted saved settings, the file log, the scopes'
// teardown on quit, and the rules they rest on (SafeCompositeDisposable, Cryptography, the scope parent hand-over).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using R3;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using VContainer;
using VContainer.Unity;
using Xunit;

public class ViewerRootTests : ViewerTest
{
    /// <summary>
    /// Binding flags for the private instance members read or called through reflection below.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

    [Fact]
    public void Boot_takes_frame_settings_from_the_config_and_applies_the_saved_theme()
    {
        StartViewer();
        RunFor(0.2f);

        // Frame rate and vsync come from the viewer config, not from engine defaults.
        Assert.Equal(Viewer.Config.targetFrameRate, Application.targetFrameRate);
        Assert.Equal(Viewer.Config.vSyncCount, QualitySettings.vSyncCount);
        Assert.True(File.Exists(SavedDataFile), "the saved settings were not created on the first run");
        // The first run creates both the settings file and sd_s.dat under the data folder, and the
        // default theme is WHITE.
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "data", "sd_s.dat")));
        Assert.Equal("WHITE", Viewer.Theme.ActiveVariation);
    }

    [Fact]
    public void Saved_settings_are_encrypted_read_back_on_the_next_start_and_a_damaged_file_fails_as_the_code_says()
    {
        BootToTitle();
        var data = SavedData.GetSavedData();
        data.theme = Telbenix.Root.Theme.DARK;
        data.displayInfo.splitScreenType = SplitScreenType._9;
        SavedData.SaveSavedData();
        // The stored file is Base64 of encrypted bytes, so no JSON key such as theme appears in
        // it.
        var stored = File.ReadAllText(SavedDataFile);
        Assert.DoesNotContain("theme", stored);
        Assert.NotEmpty(Convert.FromBase64String(stored));

        StartViewer();
        RunFor(0.2f);
        // A restart decrypts the file and applies the DARK theme and the saved split-screen type.
        Assert.Equal("DARK", Viewer.Theme.ActiveVariation);
        Assert.Equal(SplitScreenType._9, SavedData.GetSavedData().displayInfo.splitScreenType);

        // not Base64: reading throws, nothing is applied or written back, and the title never comes up
        File.WriteAllText(SavedDataFile, "damaged!");
        StartViewer();
        RunFor(3f);
        // The Base64 decode fails, and the logged exception is a FormatException.
        Assert.Contains(Logs, l => l.type == LogType.Exception && l.message.Contains("FormatException"));
        Assert.Null(Viewer.Theme.ActiveVariation);
        Assert.Equal("damaged!", File.ReadAllText(SavedDataFile));
        Assert.False(IsShown(Title));
    }

    [Fact]
    public void Unity_log_messages_reach_the_file_log()
    {
        StartViewer();
        Debug.Log("file log marker");
        Debug.LogWarning("file log warning");

        var text = ReadLog();
        // Info and warning messages are written with [INF] and [WRN] tags.
        Assert.Contains("[INF] file log marker", text);
        Assert.Contains("[WRN] file log warning", text);
    }

    [Fact]
    public void Quitting_cancels_each_run_token_before_its_disposables_and_disposes_the_repositories_last()
    {
        BootToTitle();
        var order = new List<string>();
        var title = Get<ClientTitleVRViewerWorkSubSceneViewObject>(Title);
        var titleRun = (CancellationTokenSource)typeof(ObjectBase).GetField("_runCTS", Hidden).GetValue(title);
        // The second callback runs when the title's status stream completes, and records whether
        // its run token was already cancelled at that moment.
        title.CurrentVisualStatus.Subscribe(_ => { }, _ => order.Add("title disposables, run " + (titleRun.IsCancellationRequested ? "cancelled" : "live")));
        var service = Get<RootRepositoryService>("Root/RootRepositoryService");
        var serviceRun = typeof(ServiceBase).GetProperty("RunCT", Hidden);
        // The service's disposable is added last through its private method, and records the state
        // of the run token when it is disposed.
        typeof(ServiceBase).GetMethod("AddToLastDisposable", Hidden).Invoke(service, new object[]
        {
            Disposable.Create(() => order.Add("service disposables, run " + (((CancellationToken)serviceRun.GetValue(service)).IsCancellationRequested ? "cancelled" : "live")))
        });
        typeof(RootRepositoryBase).GetMethod("AddToLastDisposable", Hidden).Invoke(SavedData, new object[] { Disposable.Create(() => order.Add("repository")) });

        Debug.Log("before quit marker");
        Application.Quit();
        RunUntil(() => Engine.QuitRequested);

        // The title's entry is filtered out because its place among the others is not checked. The
        // service's disposables run after its token is cancelled, and the repository goes last.
        Assert.Equal(new[] { "service disposables, run cancelled", "repository" }, order.Where(o => !o.StartsWith("title")));
        Assert.Contains("title disposables, run cancelled", order);
        // The title's status stream is null once it has been torn down.
        Assert.Null(title.CurrentVisualStatus);
        Debug.Log("after quit marker");
        var log = ReadLog();
        Assert.Contains("before quit marker", log);
        // A message logged after the quit does not reach the file, so the file log is closed by
        // the teardown.
        Assert.DoesNotContain("after quit marker", log);
    }

    [Fact]
    public void SafeCompositeDisposable_disposes_first_added_in_front_once_and_disposes_late_additions_at_once()
    {
        var order = new List<string>();
        IDisposable Item(string name) => Disposable.Create(() => order.Add(name));
        var composite = new SafeCompositeDisposable();
        composite.AddLast(Item("last 1"));
        composite.AddFirst(Item("first"));
        composite.Add(Item("last 2"));
        var removed = Item("removed");
        composite.Add(removed);
        // Remove disposes the item at once, which is why "removed" is recorded first.
        Assert.True(composite.Remove(removed));

        composite.Dispose();
        composite.Dispose();
        // The AddFirst item is disposed ahead of the two AddLast or Add items, which keep their
        // order. The second Dispose adds nothing.
        Assert.Equal(new[] { "removed", "first", "last 1", "last 2" }, order);
        Assert.True(composite.IsDisposed);

        // An item added after disposal is disposed at once and never kept, so the composite stays
        // empty.
        composite.AddFirst(Item("late"));
        Assert.Equal("late", order.Last());
        Assert.Empty(composite);
    }

    [Fact]
    public void Cryptography_round_trips_with_its_salt_and_fails_with_another()
    {
        var salt = Cryptography.GenerateBase64Salt();
        var plain = Encoding.UTF8.GetBytes("{\"theme\":1}");
        var sealedData = Cryptography.Encrypt(plain, "password", salt);

        Assert.NotEqual(plain, sealedData);
        // Decrypting with the same password and salt gives back the exact plaintext bytes.
        Assert.Equal(plain, Cryptography.Decrypt(sealedData, "password", salt));
        // Two generated salts differ.
        Assert.NotEqual(salt, Cryptography.GenerateBase64Salt());
        var wrongSalt = Convert.ToBase64String(new byte[32]);
        // Data sealed with one salt and opened with another throws an exception with the message
        // "failed to decrypt".
        var error = Assert.ThrowsAny<Exception>(() => Cryptography.Decrypt(Cryptography.Encrypt(plain, "password", Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray())), "password", wrongSalt));
        Assert.Equal("failed to decrypt", error.Message);
    }

    [Fact]
    public void Each_scene_scope_takes_its_parent_once_and_resolves_through_it_and_unclaimed_entries_go_with_their_scene()
    {
        BootToTitle();
        var root = Scope("Root");
        var main = Scope("MainScene");
        var work = Scope("WorkScene");

        // The work scope resolves the root's repository and the main scene's camera as the same
        // instances.
        Assert.Same(root.Resolve<IRootSavedDataRepository>(), work.Resolve<IRootSavedDataRepository>());
        Assert.Same(main.Resolve<ClientViewCameraObject>(), work.Resolve<ClientViewCameraObject>());
        Assert.Same(Get<SceneScope>("WorkScene"), work.Resolve<LifetimeScope>());
        // Resolving the camera from the root fails, so the camera is registered only in the main
        // scene's scope.
        Assert.ThrowsAny<Exception>(() => root.Resolve<ClientViewCameraObject>());
        // The parent entry for the work scene was already taken while it loaded.
        Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(Find("WorkScene").scene, out _), "the hand-over was not consumed");

        var scene = Find("Root").scene;
        SceneScopeHierarchyManager.RegisterParentScope(scene, Get<SceneScope>("MainScene"));
        // A registered parent is returned once, and a second unregister finds nothing.
        Assert.True(SceneScopeHierarchyManager.UnregisterParentScope(scene, out var parent));
        Assert.Same(Get<SceneScope>("MainScene"), parent);
        Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(scene, out _));

        // entries for a scene that unloads before they are claimed are dropped; quitting unhooks the handlers
        var workScene = Find("WorkScene").scene;
        SceneScopeHierarchyManager.RegisterParentScope(workScene, Get<SceneScope>("MainScene"));
        ClientSubSceneDataInstaller.RegisterInstallData(workScene, new ClientSubSceneInfo());
        Get<ClientVRViewerWorkSubScene>("WorkScene").ChangeNextSubScene(Viewer.SplashSceneKey);
        RunUntil(() => Engine.Find("WorkScene") == null);
        Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(workScene, out _), "a parent for an unloaded scene was kept");
        Assert.False(ClientSubSceneDataInstaller.UnregisterInstallData(workScene, out _), "sub-scene data for an unloaded scene was kept");

        // An install entry left for a scene that is still loaded at quit is cleared by the quit.
        ClientSubSceneDataInstaller.RegisterInstallData(scene, new ClientSubSceneInfo());
        Application.Quit();
        RunUntil(() => Engine.QuitRequested);
        Assert.False(ClientSubSceneDataInstaller.UnregisterInstallData(scene, out _), "quitting did not clear the table");
        var unloaded = (Delegate)typeof(UnityEngine.SceneManagement.SceneManager).GetField("sceneUnloaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // After quitting, no sceneUnloaded handler from the Telbenix namespaces remains on
        // SceneManager.
        Assert.DoesNotContain(unloaded?.GetInvocationList() ?? Array.Empty<Delegate>(), d => d.Method.DeclaringType.Namespace.StartsWith("Telbenix"));
    }

    private string ReadLog()
    {
        // Exactly one log file is expected.
        var file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "logs")).Single();
        // The file is opened with ReadWrite and Delete sharing so it can be read while the logger
        // may still hold it open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }
}
