// The kiosk's chat bar, microphone and agent topics: sending a message, the agent's reply locking the bar,
// user transcriptions, the interrupt, the microphone's publishing, muting, devices and level, every topic the
// agent may send; then the rules: both packet forms, the chat's sentence merging, its cap and idle clear.
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives the running kiosk as its agent and user would, one scenario per test, each beginning with
/// StartKiosk. Agent.Send puts a topic and its text into the room, and Click, TypeInBar and Command
/// act on the UI. RunUntil and RunFor then advance frames until the result can be checked. Boxes()
/// reads the chat boxes in display order as (object name, sender, text) tuples, and ReceivedByAgent
/// lists what the agent got under a topic. The later tests pin down the rules: packet forms,
/// sentence merging, the ten-box cap and the idle clear.
/// </summary>
public class KioskChatTests : KioskTest
{
    /// <summary>
    /// Locked needs all three at once: the input field not interactable, the stop icon shown and
    /// the send icon hidden. So !BarLocked already holds when any one of them differs.
    /// </summary>
    private bool BarLocked => !Find(Bar + "UserInputField").GetComponent<InputField>().interactable
                              && IsShown(Bar + "StopIcon") && !IsShown(Bar + "SendIcon");

    /// <summary>
    /// The kiosk is the only participant whose identity starts with "participant-". Its track id is
    /// null while it publishes nothing, and a changed id shows the microphone was published again.
    /// </summary>
    private string MicTrack => Server.ListParticipants(KioskRoom).Single(p => p.Identity.StartsWith("participant-")).Tracks.SingleOrDefault();

    [Fact]
    public void A_sent_message_shows_as_the_users_box_and_reaches_the_agent_whose_reply_locks_the_bar_until_it_ends()
    {
        StartKiosk();
        SendMessage("Hello there");
        // The user's box comes first, with the sender "Anonymous" because no user_info has arrived
        // in this test.
        Assert.Equal(("UserChatBox(Clone)", "Anonymous", "Hello there"), Boxes().First());
        Assert.Equal("", Find(Bar + "UserInputField").GetComponent<InputField>().text);
        RunUntil(() => ReceivedByAgent("user_enter_message").Contains("Hello there"));
        // The reply box appears with its first partial, "You", and the bar is locked from then
        // while the agent answers.
        RunUntil(() => Boxes().Count == 2 && Boxes()[1].text == "You");
        Assert.True(BarLocked);
        Assert.Equal("Kristy", Boxes()[1].name);
        RunUntil(() => !BarLocked, because: "the bar stayed locked");
        // The agent echoes the message and counts its words: "Hello there" gives 2.
        Assert.Equal("You said: Hello there. That was 2 words.", Boxes()[1].text);

        // Once the bar is unlocked, the send icon is a second way to send what was typed.
        TypeInBar("Again");
        Click(Bar + "SendIcon");
        RunUntil(() => ReceivedByAgent("user_enter_message").Contains("Again"));
    }

    [Fact]
    public void User_transcriptions_merge_into_one_box_and_are_dropped_while_the_agent_speaks()
    {
        StartKiosk();
        // Two user partials join, separated by one space, into a single box.
        Agent.Send("user_transcription", "I would like");
        Agent.Send("user_transcription", "to know more.");
        RunUntil(() => Boxes().Count == 1 && Boxes()[0].text == "I would like to know more.");

        // A user transcription between agent_start_speak and agent_stop_speak is dropped; the
        // one-second run gives it time to show if it were kept.
        Agent.Send("agent_start_speak", null);
        Agent.Send("user_transcription", "echo of the agent");
        Agent.Send("agent_stop_speak", null);
        RunFor(1);
        Assert.DoesNotContain(Boxes(), b => b.text.Contains("echo"));
    }

