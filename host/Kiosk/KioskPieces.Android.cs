// The kiosk scene's Android pieces: the microphone plug-in controller (its gain slider and text, the audio source
// it streams into, start/stop buttons wired as the scene file wires them), the older PluginInit test panel with
// its microphone dropdown and status texts, the audio-output device picker and the AudioPluginManager panel, and
// the ScreenCaptureManager. They are built on every platform: off Android each runs its own non-Android path.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class KioskPieces
{
    /// <summary>The microphone controller's object: its name is what the plug-in's callbacks address.</summary>
    public const string MicObjectName = "AndroidMicrophone";

    public static void BuildAndroid(GameObject sceneRoot)
    {
        var canvas = Canvas("Android", 50);

        var micPanel = Panel(canvas, "Microphone", 500, 300);
        var micObject = HostBuild.Child(micPanel.transform, MicObjectName, ui: true);
        var mic = micObject.AddComponent<AndroidMicrophoneController>();
        mic.Set("<TargetAudioSource>k__BackingField", micObject.AddComponent<AudioSource>());
        // what a UI script subscribed to the controller's events would show
        mic.OnStatusMessage += status => Console.Out.WriteLine("[mic status] " + status);
        mic.OnMicrophoneListUpdated += (names, selected) => Console.Out.WriteLine($"[mic list] [{string.Join(" | ", names)}] selected '{selected}'");
        mic.SoftwareGainSlider = Slider(micPanel.transform, "Gain");
        mic.SoftwareGainValueText = Text(micPanel.transform, "GainText", "");
        Button(micPanel.transform, "Start", mic.StartSelectedMicrophone);
        Button(micPanel.transform, "Stop", mic.StopMicrophone);

        var testPanel = Panel(canvas, "PluginTest", 500, 300);
        var test = testPanel.AddComponent<PluginInit>();
        test.audioSource = testPanel.AddComponent<AudioSource>();
        test.microphoneDropdown = Dropdown(testPanel.transform, "Microphones");
        test.statusText = Text(testPanel.transform, "Status", "");
        test.rawPluginMicListText = Text(testPanel.transform, "RawList", "");
        Button(testPanel.transform, "Start", test.TriggerStartSelectedMicrophone);
        Button(testPanel.transform, "Stop", test.TriggerStopSelectedMicrophone);
        Button(testPanel.transform, "Add", test.AddTest);
        Button(testPanel.transform, "Toast", test.ToastTest);

        var outputPanel = Panel(canvas, "AudioOutput", 500, 120);
        outputPanel.AddComponent<AndroidAudioOutputController>().outputDeviceDropdown = Dropdown(outputPanel.transform, "Dropdown");

        var managerPanel = Panel(canvas, "AudioPlugin", 500, 300);
        var manager = managerPanel.AddComponent<AudioPluginManager>();
        manager.outputText = Text(managerPanel.transform, "Output", "");
        manager.availableDevicesDropdown = Dropdown(Panel(managerPanel.transform, "DevicePicker", 400, 80).transform, "Dropdown");
        Button(managerPanel.transform, "Refresh", manager.RefreshAndPopulateDeviceDropdown);
        Button(managerPanel.transform, "Bluetooth", manager.RequestSwitchToBluetooth);
        Button(managerPanel.transform, "Wired", manager.RequestSwitchToWired);
        Button(managerPanel.transform, "Speaker", manager.RequestSwitchToSpeaker);

        HostBuild.Child(null, "ScreenCaptureManager").AddComponent<Metaverse.ScreenCapture.ScreenCaptureManager>();
    }
}
