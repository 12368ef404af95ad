// The kiosk's red-envelope game, background switcher and webcam frames, started as `dotnet run --project host --
// kiosk` starts them and driven like a user (keys, clicks, taps, the hidden mode button, the camera toggle); then
// the rules of the game's states and key bindings.
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Plays the kiosk after Start("kiosk") as a user would: keys, pointer and tap commands, clicks on
/// named objects, and time advanced by RunFor or by RunUntil with a limit. In the red-envelope
/// game, space starts it, and j, k, l or the pointer picks a bag that bursts into a QR code with a
/// 30-second countdown. b, the countdown or CloseAngpao closes it, and the chat panel is faded out
/// meanwhile. Other tests cycle the background with five quick clicks and check the camera preview
/// and the frames the agent receives.
/// </summary>
public class KioskGameTests : HostTest
{
    private const string Bags = "Angpao/FortuneBags/";
    // where the main camera sees the bags (screen pixels)
    private const string LeftBag = "586 774", MiddleBag = "960 774", RightBag = "1334 774";

    [Fact]
    public void RedEnvelope_StartPickQrCodeCountdownAndForceClose()
    {
        Start("kiosk");
        Key("space");
        RunFor(1f);
        Assert.True(IsShown(Bags + "BagLeft") && IsShown(Bags + "BagMiddle") && IsShown(Bags + "BagRight"));
        // One second after the start, the middle bag is at scale 1.3.
        Assert.Equal(1.3f, Find(Bags + "BagMiddle").transform.localScale.x, 3);
        RunFor(1.5f);
        Assert.Equal(0f, ChatAlpha());

        Key("k");
        RunFor(1f);
        // Picking hides the other two bags, and the picked one later bursts into the QR code.
        Assert.True(IsShown(Bags + "BagMiddle") && !IsShown(Bags + "BagLeft") && !IsShown(Bags + "BagRight"));
        // The countdown starts at 00:30 and reads 00:25 five seconds on, by which time the bag is
        // gone.
        RunUntil(() => IsShown("AngpaoCanvas/QRCode") && Countdown() == "00:30", 10f);
        RunUntil(() => Countdown() == "00:25", 6f);
        Assert.False(IsShown(Bags + "BagMiddle"));

        // b closes everything within the same frame, and the chat panel is back 2.5 s later.
        Key("b");
        Assert.False(IsShown("AngpaoCanvas/QRCode") || IsShown("AngpaoCanvas/CountDown") || IsShown("AngpaoCanvas/Overlay"));
        RunFor(2.5f);
        Assert.Equal(1f, ChatAlpha());
    }

    [Fact]
    public void BackgroundSwitcher_FiveQuickClicksCycleTheModesSavedForTheNextStart()
    {
        Start("kiosk");
        // The modes cycle NormalLandscape, White, Black and back to NormalLandscape.
        Assert.True(IsShown("Background/NormalLandscape"));
        FiveClicks();
        Assert.True(IsShown("Background/White") && !IsShown("Background/NormalLandscape"));
        // White hides and disables the settings and moves the chat panel to y 1000 with a height
        // of 1250.
        Assert.Equal((0f, false), (Get<CanvasGroup>("Settings").alpha, Get<CanvasGroup>("Settings").interactable));
        Assert.Equal(new Vector2(1000f, 1250f), ChatPanel());
        RunFor(1.5f);
        Command("click Background/ModeButton");          // a lone click times out
        RunFor(1.5f);
        FiveClicks();
        Assert.True(IsShown("Background/Black") && !IsShown("Background/White"));

        Start("kiosk");                                  // the next launch, same data folder
        // The mode chosen last is restored at start.
        Assert.True(IsShown("Background/Black"));
        FiveClicks();
        Assert.True(IsShown("Background/NormalLandscape") && !IsShown("Background/Black"));
        // Back in NormalLandscape, the panel is 1800 high and the settings show again.
        Assert.Equal(1800f, ChatPanel().y);
        Assert.Equal((1f, true), (Get<CanvasGroup>("Settings").alpha, Get<CanvasGroup>("Settings").interactable));
    }

