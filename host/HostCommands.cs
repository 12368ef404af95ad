// The host's typed commands, shared by the console loop and the tests. Built in: click PATH, key KEYNAME,
// wait SECONDS, show [PATH], quit. Others register their own (type, peer ...) with
// HostCommands.Register(name, Action<string[]>) - the handler gets the words after the command name
// ("double quotes" keep spaces) - and add per-object details to `show` with HostCommands.Describers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class HostCommands
{
    private static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Detail providers for `show`: text, toggle state, image ... of an object, or null.</summary>
    public static readonly List<Func<GameObject, string>> Describers = new List<Func<GameObject, string>>();

    public static bool QuitRequested { get; internal set; }

    public static void Register(string name, Action<string[]> handler) => s_commands[name] = handler;

    /// <summary>Runs one command line on the calling (loop) thread, echoing it first. Returns seconds to wait (wait), else 0.</summary>
    public static float Execute(string line)
    {
        line = line?.Trim();
        if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return 0f;
        Console.Out.WriteLine("> " + line);
        var words = Split(line);
        var name = words[0];
        var args = words.GetRange(1, words.Count - 1).ToArray();
        try
        {
            switch (name.ToLowerInvariant())
            {
                case "click": Click(Arg(args, 0, "click PATH")); return 0f;
                case "key": Engine.Press(Arg(args, 0, "key KEYNAME")); return 0f;
                case "wait": return float.Parse(Arg(args, 0, "wait SECONDS"), CultureInfo.InvariantCulture);
                case "show": Console.Out.Write(Show(args.Length > 0 ? args[0] : null)); return 0f;
                case "quit": QuitRequested = true; return 0f;
            }
            if (s_commands.TryGetValue(name, out var handler)) handler(args);
            else Console.Out.WriteLine($"unknown command: {name} (known: click, key, wait, show, quit, {string.Join(", ", s_commands.Keys)})");
        }
        catch (Exception e) { Console.Out.WriteLine($"{name} failed: {e.Message}"); }
        return 0f;
    }

    private static string Arg(string[] args, int i, string usage) => args.Length > i ? args[i] : throw new ArgumentException("usage: " + usage);

    /// <summary>The object at PATH (root name first, inactive included) or an error naming the path.</summary>
    public static GameObject Require(string path) => Engine.Find(path) ?? throw new ArgumentException($"no object at {path}");

    public static void Click(string path)
    {
        var go = Require(path);
        if (!go.activeInHierarchy) { Console.Out.WriteLine($"{path} is inactive"); return; }
        if (!Engine.Click(go)) Console.Out.WriteLine($"nothing at {path} took the click");
    }

    /// <summary>The active objects under path (or every loaded scene's), one a line, with their details.</summary>
    public static string Show(string path)
    {
        var sb = new StringBuilder();
        if (path != null) Append(sb, Require(path), 0);
        else
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                sb.AppendLine($"[scene {scene.name}]");
                foreach (var root in scene.GetRootGameObjects()) Append(sb, root, 1);
            }
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, GameObject go, int depth)
    {
        if (!go.activeInHierarchy) return;
        sb.Append(' ', depth * 2).Append(go.name);
        foreach (var d in Describers)
        {
            string s = null;
            try { s = d(go); } catch (Exception e) { s = "(" + e.Message + ")"; }
            if (!string.IsNullOrEmpty(s)) sb.Append("  ").Append(s);
        }
        sb.AppendLine();
        foreach (Transform child in go.transform) Append(sb, child.gameObject, depth + 1);
    }

    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) { words.Add(cur.ToString()); cur.Clear(); any = false; }
                continue;
            }
            cur.Append(ch); any = true;
        }
        if (any) words.Add(cur.ToString());
        return words;
    }
}
