// The kiosk's UI pieces, started as `dotnet run --project host -- kiosk` starts them and driven like a user: the
// graphics settings, the canvas and chat panel layout, the webcam panel, the sprite buttons, tabs, fades, link
// label, soft mask, second chat overlay and validated inputs; then the rules of the resolution and quality choice.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Coffee.UISoftMask;
using Xunit;

/// <summary>
/// Each test starts the kiosk afresh with Start and drives it through Click, Type and Command.
/// RunFor is called before any assertion that depends on a fade, a layout change or restored
/// settings. The assertions then read Unity's global state (QualitySettings, Application, Screen,
/// PlayerPrefs) or components found by path.
/// </summary>
public class KioskPiecesTests : HostTest
{
    /// <summary>
    /// Path prefix for the graphics controls; each control's path is this prefix plus its name, as
    /// in Graphics + "Quality".
    /// </summary>
    private const string Graphics = "Settings/Graphics/";

    /// <summary>
    /// Sets every graphics control once and checks the live values. It then starts the kiosk a
    /// second time and expects the same five values back, plus a dropdown caption and a toggle that
    /// match them.
    /// </summary>
    [Fact]
    public void GraphicsSettings_ChosenFromThePanelAreAppliedSavedAndRestored()
    {
        Start("kiosk");
        // The short run lets the graphics panel settle after start before its controls are
        // changed.
        RunFor(0.3f);
        Type(Graphics + "Quality", "High");
        Type(Graphics + "Framerate", "60");
        Type(Graphics + "Resolution", "1280x720 60 Hz");
        // The fullscreen toggle starts on, so this one click turns fullscreen off, which is why
        // the tuple expects false.
        Click(Graphics + "Fullscreen");
        // The quality name "High" is level 3 as read by QualitySettings.GetQualityLevel(); the
        // resolution sets the width and height, and the frame rate goes to
        // Application.targetFrameRate.
        Assert.Equal((3, 60, 1280, 720, false), (QualitySettings.GetQualityLevel(), Application.targetFrameRate, Screen.width, Screen.height, Screen.fullScreen));

        Start("kiosk");                                  // the next launch, same data folder
        RunFor(0.3f);
        Assert.Equal((3, 60, 1280, 720, false), (QualitySettings.GetQualityLevel(), Application.targetFrameRate, Screen.width, Screen.height, Screen.fullScreen));
        // The caption is checked on its own because the restored level must be shown in the panel,
        // not only applied.
        Assert.Equal("High", Get<TMP_Dropdown>(Graphics + "Quality").captionText.text);
        Assert.False(Get<Toggle>(Graphics + "Fullscreen").isOn);
    }

    /// <summary>
    /// Starts in the default landscape window and resizes the screen with the screen command: first
    /// a phone in portrait, then a tablet in portrait, then a desktop in landscape. After each
    /// change it reads the scaler, the character's x position and the chat panel's height.
    /// </summary>
    [Fact]
    public void Layout_CanvasAndChatPanelFollowTheScreensOrientationAndDeviceClass()
    {
        Start("kiosk");
        RunFor(0.3f);
        var scaler = Get<CanvasScaler>("Settings");
        var character = GameObject.FindGameObjectWithTag("Character").transform;
        // In landscape the reference resolution is 5632x3168, matched fully to height (1), with
        // the character shifted to x = -0.6. In portrait the values become 2560x1440, matched to
        // width (0), with x = 0.
        Assert.Equal((new Vector2(5632, 3168), 1f, -0.6f), (scaler.referenceResolution, scaler.matchWidthOrHeight, character.position.x));

        // 1080x1920 is taller than wide, so the portrait values and the portrait background apply;
        // RunFor(0.1f) lets the layout update before the reads.
        Command("screen 1080 1920");
        RunFor(0.1f);
        Assert.Equal((new Vector2(2560, 1440), 0f, 0f), (scaler.referenceResolution, scaler.matchWidthOrHeight, character.position.x));
        Assert.True(IsShown("Background/NormalPortrait") && !IsShown("Background/NormalLandscape"));
        Assert.Equal(1800f, ChatPanelHeight());        // a phone
        // 1536x2048 is also portrait, yet the expected height drops from 1800 to 1600, so the
        // device class sets the height, not only the orientation.
        Command("screen 1536 2048");
        RunFor(0.1f);
        Assert.Equal(1600f, ChatPanelHeight());        // a tablet
        // Back in landscape at 1920x1080, the height becomes 2780 and the landscape background
        // returns.
        Command("screen 1920 1080");
        RunFor(0.1f);
        Assert.Equal(2780f, ChatPanelHeight());        // a desktop
        Assert.True(IsShown("Background/NormalLandscape"));
    }