    [Fact]
    public void The_stop_button_sends_interrupt_unmutes_and_marks_the_reply_as_cut_off()
    {
        StartKiosk();
        // The microphone is published first so that its muting can be observed.
        Click(Mic + "MicrophoneToggle");
        RunUntil(() => Controller.IsMicrophonePublished);
        Agent.Send("agent_start_speak", null);
        Agent.Send("agent_transcription", "Let me tell you about");
        // With the interrupt toggle still off, the agent speaking mutes the microphone.
        RunUntil(() => Controller.IsMicrophoneMuted && Boxes().Any(b => b.text == "Let me tell you about"));

        Click(Bar + "StopIcon");
        RunUntil(() => ReceivedByAgent("interrupt").Any());
        // The interrupt carries the text "Unknown".
        Assert.Equal("Unknown", ReceivedByAgent("interrupt").Single());
        Assert.False(Controller.IsMicrophoneMuted);
        // Unmuting also turns the status display's microphone icon back to connected.
        Assert.True(IsShown("Canvas (Status)/StatusDisplay/MicConnection/Mic(Connected)"));
        // The cut-off reply is marked by three dots after its last partial.
        Assert.Equal("Let me tell you about...", Boxes().Last().text);
        Assert.True(Chat.isInterrupted);
        Assert.False(BarLocked);

        // A partial arriving after the interrupt is not shown, and handling it clears
        // isInterrupted again.
        Agent.Send("agent_transcription", "a late partial");
        RunFor(0.5f);
        Assert.DoesNotContain(Boxes(), b => b.text.Contains("late"));
        Assert.False(Chat.isInterrupted);
    }

    [Fact]
    public void A_separator_fades_out_the_messages_above_it_after_its_countdown()
    {
        StartKiosk();
        Agent.Send("user_transcription", "Earlier talk.");
        RunUntil(() => Boxes().Count == 1);
        // The separator is added after the one box, so that box lies above it.
        Chat.AddSeparatorMessage();
        RunFor(7.5f);                                    // 5 s, then a 2 s fade
        // The CanvasGroup is read with ?., so a box without one yields null and fails the check
        // instead of throwing.
        Assert.Equal(0f, Find(Content + "/UserChatBox(Clone)").GetComponent<CanvasGroup>()?.alpha);
    }

    [Fact]
    public void An_image_stays_the_last_agent_box_when_a_message_arrives_during_its_download()
    {
        StartKiosk();
        // The image box is shown, then a user message is added while its image is still
        // downloading.
        Chat.ShowImageInChat(Agent.SendVisionImage(64, 48));
        Chat.HandleTranscription("Nice picture", true);
        RunUntil(() => IsShown(Content + "/ImageDisplayBox(Clone)/TextBox/Image"));
        // The agent's next text must get its own box, and the user's message must still be in the
        // chat.
        Agent.Send("agent_transcription", "Thank you.");
        RunUntil(() => Boxes().Any(b => b.text == "Thank you."));
        Assert.Contains(("UserChatBox(Clone)", "Anonymous", "Nice picture"), Boxes());
    }

    [Fact]
    public void The_microphone_is_published_by_toggle_and_unpublished_by_the_bar_button_its_devices_switch_and_its_level_shows()
    {
        StartKiosk();
        var dropdown = Find(Mic + "MicrophoneDropdown").GetComponent<TMP_Dropdown>();
        Assert.Equal(new[] { "Stand-in Microphone", "Stand-in Headset Microphone" }, dropdown.options.Select(o => o.text));
        Click(Mic + "MicrophoneToggle");
        // Both the track and the log line are awaited, so the publish has finished before the
        // toggle and the realtime icon are checked.
        RunUntil(() => MicTrack != null && Logs.Any(l => l.message.Contains("Publish sequence finished. Success: True")));
        Assert.True(Find(Mic + "MicrophoneToggle").GetComponent<Toggle>().isOn);
        Assert.True(IsShown(Bar + "Realtime/Realtime-On"));
        // The first track id is kept so the republish after the device switch can be told apart
        // from it.
        var first = MicTrack;

        Command($"type {Mic}MicrophoneDropdown \"Stand-in Headset Microphone\"");
        RunUntil(() => MicTrack != null && MicTrack != first, because: "the microphone was not published again");
        Assert.Equal("Stand-in Headset Microphone", Find("Kiosk").GetComponent<NativeMicrophoneModule>().CurrentSelectedDeviceName);

        var bar = Find(Mic + "VolumeBar").GetComponent<Image>();
        // With silent input the bar is near empty. An input level of 0.05 must fill more than half
        // of it, and a level of 0 empties it again.
        Assert.True(bar.fillAmount < 0.05f);
        Command("mic 0.05");
        RunUntil(() => bar.fillAmount > 0.5f, because: "the volume bar did not rise");
        Command("mic 0");
        RunUntil(() => bar.fillAmount < 0.05f, because: "the volume bar did not fall");

        // The bar's Realtime button unpublishes, and both the panel's toggle and the bar's icon
        // follow.
        Click(Bar + "Realtime");
        RunUntil(() => MicTrack == null);
        Assert.False(Find(Mic + "MicrophoneToggle").GetComponent<Toggle>().isOn);
        Assert.True(IsShown(Bar + "Realtime/Realtime-Off"));
    }

