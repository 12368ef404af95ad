// The viewer's work scene as the host extends it, and the commands that drive its lobby:
// - the choice toggles (split type, sorting, theme) each in a ToggleGroup, as the scene file holds them;
// - `tile NAME [double|BUTTON]`: a click (or a double click, or a click on the tile's button named BUTTON,
//   e.g. VoiceOffButton) on the tile of the user called NAME in the lobby's visible grid or list;
// - `drag PATH X Y`: the object at PATH dragged to the screen point (X, Y) in pixels;
// - what `show` adds for the lobby: grid columns, the divider's position, a video's uv rect, a sound's state.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class Viewer
{
    static partial void ExtendWorkScene(Transform root, Transform canvas)
    {
        foreach (var path in new[] { "LobbySplitScreen/SplitScreen", "LobbySplitScreen/Sorting", "LobbyOption/Theme" })
        {
            var choices = canvas.Find(path);
            var group = choices.gameObject.AddComponent<ToggleGroup>();
            foreach (Transform choice in choices) choice.GetComponent<Toggle>().group = group;
        }
    }
}

public static class ViewerWorkScene
{
    public static void Register()
    {
        HostCommands.Register("tile", args => Print(Tile(args)));
        HostCommands.Register("drag", args => Print(Drag(args)));
        if (!HostCommands.Describers.Contains(Describe)) HostCommands.Describers.Add(Describe);
    }

    public static string Describe(GameObject go)
    {
        var grid = go.GetComponent<GridLayoutGroup>();
        if (grid != null) return $"grid {grid.constraintCount} columns";
        if (go.GetComponent<Telbenix.Client.SingleViewDragHandler>() != null) return $"divider at x={((RectTransform)go.transform).anchoredPosition.x:0}";
        var raw = go.GetComponent<RawImage>();
        if (raw != null && raw.texture != null) return $"uv ({raw.uvRect.x:0},{raw.uvRect.y:0},{raw.uvRect.width:0},{raw.uvRect.height:0})";
        var audio = go.GetComponent<AudioSource>();
        if (audio != null) return (audio.isPlaying ? "sound playing" : "sound stopped") + (audio.mute ? ", muted" : "");
        return null;
    }

    private static void Print(string result)
    {
        if (result.Length > 0) Console.Out.WriteLine(result);
    }

    /// <summary>The visible tile (grid or list item) whose name text is name, or null.</summary>
    public static GameObject FindTile(string name)
    {
        var work = Engine.Find("WorkScene") ?? throw new InvalidOperationException("the work scene is not loaded");
        return work.GetComponentsInChildren<MonoBehaviour>()
            .Where(c => c is Telbenix.Client.MultiViewUserItem || c is Telbenix.Client.SingleViewUserItem)
            .Select(c => c.gameObject)
            .FirstOrDefault(go => go.transform.Find("Name")?.GetComponent<TMP_Text>()?.text == name);
    }

    public static string Tile(string[] args)
    {
        if (args.Length == 0) return "usage: tile NAME [double|BUTTON]";
        var tile = FindTile(args[0]);
        if (tile == null) return $"no visible tile of {args[0]}";
        if (args.Length == 1) return Engine.Click(tile) ? "" : $"the tile of {args[0]} took no click";
        if (args[1] == "double") return Engine.Click(tile) && Engine.Click(tile) ? "" : $"the tile of {args[0]} took no click";
        var button = tile.transform.Find(args[1]);
        if (button == null || !button.gameObject.activeInHierarchy) return $"the tile of {args[0]} shows no {args[1]}";
        return Engine.Click(button.gameObject) ? "" : $"{args[1]} took no click";
    }

    public static string Drag(string[] args)
    {
        if (args.Length < 3 || !float.TryParse(args[1], out var x) || !float.TryParse(args[2], out var y)) return "usage: drag PATH X Y";
        var target = HostCommands.Require(args[0]);
        if (!target.activeInHierarchy) return $"{args[0]} is inactive";
        var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = new Vector2(x, y), dragging = true };
        data.pointerEnter = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);
        data.pointerDrag = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.beginDragHandler) ?? ExecuteEvents.GetEventHandler<IDragHandler>(target);
        if (data.pointerDrag == null) return $"nothing at {args[0]} takes a drag";
        ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
        if (data.pointerEnter != null) ExecuteEvents.Execute(data.pointerEnter, data, ExecuteEvents.pointerExitHandler);
        return "";
    }
}