    /// <summary>
    /// Reads each button's sprite name after hovers and clicks. Chat and Home share one selection,
    /// so selecting Home drops Chat back to its normal sprite.
    /// </summary>
    [Fact]
    public void SpriteButtons_ShowHoverAndKeepOneSelected()
    {
        Start("kiosk");
        // hover puts the pointer over the button without clicking, so the hovered sprite must show
        // before any selection.
        Command("hover Settings/UpperButtons/Chat");
        Assert.Equal("chat-hovered", Sprite("Settings/UpperButtons/Chat"));
        Click("Settings/UpperButtons/Chat");
        Assert.Equal("chat-selected", Sprite("Settings/UpperButtons/Chat"));
        Command("hover Settings/UpperButtons/Home");
        Click("Settings/UpperButtons/Home");
        // Only one button stays selected: Home takes the selected sprite and Chat returns to
        // normal rather than hovered, since the pointer has moved to Home.
        Assert.Equal(("home-selected", "chat-normal"), (Sprite("Settings/UpperButtons/Home"), Sprite("Settings/UpperButtons/Chat")));
        Click("Settings/UpperButtons/Home");             // a second click deselects; the pointer is still on it
        Assert.Equal("home-hovered", Sprite("Settings/UpperButtons/Home"));
    }

    /// <summary>
    /// General is the page shown at start. Clicking DisplayTab shows its page alone, swaps the two
    /// tab sprites and swaps the label colours.
    /// </summary>
    [Fact]
    public void Tabs_ShowOnePageAndMarkItsButton()
    {
        Start("kiosk");
        Assert.True(IsShown("Settings/Tabs/GeneralPage") && !IsShown("Settings/Tabs/DisplayPage"));
        Click("Settings/Tabs/DisplayTab");
        Assert.True(IsShown("Settings/Tabs/DisplayPage") && !IsShown("Settings/Tabs/GeneralPage") && !IsShown("Settings/Tabs/AboutPage"));
        Assert.Equal(("tab-active", "tab-inactive"), (Sprite("Settings/Tabs/DisplayTab"), Sprite("Settings/Tabs/GeneralTab")));
        // The active label is (255, 240, 221) and the inactive one (126, 68, 44), both opaque,
        // compared as Color32 against faceColor.
        Assert.Equal(new Color32(255, 240, 221, 255), Get<TMP_Text>("Settings/Tabs/DisplayTab/Label").faceColor);
        Assert.Equal(new Color32(126, 68, 44, 255), Get<TMP_Text>("Settings/Tabs/GeneralTab/Label").faceColor);
    }

    [Fact]
    public void Fades_ShowAndHideTheHelpCanvasAndToggleTheInfoPanel()
    {
        Start("kiosk");
        Click("Settings/HelpButton");
        Assert.True(IsShown("Help"));
        // Right after the click the canvas is already shown, but its alpha is still below 0.5, so
        // it fades in rather than appearing at full opacity.
        Assert.True(Get<CanvasGroup>("Help").alpha < 0.5f);
        // 1.2 s is enough for the fade to reach alpha 1; the same wait follows every show and hide
        // below.
        RunFor(1.2f);
        Assert.Equal(1f, Get<CanvasGroup>("Help").alpha);
        Click("Help/CloseButton");
        RunFor(1.2f);
        Assert.False(IsShown("Help"));
        Click("Settings/HelpButton");
        RunFor(1.2f);
        Click("Help/CloseButton");
        // Only 0.3 s after closing, the fade-out is still running when the help button is clicked
        // again.
        RunFor(0.3f);
        Click("Settings/HelpButton");                    // shown again while it fades out: stays
        RunFor(1.2f);
        Assert.Equal((true, 1f), (IsShown("Help"), Get<CanvasGroup>("Help").alpha));

        // The info button toggles the panel: one click fades it in to alpha 1, the next fades it
        // out and hides it.
        Click("Settings/InfoButton");
        RunFor(1.2f);
        Assert.True(IsShown("Settings/InfoPanel"));
        Assert.Equal(1f, Get<CanvasGroup>("Settings/InfoPanel").alpha);
        Click("Settings/InfoButton");
        RunFor(1.2f);
        Assert.False(IsShown("Settings/InfoPanel"));
        Click("Settings/InfoButton");
        RunFor(1.2f);
        Click("Settings/InfoButton");
        // Again 0.3 s leaves the fade-out midway, so the next click lands on a panel that is still
        // fading.
        RunFor(0.3f);
        Click("Settings/InfoButton");                    // toggled again while it fades out: comes back
        RunFor(1.2f);
        Assert.Equal((true, 1f), (IsShown("Settings/InfoPanel"), Get<CanvasGroup>("Settings/InfoPanel").alpha));
    }

