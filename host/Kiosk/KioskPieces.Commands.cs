// The host commands for the kiosk's UI and Android pieces:
//   hover [PATH]            the pointer moves onto PATH (pointer exit to the last hovered object, enter to this one)
//   mouse X Y | tap X Y     a left mouse click / a touch at a screen point (pixels, origin bottom-left)
//   screen W H              the window (or the device's screen) becomes W x H: rotation, resize
//   scroll PATH Y           the scroll view at PATH scrolled to vertical position Y (0 bottom .. 1 top)
//   pause | resume          the app goes to the background and comes back (OnApplicationPause)
//   capture                 the screen capture the ScreenCaptureManager gives, and one frame of it
//   platform NAME           the platform Application.platform reports from now on (e.g. WindowsPlayer)
//   android mics NAME...    the phone's microphones now are these (the plug-ins report the change)
//   android outputs ID:TYPE:NAME ...   the phone's audio outputs now are these
//   android sdk N           the phone's API level (before the app starts)
//   android deny            the stand-in user denies the next permission dialogs
//   android select NAME     another script asks the microphone controller for a device (its public SelectMicrophone)
//   android status          the microphone controller's state
using System;
using System.Globalization;
using System.Linq;
using Metaverse.ScreenCapture;
using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Android.Plugins;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class KioskPieces
{
    private static GameObject s_hovered;

    public static void RegisterCommands()
    {
        s_hovered = null;
        HostCommands.Register("hover", a => Hover(a.Length > 0 ? HostCommands.Require(a[0]) : null));
        HostCommands.Register("mouse", a => Engine.MouseClick(Point(a)));
        HostCommands.Register("tap", a => Engine.Tap(Point(a)));
        HostCommands.Register("screen", a =>
        {
            var p = Point(a);
            Screen.SetResolution((int)p.x, (int)p.y, Screen.fullScreenMode);
            Console.Out.WriteLine($"screen {Screen.width}x{Screen.height}");
        });
        HostCommands.Register("scroll", a =>
        {
            var scroll = HostCommands.Require(a[0]).GetComponent<ScrollRect>() ?? throw new ArgumentException($"no scroll view at {a[0]}");
            scroll.normalizedPosition = new Vector2(scroll.normalizedPosition.x, float.Parse(a[1], CultureInfo.InvariantCulture));
        });
        HostCommands.Register("pause", _ => Engine.Pause(true));
        HostCommands.Register("resume", _ => Engine.Pause(false));
        HostCommands.Register("capture", _ => Console.Out.WriteLine(Capture()));
        HostCommands.Register("platform", a => Engine.Platform = Enum.Parse<RuntimePlatform>(a[0], true));
        HostCommands.Register("android", Android);
        if (!HostCommands.Describers.Contains(Describe)) HostCommands.Describers.Add(Describe);
    }

    /// <summary>What `show` adds for these pieces: a bag's scale and clip, a soft mask's mode, a link's colour.</summary>
    public static string Describe(GameObject go)
    {
        var parts = new System.Collections.Generic.List<string>();
        var animancer = go.GetComponent<Animancer.AnimancerComponent>();
        if (animancer != null)
        {
            var state = animancer.Layers[0].CurrentState;
            parts.Add($"scale {go.transform.localScale.x.ToString("0.##", CultureInfo.InvariantCulture)}"
                      + (state != null && state.IsPlaying ? " playing " + state.Clip?.name : ""));
        }
        var mask = go.GetComponent<Coffee.UISoftMask.SoftMask>();
        if (mask != null) parts.Add("softmask " + mask.maskingMode);
        if (go.GetComponent<LinkLabel>() != null && go.GetComponent<TMPro.TMP_Text>() is TMPro.TMP_Text text)
            parts.Add($"color {(Color32)text.color}");
        return string.Join(" | ", parts);
    }

    /// <summary>The pointer leaves the last hovered object and enters target (null: leaves only).</summary>
    public static void Hover(GameObject target)
    {
        var es = EventSystem.current;
        var data = new PointerEventData(es);
        if (s_hovered != null) ExecuteEvents.ExecuteHierarchy(s_hovered, data, ExecuteEvents.pointerExitHandler);
        s_hovered = target;
        if (target != null && target.activeInHierarchy) ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);
    }

    /// <summary>What the ScreenCaptureManager gives on this platform and the size of one captured frame.</summary>
    public static string Capture()
    {
        var manager = ScreenCaptureManager.Instance;
        var capture = manager != null ? manager.GetScreenCapture() : null;
        if (capture == null) return $"capture on {Application.platform}: none";
        var frame = capture.CaptureFrame();
        return $"capture on {Application.platform}: {capture.GetType().Name} {capture.Width}x{capture.Height}, frame "
               + (frame != null ? $"{frame.width}x{frame.height} {frame.format}" : "none");
    }

    private static Vector2 Point(string[] a)
    {
        if (a.Length < 2) throw new ArgumentException("usage: X Y");
        return new Vector2(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture));
    }

    private static void Android(string[] a)
    {
        string what = a.Length > 0 ? a[0] : "status";
        var rest = a.Skip(1).ToArray();
        var mic = UnityEngine.Object.FindAnyObjectByType<AndroidMicrophoneController>();
        switch (what)
        {
            case "mics": MicrophonePluginInstance.SetDevices(rest); break;
            case "outputs":
                AudioOutputPluginInstance.SetDevices(rest.Select(d =>
                {
                    var p = d.Split(':', 3);
                    return new OutputDeviceInfo(int.Parse(p[0], CultureInfo.InvariantCulture), p[2], int.Parse(p[1], CultureInfo.InvariantCulture));
                }).ToArray());
                break;
            case "sdk": BuildVersion.SDK_INT = int.Parse(rest[0], CultureInfo.InvariantCulture); break;
            case "deny": Permission.UserGrants = false; break;
            case "select": mic.SelectMicrophone(string.Join(" ", rest)); break;
            case "status":
                var played = new float[4410];
                mic.TargetAudioSource.GetOutputData(played, 0);
                Console.Out.WriteLine($"mic: devices [{string.Join(" | ", mic.CurrentAvailableMicNames)}], selected '{mic.CurrentSelectedDeviceName}', "
                                      + $"streaming {mic.IsStreaming}, queued chunks {mic.GetAudioDataQueue().Count}, clip {mic.GetStreamingAudioClip()?.name ?? "none"}, "
                                      + $"source {(mic.TargetAudioSource.isPlaying ? "playing" : "stopped")} peak {played.Max(Math.Abs):0.###}, "
                                      + $"output preferred id {AudioOutputPluginInstance.PreferredDeviceId}");
                break;
            default: Console.Out.WriteLine("usage: android mics|outputs|sdk|deny|select|status ..."); break;
        }
    }
}