    [Fact]
    public void Webcam_ListsTheCameraPreviewsItAndSendsAJpegFrameEveryHalfSecond()
    {
        Start("kiosk");
        // Frames can reach the agent only once the kiosk is connected and the agent is in its
        // room.
        RunUntil(() => Object.FindAnyObjectByType<LivekitController>().IsConnected && Kiosk.Agent.CurrentRoom != null);
        Click("Settings/Camera/Toggle");
        RunFor(1f);
        var dropdown = Get<TMP_Dropdown>("Settings/Camera/Dropdown");
        Assert.Equal(new[] { "Stand-in Camera" }, dropdown.options.Select(o => o.text));
        Assert.True(dropdown.interactable && IsShown("Settings/Camera/Live"));
        var preview = Get<RawImage>("Settings/Camera/Preview").texture;
        Assert.Equal((true, 1280, 720), (preview is WebCamTexture, preview.width, preview.height));

        int before = Frames().Length;
        RunFor(2f);
        var frames = Frames();
        // At one frame per half second, two seconds give four; three to five allows for timing.
        Assert.InRange(frames.Length - before, 3, 5);
        var frame = JObject.Parse(frames.Last());
        Assert.Equal((320, 240, false), ((int)frame["width"], (int)frame["height"], (bool)frame["isUSBCamera"]));
        // The image data is base64 JPEG, so its first two bytes are the JPEG start-of-image
        // marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, System.Convert.FromBase64String((string)frame["imageData"]).Take(2));

        Click("Settings/Camera/Toggle");
        // The short wait lets a frame already under way arrive before the count is taken.
        RunFor(0.2f);
        int stopped = Frames().Length;
        RunFor(2f);
        Assert.Equal(stopped, Frames().Length);
        Assert.Equal("no-camera", Get<RawImage>("Settings/Camera/Preview").texture.name);
        Assert.False(IsShown("Settings/Camera/Live"));
    }

    [Fact]
    public void Webcam_AMirroredFeedIsShownUprightAndATurnOffRightAfterChangingTheCameraKeepsItOff()
    {
        Start("kiosk");
        WebCamTexture.StandInDevices.Add("Second Camera");
        WebCamTexture.StandInVerticallyMirrored = true;
        Click("Settings/Camera/Toggle");
        RunFor(1f);
        // A uvRect of (0, 1, 1, -1) samples the texture bottom up, which turns a vertically
        // mirrored feed upright, on both the preview and the sent frame.
        var flipped = new Rect(0f, 1f, 1f, -1f);
        Assert.Equal((flipped, flipped), (Get<RawImage>("Settings/Camera/Preview").uvRect, Get<RawImage>("Settings/Camera/SentFrame").uvRect));

        Type("Settings/Camera/Dropdown", "Second Camera");
        Click("Settings/Camera/Toggle");                 // off, while the change waits half a second
        // One second is past the delayed change, and the camera must still be off.
        RunFor(1f);
        Assert.False(Get<Toggle>("Settings/Camera/Toggle").isOn || IsShown("Settings/Camera/Live"));
        Assert.Equal("no-camera", Get<RawImage>("Settings/Camera/Preview").texture.name);
    }

    // ---- rules

    [Fact]
    public void RedEnvelope_PointerPicksOnlyDuringTheGameAndOnlyOneBag()
    {
        Start("kiosk");
        Command("mouse " + LeftBag);                     // no game yet
        RunFor(0.2f);
        Key("space");
        RunFor(1f);
        Assert.True(IsShown(Bags + "BagLeft"));
        // During the game, the pointer over the left bag picks it.
        Command("mouse " + LeftBag);
        RunFor(1f);
        Command("tap " + RightBag);                      // a bag is already picked
        Key("k");
        RunFor(0.5f);
        // The later tap and key were ignored because a bag was already picked.
        Assert.True(IsShown(Bags + "BagLeft") && !IsShown(Bags + "BagMiddle") && !IsShown(Bags + "BagRight"));
        Key("b");

        Key("space");                                    // a forced close lets the game start again
        RunFor(1f);
        Command("tap " + RightBag);
        RunFor(1f);
        Assert.True(IsShown(Bags + "BagRight") && !IsShown(Bags + "BagLeft"));
    }