    [Fact]
    public void LinkLabel_TurnsBlueUnderThePointerAndOpensItsUrl()
    {
        Start("kiosk");
        // The text component is fetched once and its colour is read after each hover change.
        var text = Get<TMP_Text>("Settings/Link");
        Command("hover Settings/Link");
        Assert.Equal(Color.blue, text.color);
        // Console output is redirected to a StringWriter for the click only. The finally block
        // restores the previous writer even if the click throws, so later output is not captured
        // here.
        var printed = new StringWriter();
        var console = Console.Out;
        Console.SetOut(printed);
        try { Click("Settings/Link"); }
        finally { Console.SetOut(console); }
        // The captured output must contain the [OpenURL] line with the label's address.
        Assert.Contains("[OpenURL] https://example.com", printed.ToString());
        // hover with no path takes the pointer off every element, so the label goes back to white.
        Command("hover");
        Assert.Equal(Color.white, text.color);
    }

    [Fact]
    public void SoftMask_IsPlainAtTheTopOfTheNoticesAndSoftBelow()
    {
        Start("kiosk");
        var mask = Get<SoftMask>("Settings/Notices/Viewport");
        // At the start, with the list at its top, the mask is in Normal mode.
        Assert.Equal(SoftMask.MaskingMode.Normal, mask.maskingMode);
        // 0.5 is a position in the middle of the list, where the mask switches to SoftMasking.
        Command("scroll Settings/Notices 0.5");
        Assert.Equal(SoftMask.MaskingMode.SoftMasking, mask.maskingMode);
        // The test treats 0.99 as next to the top, where the mask goes back to Normal.
        Command("scroll Settings/Notices 0.99");
        Assert.Equal(SoftMask.MaskingMode.Normal, mask.maskingMode);
    }

