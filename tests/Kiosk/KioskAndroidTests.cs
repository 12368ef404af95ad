// The kiosk's Android pieces, started as `dotnet run --project host -- kiosk --android` starts them: the microphone
// plug-in controller (and the older PluginInit panel), the audio-output picker and AudioPluginManager, and the
// screen capture; then the rules they rest on: the chunks' gain, noise gate and clamp, and the device lists'
// parsing.
using System;
using System.Collections.Generic;
using System.Linq;
using Metaverse.ScreenCapture;
using TMPro;
using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Android.Plugins;
using Xunit;

/// <summary>
/// Starts the kiosk with --android and works its Android parts through host commands. The "android"
/// commands set the permission answer, the chosen microphone, and the microphone and output lists.
/// Audio checks go through Played, which gathers only the samples added since the previous frame,
/// and Levels, which reduces them to distinct magnitudes. The screen capture test switches the
/// platform to see which capture the manager returns.
/// </summary>
public class KioskAndroidTests : HostTest
{
    /// <summary>
    /// Path prefix of the microphone controller's object and its buttons.
    /// </summary>
    private const string Mic = "Android/Microphone/";

    [Fact]
    public void Microphone_StreamsTheChosenDeviceIntoItsAudioSourceAndStops()
    {
        Start("kiosk", "--android");
        var mic = Get<AndroidMicrophoneController>(Mic + KioskPieces.MicObjectName);
        // Two microphones are reported at start.
        Assert.Equal(new[] { "Built-in Microphone", "USB Headset: Mic" }, mic.CurrentAvailableMicNames);

        Click(Mic + "Start");                       // the first start only asks for the permission
        Assert.True(Permission.HasUserAuthorizedPermission(Permission.Microphone));
        Assert.False(mic.IsStreaming);
        // Picks the device before the second Start, so streaming uses it.
        Command("android select USB Headset: Mic");
        Click(Mic + "Start");
        Assert.True(mic.IsStreaming);
        Assert.Equal("USB Headset: Mic", mic.CurrentSelectedDeviceName);
        // The loudest sample played over one second is the 0.3 level.
        Assert.Equal(0.3f, Played(mic.TargetAudioSource, 1f).Max(), 3);

        Click(Mic + "Stop");
        Assert.False(mic.IsStreaming);
        Assert.False(mic.TargetAudioSource.isPlaying);
        // Stopping also drops the clip, not just playback.
        Assert.Null(mic.TargetAudioSource.clip);
    }

    [Fact]
    public void RoomMicrophone_AsksForThePermissionAndIsNotPublishedWithoutIt()
    {
        Start("kiosk", "--android");
        // The permission is refused before the check runs, so the dialog's answer is logged as
        // denied.
        Command("android deny");
        RunUntil(() => Logs.Any(l => l.message.Contains("Permission check complete")));
        Assert.Contains(Logs, l => l.message == "Permission dialog: android.permission.RECORD_AUDIO -> denied");
        // Without the permission, publishing the room microphone ends with Success: False.
        Click("Canvas/MicrophonePanel/MicrophoneToggle");
        RunUntil(() => Logs.Any(l => l.message.Contains("Publish sequence finished")));
        Assert.Contains(Logs, l => l.message.Contains("Publish sequence finished. Success: False"));
    }

    [Fact]
    public void PluginInit_ListsTheMicrophonesAndStreamsTheDropdownsChoice()
    {
        Start("kiosk", "--android");
        // Typing into a dropdown picks the option with that text.
        Type("Android/PluginTest/Microphones", "USB Headset: Mic");
        Click("Android/PluginTest/Start");
        var source = Get<PluginInit>("Android/PluginTest").audioSource;
        Assert.Equal("Status: Streaming: USB Headset: Mic", Get<TMP_Text>("Android/PluginTest/Status").text);
        Assert.Equal(0.3f, Played(source, 1f).Max(), 3);
        Assert.DoesNotContain(0f, Played(source, 1f));   // once going, no chunk's tail is dropped

        // The new list lacks the streaming microphone. Playback therefore stops, the status asks
        // for a new choice, and the dropdown shows only the remaining device.
        Command("android mics \"Built-in Microphone\"");
        RunFor(0.2f);
        Assert.Equal("Status: Previous mic disconnected. Select new mic.", Get<TMP_Text>("Android/PluginTest/Status").text);
        Assert.False(source.isPlaying);
        Assert.Equal(new[] { "Built-in Microphone" }, Get<TMP_Dropdown>("Android/PluginTest/Microphones").options.Select(o => o.text));
    }

    [Fact]
    public void AudioOutput_ListsTheOutputsAndRoutesToTheChosenOne()
    {
        Start("kiosk", "--android");
        var dropdown = Get<TMP_Dropdown>("Android/AudioOutput/Dropdown");
        Assert.Equal(new[] { "System Default", "Stand-in Phone", "Stand-in Phone (Earpiece #3)", "Wired Headphones" }, dropdown.options.Select(o => o.text));

        // Picking "Wired Headphones" sets the preferred device id to 21.
        Type("Android/AudioOutput/Dropdown", "Wired Headphones");
        Assert.Equal(21, AudioOutputPluginInstance.PreferredDeviceId);
        Command("android outputs \"2:2:Stand-in Phone\"");
        RunFor(0.2f);
        // The chosen output is gone from the new list, so the dropdown falls back to index 0,
        // "System Default".
        Assert.Equal(0, dropdown.value);
        Assert.Equal(new[] { "System Default", "Stand-in Phone" }, dropdown.options.Select(o => o.text));

        Click("Android/AudioPlugin/Refresh");           // AudioPluginManager only reports that it is not on Android
        Assert.Contains("Not on Android. Hiding device selection UI.", Get<TMP_Text>("Android/AudioPlugin/Output").text);
        Assert.False(IsShown("Android/AudioPlugin/DevicePicker"));
    }