    [Fact]
    public void RedEnvelope_TheCountdownClosesTheGameAndAStartWhilePlayingIsIgnored()
    {
        Start("kiosk");
        Key("b");                                        // a stop outside the game only resets it
        Key("space");
        RunFor(1f);
        Command("mouse " + MiddleBag);
        RunFor(0.5f);
        Key("space");                                    // already running: the picked bag stays alone
        RunFor(1f);
        Assert.True(IsShown(Bags + "BagMiddle") && !IsShown(Bags + "BagLeft") && !IsShown(Bags + "BagRight"));
        // The countdown reaches 00:01 within 35 s, then the QR code and the countdown go and the
        // chat panel returns.
        RunUntil(() => IsShown("AngpaoCanvas/QRCode"), 10f);
        RunUntil(() => Countdown() == "00:01", 35f);
        RunUntil(() => !IsShown("AngpaoCanvas/QRCode"), 2f);
        Assert.False(IsShown("AngpaoCanvas/CountDown"));
        RunFor(2f);
        Assert.Equal(1f, ChatAlpha());

        // After a countdown close, a new game shows all three bags.
        Key("space");
        RunFor(1f);
        Assert.True(IsShown(Bags + "BagLeft") && IsShown(Bags + "BagMiddle") && IsShown(Bags + "BagRight"));
    }

    [Fact]
    public void RedEnvelope_ABagPickedBeforeItGrowsBurstsAndAClosedGameHidesItsQrCodeAndClosesNoLaterGame()
    {
        Start("kiosk");
        Key("space");
        Key("k");                                        // the middle bag is still waiting to grow
        RunUntil(() => IsShown("AngpaoCanvas/QRCode"), 10f, "the picked bag never burst");
        Game().CloseAngpao();                            // during the countdown
        // CloseAngpao hides the QR code and overlay at once.
        Assert.False(IsShown("AngpaoCanvas/QRCode") || IsShown("AngpaoCanvas/Overlay"));

        RunFor(1f);
        Key("space");                                    // the closed game's countdown leaves this one alone
        RunFor(1f);
        Key("j");
        RunUntil(() => IsShown("AngpaoCanvas/QRCode"), 10f);
        RunFor(27f);                                     // past the closed game's 30 s, within this one's
        Assert.True(IsShown("AngpaoCanvas/QRCode"));
    }

    /// <summary>
    /// j, k and l pick the left, middle and right bag, and only that bag stays shown.
    /// </summary>
    [Theory]
    [InlineData("j", "BagLeft")]
    [InlineData("k", "BagMiddle")]
    [InlineData("l", "BagRight")]
    public void RedEnvelope_KeyBindingsPickTheirBag(string key, string bag)
    {
        Start("kiosk");
        Key("space");
        RunFor(1f);
        Key(key);
        RunFor(1f);
        Assert.Equal(new[] { bag }, new[] { "BagLeft", "BagMiddle", "BagRight" }.Where(b => IsShown(Bags + b)));
    }

    // ---- helpers

    private void FiveClicks()
    {
        // After the five clicks, one frame runs so the switch takes effect before the checks.
        for (int i = 0; i < 5; i++) Command("click Background/ModeButton");
        Engine.Frame();
    }

    private static Angpao Game() => Object.FindAnyObjectByType<Angpao>();

    private string Countdown() => Get<TMP_Text>("AngpaoCanvas/CountDown/Time").text;

    private float ChatAlpha() => Get<CanvasGroup>("Canvas (ChatSystem)/ChatPanel").alpha;

    private Vector2 ChatPanel()
    {
        var rt = Get<RectTransform>("Canvas (ChatSystem)/ChatPanel");
        // The vector holds the panel's anchored y and its height, not a width and height.
        return new Vector2(rt.anchoredPosition.y, rt.sizeDelta.y);
    }

    private static string[] Frames() => Kiosk.Agent.Received.Where(r => r.topic == "face-frame-data").Select(r => r.text).ToArray();
}