    [Fact]
    public void The_agent_speaking_mutes_the_microphone_and_unmutes_it_after_unless_it_can_be_interrupted()
    {
        StartKiosk();
        Click(Mic + "MicrophoneToggle");
        RunUntil(() => Controller.IsMicrophonePublished);
        Agent.Send("agent_start_speak", null);
        // While muted, the status display shows the microphone as disconnected.
        RunUntil(() => Controller.IsMicrophoneMuted);
        Assert.True(IsShown("Canvas (Status)/StatusDisplay/MicConnection/Mic(Disconnected)"));
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => !Controller.IsMicrophoneMuted);

        // With the interrupt toggle on, the microphone stays open while the agent speaks.
        Click(Mic + "InterruptToggle");
        Assert.True(Controller.CanBeInterrupt);
        Agent.Send("agent_start_speak", null);
        RunFor(0.5f);
        Assert.False(Controller.IsMicrophoneMuted);
        // MuteMicrophone without an argument honours CanBeInterrupt and leaves the microphone
        // open; passing true mutes it regardless.
        Controller.MuteMicrophone();
        Assert.False(Controller.IsMicrophoneMuted);
        Controller.MuteMicrophone(true);
        Assert.True(Controller.IsMicrophoneMuted);
    }

    [Fact]
    public void Every_agent_topic_reaches_its_handler()
    {
        StartKiosk();
        Click(Mic + "MicrophoneToggle");
        RunUntil(() => Controller.IsMicrophonePublished);

        // All six topics go out together. The vision image's texture is the one thing awaited, and
        // each handler's effect is checked after it.
        Agent.Send("user_info", "{\"name\":\"Alexandra Longname\",\"phone\":\"123\",\"isCheckedIn\":true}");
        Agent.SendVisionImage(64, 48);
        Agent.Send("function_tools_executed", null);
        Agent.Send("checkIn", "{\"id\":1}");
        Agent.Send("agent_response_text", "Stored");
        Agent.Send("photobooth", null);
        RunUntil(() => Find("Canvas/VisionImage").GetComponent<RawImage>().texture != null);
        Assert.Equal("Alexandra Longname", Find("Canvas/Username/Text").GetComponent<TMP_Text>().text);
        Assert.False(IsShown("Canvas/LoadingScreen"));
        Assert.True(Find("Kiosk").GetComponent<LivekitTopicHandler>().HasUserInfoBeenReceived());
        Assert.Equal(48, Find("Canvas/VisionImage").GetComponent<RawImage>().texture.height);
        Assert.Equal(("FunctionCallBox(Clone)", "", "Calling function, please hold on..."), Boxes().Single());
        Assert.Contains(Logs, l => l.message.Contains("CheckIn ==> Received message: {\"id\":1}"));
        Assert.Contains(Logs, l => l.message.Contains("Agent ==> Received response text: Stored"));
        // The microphone ends up muted here even though the agent never started speaking.
        Assert.True(Controller.IsMicrophoneMuted);

        // The animation follows the topics. user_start_speak gives Listening, and a thinking state
        // update gives Thinking and locks the bar. agent_start_speak gives Speaking, and
        // agent_stop_speak returns to Default with the bar unlocked.
        Agent.Send("user_start_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Listening);
        Agent.Send("user_stop_speak", null);
        Agent.Send("agent_state_update", "{\"agent_state\":\"thinking\"}");
        RunUntil(() => State == AnimationManager.AnimState.Thinking && BarLocked);
        Agent.Send("agent_start_speak", null);
        Agent.Send("agent_transcription", "Here I am.");
        RunUntil(() => State == AnimationManager.AnimState.Speaking && Boxes().Last().text == "Here I am.");
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Default && !BarLocked);
        Agent.Send("user_transcription", "Thanks.");
        // In the chat the sender's name is cut to 11 characters plus three dots: "Alexandra
        // Longname" becomes "Alexandra L...".
        RunUntil(() => Boxes().Last() == ("UserChatBox(Clone)", "Alexandra L...", "Thanks."));
    }

    [Fact]
    public void A_topic_is_read_from_the_livekit_topic_or_from_the_message_with_its_payload_or_the_whole_message()
    {
        StartKiosk();
        var name = Find("Canvas/Username/Text").GetComponent<TMP_Text>();
        // Four forms are tried: the LiveKit data topic, the default send, a JSON object whose
        // payload string holds the data, and a JSON object whose own fields are the data. Each
        // sets a new name, so each form is seen to work.
        Agent.Send("user_info", "{\"name\":\"Ann\"}", asDataTopic: true);
        RunUntil(() => name.text == "Ann");
        Agent.Send("user_info", "{\"name\":\"Bea\"}");
        RunUntil(() => name.text == "Bea");
        Agent.PeerIn().SendData("{\"topic\":\"user_info\",\"payload\":\"{\\\"name\\\":\\\"Cyd\\\"}\"}");
        RunUntil(() => name.text == "Cyd");
        Agent.PeerIn().SendData("{\"topic\":\"user_info\",\"name\":\"Dee\"}");
        RunUntil(() => name.text == "Dee");

        // A message without a topic logs an error containing "missing topic", and an unknown topic
        // is logged as unhandled. Neither one changes the name.
        Agent.PeerIn().SendData("{\"name\":\"Eve\"}");
        Agent.Send("no_such_topic", "x");
        RunUntil(() => Logs.Any(l => l.message.Contains("Unhandled topic => no_such_topic")));
        Assert.Contains(Logs, l => l.type == LogType.Error && l.message.Contains("missing topic"));
        Assert.Equal("Dee", name.text);
    }

    [Theory]
    [InlineData("Hello|Hello there.|How are|How are you?", "Hello there. How are you?")]
    [InlineData("Hello.|hello!", "hello!")]
    [InlineData("I think|We could try", "We could try")]
    [InlineData("Fine.|Next one.|Next one. Really", "Fine. Next one. Really")]
    public void The_agents_partial_transcriptions_merge_into_sentences(string partials, string shown)
    {
        StartKiosk();
        Agent.Send("agent_start_speak", null);
        foreach (var partial in partials.Split('|')) Agent.Send("agent_transcription", partial);
        RunUntil(() => Boxes().Count == 1 && Boxes()[0].text == shown, because: $"the box shows \"{Boxes().FirstOrDefault().text}\"");
    }

    [Fact]
    public void At_most_ten_boxes_stay_and_all_fade_away_after_a_minute_without_messages()
    {
        StartKiosk();
        // Twelve lines alternate between user and agent, the odd ones from the user, so each one
        // opens a new box.
        for (int i = 1; i <= 12; i++) Agent.Send(i % 2 == 1 ? "user_transcription" : "agent_transcription", $"line {i}");
        RunUntil(() => Boxes().Any(b => b.text == "line 12"));
        Assert.Equal(Enumerable.Range(3, 10).Select(i => $"line {i}"), Boxes().Select(b => b.text));

        // Fifty-five idle seconds keep all ten boxes; they are cleared only later, and a message
        // sent after the clear is shown again.
        RunFor(55);
        Assert.Equal(10, Boxes().Count);
        RunUntil(() => Boxes().Count == 0, because: "the boxes were not cleared");
        Agent.Send("user_transcription", "new");
        RunUntil(() => Boxes().Count == 1);
    }
}
