// The avatar: idle at start, speaking and back by way of default, emotions on the body, face and eyebrow
// layers, the mouth's blend shapes, listening and thinking, the dance, an animation played once; then the
// rules: the state machine's transitions and the animation data's lookup and fallbacks.
using System.Linq;
using Animancer;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the kiosk avatar's AnimationManager states by sending agent messages and calling the
/// controls directly. It checks the state reached, the clip playing on each layer and the face's
/// blend-shape weights. The assertions expect body clips on layer 0, face on 1, VFX on 2 and brow
/// on 3. The last tests call AnimationDataJsonLoader and AnimationController for lookups by
/// category and name, picks by intensity, default clips and gender-based faces.
/// </summary>
public class KioskAnimationTests : KioskTest
{
    /// <summary>
    /// Face is the avatar's skinned mesh, and Weight reads one of its blend shapes by name.
    /// </summary>
    private SkinnedMeshRenderer Face => Find("Character/Face").GetComponent<SkinnedMeshRenderer>();
    private float Weight(string shape) => Face.GetBlendShapeWeight(Face.sharedMesh.GetBlendShapeIndex(shape));
    private AnimationController Controls => Find("Kiosk").GetComponent<AnimationController>();
    /// <summary>
    /// The two body clips the happy emotion may pick.
    /// </summary>
    private static readonly string[] Happy = { "Happy_Smile", "Happy_Clap" };

    [Fact]
    public void The_avatar_starts_idle_speaks_while_the_agent_speaks_then_plays_a_default_clip_and_returns_to_idle()
    {
        StartKiosk();
        Assert.Equal(AnimationManager.AnimState.Idle, State);
        // At start, the idle state shows the greeting clip and a neutral face.
        Assert.Equal("Startup_Greeting", Playing(0));
        Assert.Equal("F_Neutral_Face", Playing(1));

        Agent.Say("Hello there.");
        RunUntil(() => State == AnimationManager.AnimState.Speaking);
        Assert.Contains(Playing(0), new[] { "Speaking_Hands", "Speaking_Nod" });
        RunUntil(() => State == AnimationManager.AnimState.Default);
        Assert.Contains(Playing(0), new[] { "Default_LookAround", "Default_ShiftWeight" });
        // The default clip still plays half a second before its end. Idle only comes back after
        // the clip has finished.
        RunFor(KioskScene.ClipLength - 0.5f);
        Assert.Equal(AnimationManager.AnimState.Default, State);
        RunUntil(() => State == AnimationManager.AnimState.Idle, because: "the default clip's end did not bring back idle");
    }

    [Fact]
    public void An_avatar_tagged_Kristy_instead_of_Character_still_gets_its_state_machine()
    {
        // Calls HostPrograms.Start directly instead of Start, so no frame runs before the avatar's
        // tag changes.
        HostPrograms.Start("kiosk", DataFolder);
        Find("Character").tag = "Kristy";
        Engine.Frame();
        Assert.Equal(AnimationManager.AnimState.Idle, Manager.GetCurrentState()?.StateID);
    }