    [Fact]
    public void ScreenCapture_GivesAFrameOfTheScreenOffWindowsAndTheDesktopCaptureOnWindows()
    {
        Start("kiosk");
        // Sets the screen size, which the captured frame must match.
        Command("screen 1280 720");
        var capture = ScreenCaptureManager.Instance.GetScreenCapture();
        Assert.IsType<UnityScreenCapture>(capture);
        var frame = capture.CaptureFrame();
        Assert.Equal((1280, 720), (frame.width, frame.height));

        ScreenCaptureManager.Instance.StopCapture();
        // After stopping the current capture, the platform is switched, so the manager tries a new
        // capture. That attempt fails and is logged as an error.
        Command("platform WindowsPlayer");
        Assert.Null(ScreenCaptureManager.Instance.GetScreenCapture());   // user32/gdi32 exist only on Windows
        Assert.Contains(Errors, e => e.StartsWith("WindowsScreenCapture initialization failed") && e.Contains("user32"));
    }

    // ---- rules

    [Fact]
    public void Microphone_GainIsAppliedBeforeTheNoiseGateAndTheClamp()
    {
        Start("kiosk", "--android");
        Click(Mic + "Start");
        Click(Mic + "Start");
        var source = Get<AndroidMicrophoneController>(Mic + KioskPieces.MicObjectName).TargetAudioSource;

        // speech 0.3 passes, room noise 0.003 (RMS under the 0.008 gate) is cut
        Assert.Equal(new[] { 0.3f }, Levels(source));
        // x2.5: speech 0.75, noise 0.0075 still under the gate
        Type(Mic + "Gain", "2.5");
        // The label shows the gain followed by "x".
        Assert.Equal("Gain: 2.5x", Get<TMP_Text>(Mic + "GainText").text);
        Assert.Equal(new[] { 0.75f }, Levels(source));
        // x5: speech clamped to 1, noise 0.015 now over the gate
        Type(Mic + "Gain", "5");
        // Levels sorts ascending, so the noise level 0.015 comes before the clamped speech level
        // 1.
        Assert.Equal(new[] { 0.015f, 1f }, Levels(source));
    }

    [Fact]
    public void DeviceLists_AnErrorEntryEmptyNamesAndRepeatedOutputNames()
    {
        Start("kiosk", "--android");
        var mic = Get<AndroidMicrophoneController>(Mic + KioskPieces.MicObjectName);
        var outputs = Get<TMP_Dropdown>("Android/AudioOutput/Dropdown");

        // A list made of an "Error:" entry leaves no microphones. In the next list, the empty name
        // is dropped.
        Command("android mics \"Error: audio service died\"");
        RunFor(0.2f);
        Assert.Empty(mic.CurrentAvailableMicNames);
        Command("android mics \"\" \"Built-in Microphone\"");
        RunFor(0.2f);
        Assert.Equal(new[] { "Built-in Microphone" }, mic.CurrentAvailableMicNames);

        // The repeated name "Buds" keeps its plain form the first time. The second entry,
        // "6:7:Buds", becomes "Buds (BT SCO #6)", with its first field after the '#'.
        Command("android outputs \"5:8:Buds\" \"6:7:Buds\" \"9:2:Speaker\"");
        RunFor(0.2f);
        Assert.Equal(new[] { "System Default", "Buds", "Buds (BT SCO #6)", "Speaker" }, outputs.options.Select(o => o.text));
        // An error entry replaces the whole list, including "System Default", with only its
        // message.
        Command("android outputs \"-1:0:Error: no audio service\"");
        RunFor(0.2f);
        Assert.Equal(new[] { "Error: no audio service" }, outputs.options.Select(o => o.text));
    }

    // ---- helpers

    /// <summary>Every sample the source plays over the next game seconds.</summary>
    private static List<float> Played(AudioSource source, float seconds)
    {
        // The buffer holds 4410 samples, so at most that many are taken from one frame.
        var all = new List<float>();
        var buffer = new float[4410];
        // The loop counts game time, which the engine's speed-up shortens in real time.
        float end = Time.time + seconds;
        double last = AudioSettings.dspTime;
        while (Time.time < end)
        {
            Engine.Frame();
            double now = AudioSettings.dspTime;
            // The number of samples played since the last frame is the DSP time elapsed times the
            // clip's frequency. For example, 0.02 s at 44100 Hz gives 882.
            int fresh = Math.Min(buffer.Length, (int)((now - last) * source.clip.frequency));
            last = now;
            // GetOutputData fills the buffer with the latest samples of channel 0, so the last
            // `fresh` entries are the new ones.
            source.GetOutputData(buffer, 0);
            all.AddRange(buffer.Skip(buffer.Length - fresh));
        }
        return all;
    }

    /// <summary>The distinct non-zero sample magnitudes played over two seconds, after half a second to settle.</summary>
    private float[] Levels(AudioSource source)
    {
        RunFor(0.5f);
        // Settles for 0.5 s, then rounds each sample's magnitude to three places and drops zeros
        // and repeats. For example, samples of 0.3, -0.3 and 0 give just [0.3].
        return Played(source, 2f).Select(v => (float)Math.Round(Math.Abs(v), 3)).Where(v => v > 0f).Distinct().OrderBy(v => v).ToArray();
    }
}