    [Fact]
    public void ChatOverlay_OpensChangesChannelAndClosesOnAClickOutside()
    {
        Start("kiosk");
        // The overlay's chat panel starts hidden until its toggle button is clicked.
        Assert.False(IsShown("ChatOverlay/ChatPanel"));
        Click("ChatOverlay/ChatToggleButton");
        Assert.True(IsShown("ChatOverlay/ChatPanel") && IsShown("ChatOverlay/InputPanel"));
        // Opening the overlay also focuses the input field, so the user can type without another
        // click.
        Assert.True(Get<TMP_InputField>("ChatOverlay/InputPanel/InputField").isFocused);

        Click("ChatOverlay/ChannelButton");
        // The channel list is read from every TMP_Text under Content in hierarchy order, so the
        // three options must be the only texts there.
        Assert.Equal(new[] { "Canal 1", "Canal 2", "Canal 3" },
            Find("ChatOverlay/ChannelScrollView/Viewport/Content").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        // Each option object is named Option_ plus its channel name, so choosing Canal 2 clicks
        // Option_Canal 2.
        Click("ChatOverlay/ChannelScrollView/Viewport/Content/Option_Canal 2");
        Assert.Equal("Canal 2", Get<TMP_Text>("ChatOverlay/ChannelButton/Label").text);
        Assert.False(IsShown("ChatOverlay/ChannelScrollView"));
        // Logs holds the captured Unity log; the change must appear there with exactly this
        // message.
        Assert.Contains(Logs, l => l.message == "[ChatOverlay] channel changed to Canal 2");

        Command("mouse 400 540");                        // on the chat panel: stays open
        RunFor(0.1f);
        Assert.True(IsShown("ChatOverlay/ChatPanel"));
        Command("mouse 1700 540");                       // elsewhere: closes
        RunFor(0.1f);
        Assert.False(IsShown("ChatOverlay/ChatPanel") || IsShown("ChatOverlay/InputPanel"));

        // ForceOpen is called directly on the controller rather than through the toggle button.
        var chat = Get<ChatUIController>("ChatOverlay");
        chat.ForceOpen();
        chat.ForceOpen();                                // already open: stays open
        Assert.True(IsShown("ChatOverlay/ChatPanel"));
        Engine.MouseAttached = false;                    // a touch-only device
        // On the touch path the test requires only that a tap outside the panel logs no exception;
        // it does not check whether the panel closes.
        Command("tap 1700 540");
        RunFor(0.1f);
        Assert.DoesNotContain(Logs, l => l.type == LogType.Exception);
    }

    [Fact]
    public void Validators_KeepDigitsAndFormatAPhoneNumber()
    {
        Start("kiosk");
        // The letters in "12ab34" are dropped and the digits are kept in order, which gives 1234.
        Type("Settings/PinInput", "12ab34");
        Assert.Equal("1234", Get<TMP_InputField>("Settings/PinInput").text);
        // Ten digits are grouped 3-3-4 with the first three in parentheses, so 5551234567 becomes
        // (555) 123-4567.
        Type("Settings/PhoneInput", "5551234567");
        Assert.Equal("(555) 123-4567", Get<TMP_InputField>("Settings/PhoneInput").text);
    }

    // ---- rules

    [Theory]
    [InlineData(512, 0, 30)]
    [InlineData(1024, 1, 60)]
    [InlineData(2048, 2, 90)]
    [InlineData(4096, 3, 120)]
    public void GraphicsSettings_FirstLaunchPicksTheLevelAndFrameRateByMemory(int graphicsMemoryMB, int level, int fps)
    {
        // The rows map graphics memory to a level and frame rate: 512 MB gives level 0 at 30 fps,
        // and each doubling up to 4096 MB adds one level and 30 fps. The assertion holds the cases
        // to a machine with at least 8000 MB of system memory.
        Assert.True(SystemInfo.systemMemorySize >= 8000, "these cases assume a machine with 8 GB of memory or more");
        // The handler sets the reported graphics memory when the engine resets during Start, so
        // this row's value is the one the first launch sees. The finally block detaches it even if
        // Start throws, so later starts keep the default.
        Action machine = () => Engine.GraphicsMemoryMB = graphicsMemoryMB;
        Engine.Resetting += machine;
        try { Start("kiosk"); }
        finally { Engine.Resetting -= machine; }
        RunFor(0.3f);
        Assert.Equal((level, fps), (QualitySettings.GetQualityLevel(), Application.targetFrameRate));
        // The frame rate is saved by its position in {30, 60, 90, 120}, not by value, so 120 fps
        // is stored as 3; the quality level is saved as it is.
        Assert.Equal((level, new[] { 30, 60, 90, 120 }.ToList().IndexOf(fps)), (PlayerPrefs.GetInt("GraphicsQuality"), PlayerPrefs.GetInt("Framerate")));
    }

    [Fact]
    public void GraphicsSettings_ResolutionsLargestFirstSavedByPositionQualityScalesTheUi()
    {
        Start("kiosk");
        RunFor(0.3f);
        var resolutions = Get<TMP_Dropdown>(Graphics + "Resolution");
        // The options run from the largest resolution to the smallest, each written as width x
        // height and refresh rate.
        Assert.Equal(new[] { "2560x1440 60 Hz", "1920x1080 60 Hz", "1600x900 60 Hz", "1366x768 60 Hz", "1280x720 60 Hz" }, resolutions.options.Select(o => o.text));
        Assert.Equal(1, resolutions.value);             // the window's own size
        Type(Graphics + "Resolution", "1600x900 60 Hz");
        // The choice is saved by its position in that list: 1600x900 is third, so it is stored as
        // 2.
        Assert.Equal(2, PlayerPrefs.GetInt("ResolutionIndex"));

        // The scaler on the first Canvas found is the one whose scaleFactor the quality choice
        // changes.
        var scaler = UnityEngine.Object.FindFirstObjectByType<Canvas>().GetComponent<CanvasScaler>();
        Type(Graphics + "Quality", "Ultra");
        // Ultra is level 5 with a UI scale of 1.25; Low below is level 1 at 0.85, and the saved
        // GraphicsQuality holds that same level.
        Assert.Equal((5, 1.25f), (QualitySettings.GetQualityLevel(), scaler.scaleFactor));
        Type(Graphics + "Quality", "Low");
        Assert.Equal((1, 0.85f, 1), (QualitySettings.GetQualityLevel(), scaler.scaleFactor, PlayerPrefs.GetInt("GraphicsQuality")));
        Type(Graphics + "Framerate", "90");
        // 90 is applied to Application.targetFrameRate at once, while PlayerPrefs keeps its list
        // position, 2.
        Assert.Equal((90, 2), (Application.targetFrameRate, PlayerPrefs.GetInt("Framerate")));
    }

    // ---- helpers

    private string Sprite(string path) => Get<Image>(path).sprite.name;

    /// <summary>
    /// Reads sizeDelta.y, the height the layout gives the chat panel; the Layout test compares it
    /// with 1800, 1600 and 2780.
    /// </summary>
    private float ChatPanelHeight() => Get<RectTransform>("Canvas (ChatSystem)/ChatPanel").sizeDelta.y;
}