    [Fact]
    public void An_emotion_plays_its_clip_on_the_body_and_its_face_and_eyebrows_an_unknown_one_falls_back_to_idle()
    {
        StartKiosk();
        // The emotion payload carries a name and a 0 to 1 value.
        Agent.Send("emotion", "{\"emotionName\":\"happy\",\"emotionValue\":0.8}");
        RunUntil(() => State == AnimationManager.AnimState.Animation && Happy.Contains(Playing(0)));
        Assert.Equal("F_Happy_Face", Playing(1));
        Assert.Equal("Sparkle_VFX", Playing(2));
        Assert.Equal("F_Happy_Brow", Playing(3));
        Assert.Equal(1f, Animancer.Layers[0].CurrentState.Speed);

        // Starting and stopping speech moves the avatar out of the emotion into Default, so the
        // next emotion starts from there.
        Agent.Send("agent_start_speak", null);
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Default);
        // "bored" has no category, yet it ends in Idle and throws nothing.
        Agent.Send("emotion", "{\"emotionName\":\"bored\",\"emotionValue\":0.5}");
        RunUntil(() => State == AnimationManager.AnimState.Idle, because: "an unknown emotion did not fall back");
        Assert.DoesNotContain(Logs, l => l.type == LogType.Exception || l.message.Contains("KeyNotFound"));
    }

    [Fact]
    public void While_the_agent_speaks_its_voice_opens_the_mouth_and_expression_mouth_shapes_close_outside_the_speaking_state()
    {
        StartKiosk();
        Agent.Say("One two three four five six seven eight nine ten.");
        RunUntil(() => State == AnimationManager.AnimState.Speaking && Weight("Fcl_MTH_A") > 10f, because: "the mouth did not open");
        // Outside an emotion, a mouth expression weight set by hand keeps its value across a
        // frame.
        Face.SetBlendShapeWeight(Face.sharedMesh.GetBlendShapeIndex("Fcl_MTH_Joy"), 80f);
        Engine.Frame();
        Assert.Equal(80f, Weight("Fcl_MTH_Joy"));

        Agent.Send("emotion", "{\"emotionName\":\"happy\",\"emotionValue\":0.5}");
        RunUntil(() => State == AnimationManager.AnimState.Animation);
        // In the Animation state the expression shape is reset to 0 by the next frame, while the
        // voice keeps the A shape open.
        Face.SetBlendShapeWeight(Face.sharedMesh.GetBlendShapeIndex("Fcl_MTH_Joy"), 80f);
        Engine.Frame();
        Assert.Equal(0f, Weight("Fcl_MTH_Joy"));
        Assert.True(Weight("Fcl_MTH_A") > 10f);

        // The mouth closes once speech ends and the state reaches Default.
        RunUntil(() => State == AnimationManager.AnimState.Default && Weight("Fcl_MTH_A") == 0f, because: "the mouth stayed open");
    }

    [Fact]
    public void The_user_speaking_brings_listening_and_the_agent_thinking_brings_thinking_which_times_out_to_idle()
    {
        StartKiosk();
        Agent.Send("emotion", "{\"emotionName\":\"happy\",\"emotionValue\":0.5}");
        RunUntil(() => State == AnimationManager.AnimState.Animation);
        // Listening takes over from an emotion, plays at 0.4 speed, and is still held after 6 s.
        Agent.Send("user_start_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Listening);
        Assert.Equal("Listening_Tilt", Playing(0));
        Assert.Equal(0.4f, Animancer.Layers[0].CurrentState.Speed);
        RunFor(6);
        Assert.Equal(AnimationManager.AnimState.Listening, State);

        Agent.Send("user_stop_speak", null);
        Agent.Send("agent_state_update", "{\"agent_state\":\"thinking\"}");
        RunUntil(() => State == AnimationManager.AnimState.Thinking);
        Assert.Equal("Thinking_Chin", Playing(0));
        // Thinking is still held at 9 s, then falls back to Idle within RunUntil's timeout.
        RunFor(9);
        Assert.Equal(AnimationManager.AnimState.Thinking, State);
        RunUntil(() => State == AnimationManager.AnimState.Idle, because: "thinking did not time out");
    }

    [Fact]
    public void A_dance_shows_dance_mode_with_its_music_and_the_chat_faded_then_thanks_and_restores_everything()
    {
        StartKiosk();
        // The payload "disco" picks both the dance clip and the music clip named disco.
        Agent.Send("dance", "disco");
        RunUntil(() => State == AnimationManager.AnimState.Dance);
        Assert.True(Manager.isDancing);
        Assert.True(IsShown("Canvas/DanceMode"));
        Assert.Equal("Disco_Dance", Playing(0));
        var music = Find("Kiosk").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.Equal("disco", music.clip.name);
        var chat = Find("Canvas (ChatSystem)/ChatPanel").GetComponent<CanvasGroup>();
        // The chat panel must fade below half opacity within 1.5 game seconds.
        RunUntil(() => chat.alpha < 0.5f, 1.5f, "the chat did not fade");

        RunUntil(() => State == AnimationManager.AnimState.Default, because: "the dance did not end");
        // The last chat box is read as its prefab clone name, the speaker and the text.
        Assert.Equal(("AIChatBox(Clone)", "Kristy", "Thanks for dancing with me."), Boxes().Last());
        Assert.False(IsShown("Canvas/DanceMode"));
        Assert.False(Manager.isDancing);
        // If the music source was destroyed, `music` is false and the check still passes.
        Assert.False(music && music.isPlaying);
        RunUntil(() => chat.alpha == 1f, 3f, "the chat did not come back");
    }

    [Fact]
    public void An_animation_topic_plays_that_animation_once_with_its_face_for_every_category()
    {
        StartKiosk();
        // The animation is sent on the data topic, not as a message.
        Agent.Send("animation", "wave", asDataTopic: true);
        RunUntil(() => State == AnimationManager.AnimState.Animation && Playing(0) == "Wave_Hello");
        Assert.Equal("F_Happy_Face", Playing(1));
        var wave = Animancer.Layers[0].CurrentState;
        RunFor(KioskScene.ClipLength * 2);
        Assert.Same(wave, Animancer.Layers[0].CurrentState);
        // After two clip lengths the same state object is still playing and has run past its end,
        // so it was not replayed from zero.
        Assert.True(wave.NormalizedTime > 1.5f, "the clip was started again");

        // a category whose face comes from the data file's own entry for it
        Agent.Send("agent_start_speak", null);
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Default);
        Agent.Send("animation", "pose", asDataTopic: true);
        RunUntil(() => State == AnimationManager.AnimState.Animation && Playing(0).StartsWith("Pose_"), because: "pose did not play");
        Assert.Equal(("F_Happy_Face", "F_Happy_Brow"), (Playing(1), Playing(3)));
        Assert.DoesNotContain(Logs, l => l.type == LogType.Exception);
    }

    [Fact]
    public void A_dance_cannot_be_interrupted_by_other_states_but_the_stop_button_ends_it_and_repeating_a_state_keeps_it()
    {
        StartKiosk();
        Agent.Send("dance", "cha_cha");
        RunUntil(() => State == AnimationManager.AnimState.Dance);
        // Neither a direct change to Speaking nor an emotion leaves the dance.
        Manager.ChangeState(AnimationManager.AnimState.Speaking);
        Agent.Send("emotion", "{\"emotionName\":\"sad\",\"emotionValue\":0.5}");
        RunFor(0.5f);
        Assert.Equal(AnimationManager.AnimState.Dance, State);

        // Speaking during the dance brings up a stop icon in the chat bar, and clicking it ends
        // the dance at once.
        Agent.Say("Dance with me!");
        RunUntil(() => IsShown(Bar + "StopIcon"));
        Click(Bar + "StopIcon");
        Assert.False(IsShown("Canvas/DanceMode"));
        Assert.False(Manager.isDancing);
        RunUntil(() => State == AnimationManager.AnimState.Default, because: "the interrupted dance did not give way");

        Agent.Send("agent_start_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Speaking);
        var speaking = Animancer.Layers[0].CurrentState;
        RunFor(0.5f);
        // Asking for the current state again keeps the same state object, and its time carries on
        // past 0.3 s.
        Manager.ChangeState(AnimationManager.AnimState.Speaking);
        Assert.Same(speaking, Animancer.Layers[0].CurrentState);
        Assert.True(speaking.Time > 0.3f);

        Agent.Send("emotion", "{\"emotionName\":\"sad\",\"emotionValue\":0.5}");
        RunUntil(() => State == AnimationManager.AnimState.Animation);
        // A start of speech does not leave an emotion, but a stop of speech moves it to Default.
        Agent.Send("agent_start_speak", null);
        RunFor(0.5f);
        Assert.Equal(AnimationManager.AnimState.Animation, State);
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Default);
    }

    [Fact]
    public void Clips_are_looked_up_by_category_and_name_and_fall_back_to_the_default_clips()
    {
        StartKiosk();
        var loader = AnimationDataJsonLoader.Instance;
        // A clip is found only when both its name and its category match.
        Assert.Equal("Happy_Clap", loader.GetAnimationClipByName("Happy_Clap", "happy").name);
        Assert.Null(loader.GetAnimationClipByName("Happy_Clap", "sad"));
        // A category lists its animations by display name, in data order. An unknown category
        // gives null.
        Assert.Equal(new[] { "Happy Smile", "Happy Clap" }, loader.GetAnimationsForCategory("happy").Select(a => a.name));
        Assert.Null(loader.GetAnimationsForCategory("bored"));

        // Names that match no clip fall back to default_Body and default_VFX.
        Controls.SelectAnimation(new AnimationDataJsonLoader.AnimationData { bodyAnimation = "Missing", vfx = "Missing" }, "happy", 1f);
        Assert.Equal("default_Body", Playing(0));
        Assert.Equal("default_VFX", Playing(2));

        // The intensity picks from the category's list: 0.2 gives the first clip, Happy_Smile, and
        // 1 gives the last, Happy_Clap. 1.5 is refused, as is an unknown category.
        Assert.True(Controls.PlayAnimationCategory("happy", 0.5f));
        Assert.True(Controls.PlayAnimationCategory("happy", 0.2f));
        Assert.Equal("Happy_Smile", Playing(0));
        Assert.True(Controls.PlayAnimationCategory("happy", 1f));
        Assert.Equal("Happy_Clap", Playing(0));
        Assert.False(Controls.PlayAnimationCategory("happy", 1.5f));
        Assert.False(Controls.PlayAnimationCategory("bored"));
    }

    [Fact]
    public void Face_expressions_follow_the_avatars_gender_and_fall_back_to_the_gender_neutral_ones()
    {
        StartKiosk();
        // The gender is set on both the controller and the mouth collector. "male" selects faces
        // and brows prefixed M_.
        Controls.currentGender = "male";
        Find("Character").GetComponent<MouthBlendshapeCollector>().currentGender = "male";
        Agent.Send("emotion", "{\"emotionName\":\"sad\",\"emotionValue\":0.5}");
        RunUntil(() => Playing(1) == "M_Sad_Face" && Playing(3) == "M_Sad_Brow");

        // A stop of speech alone is enough to leave the emotion for Default.
        Agent.Send("agent_stop_speak", null);
        RunUntil(() => State == AnimationManager.AnimState.Default);
        // "robot" has no faces of its own, so the U_ faces and brows are used, while the body clip
        // stays the angry one.
        Controls.currentGender = "robot";
        Find("Character").GetComponent<MouthBlendshapeCollector>().currentGender = "robot";
        Agent.Send("emotion", "{\"emotionName\":\"angry\",\"emotionValue\":0.5}");
        RunUntil(() => Playing(1) == "U_Angry_Face" && Playing(3) == "U_Angry_Brow");
        Assert.Equal("Angry_CrossArms", Playing(0));
    }
}
