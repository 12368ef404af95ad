/*
 * Drives the tagged character's animation through Animancer layers and plays the dance music.
 * Start finds the character, takes its AnimancerComponent, maps layers 0 to 3 to the base, face,
 * VFX and eyebrow layers, and loads the emotion dictionary, so it must run before any play method.
 * PlayAnimationCategory and PlayDanceClipByName each pick one entry from the dictionary and pass
 * it to SelectAnimation. SelectAnimation resolves the body and VFX clips, falling back to
 * defaults, and plays them. Base-layer plays store their state in currentState, which
 * WaitForAnimationEnded watches. Music uses an AudioSource that is added when needed and destroyed
 * when stopped or faded out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Animancer;
using UnityEngine;
using Utils;

public class AnimationController : MonoBehaviour
{
    [Header("Animancer Layers")]
    private GameObject Kristy;
    /// <summary>
    /// Assigned only in Start, from the object found by tag.
    /// </summary>
    private AnimancerComponent animancer;

    public AnimancerLayer baseLayer;
    public AnimancerLayer faceLayer;
    public AnimancerLayer vfxLayer;
    public AnimancerLayer eyebrowLayer;
    /// <summary>
    /// Last state played on the base layer; a new play replaces it, which also ends any wait in
    /// WaitForAnimationEnded.
    /// </summary>
    public AnimancerState currentState;

    // Single dictionary: Emotion → List of Animations
    public Dictionary<string, List<AnimationDataJsonLoader.AnimationData>> animationDictionary;

    public List<AnimationDataJsonLoader.AnimationData> defaultAnimations;
    public AnimationClip StartUpAnimation;
    /// <summary>
    /// PlayLayerAnimation sends this clip, compared by reference, to the face layer.
    /// </summary>
    public AnimationClip faceLayerDefault;

    // Gender of the avatar, the prefix of its face expression keys ("female", "male" ...)
    public string currentGender;

    // Dance music audio source
    private AudioSource danceMusic;

    [Header("Debug")]
    [SerializeField] private bool showDebugLogs = false; // Set to true to enable debugging logs.

    private void Start()
    {
        // Fetch the emotion dictionary
        animationDictionary = AnimationDataJsonLoader.Instance.GetEmotionDictionary();

        // Ensure Kristy is initialized
        if (Kristy == null)
        {
            // Takes an object tagged "Character", found at run time.
            Kristy = GameObject.FindGameObjectWithTag("Character");

            if (Kristy == null)
            {
                if (showDebugLogs)
                {
                    this.LogError($"Kristy GameObject not found in the hierarchy!");
                }
            }
            else
            {
                animancer = Kristy.GetComponent<AnimancerComponent>();
            }
        }

        // Initialize AnimancerComponent

        if (!animancer && showDebugLogs)
        {
            this.LogError($"AnimancerComponent is missing!");
        }

        // Initialize layers
        baseLayer = animancer.Layers[0];
        faceLayer = animancer.Layers[1];
        vfxLayer = animancer.Layers[2];
        eyebrowLayer = animancer.Layers[3];

        // Validate layers
        if (baseLayer == null || vfxLayer == null)
        {
            if (showDebugLogs)
            {
                this.LogError("One or more Animancer layers are not assigned.");
            }
        }
    }

    /// <summary>
    /// Plays an animation from the specified category. If intensity is out of min/max range for all items,
    /// it returns false (couldn't play).
    /// </summary>
    public bool PlayAnimationCategory(string category, float intensity = 1f, bool skipIntensity = false, float speed = 1f, bool skipUpdateUI = false)
    {
        // Returns false with no play when the dictionary is not loaded or has no such key.
        if (animationDictionary == null || !animationDictionary.ContainsKey(category))
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Category '{category}' not found in the dictionary.");
            }
            return false;
        }

        var animations = animationDictionary[category];
        if (animations == null || animations.Count == 0)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Category '{category}' is empty.");
            }
            return false;
        }

        // If skipIntensity == false, we filter by min/max range. If skipped, we pick from all animations.
        List<AnimationDataJsonLoader.AnimationData> matching;

        // With skipIntensity every entry is a candidate and min/max are ignored.
        if (skipIntensity == true)
        {
            // skipped scenario: pick a random among all animations
            var chosen = animations[UnityEngine.Random.Range(0, animations.Count)];

            SelectAnimation(chosen, category, speed);

            return true;
        }

        // Both bounds are inclusive: at intensity 0.5, entries [0, 0.5] and [0.5, 1] both match,
        // but [0.6, 1] does not.
        matching = animations.Where(a => intensity >= a.min && intensity <= a.max).ToList();
        if (matching.Count == 0)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"No animations found within min/max range for '{category}' at intensity {intensity}.");
            }
            return false;
        }

        if (showDebugLogs)
        {
            // Optional debug
            this.Log($"Playing Animation By Category. Current category({category}), intensity({intensity}), speed({speed})");
        }

        // Otherwise pick randomly from matching
        var chosenAnim = matching[UnityEngine.Random.Range(0, matching.Count)];
        // The category name is passed on as the folder the body clip is loaded from.
        SelectAnimation(chosenAnim, category, speed);
        return true;
    }

    /// <summary>
    /// Selects/plays an animation from the given filePath (category folder).
    /// </summary>
    public void SelectAnimation(AnimationDataJsonLoader.AnimationData data, string filePath, float speed = 1f)
    {
        if (data == null)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"SelectAnimation received null data.");
            }
            return;
        }

        // Log info
        if (showDebugLogs)
        {
            this.Log($"Selecting Animation: Name: {data.name}, Body: {data.bodyAnimation}, Face: {data.faceExpression}, VFX: {data.vfx}");
        }

        // Load main body clip from the specified subfolder.
        var bodyClip = AnimationDataJsonLoader.Instance.GetAnimationClipByName(data.bodyAnimation, filePath);
        if (bodyClip == null)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Body animation '{data.bodyAnimation}' not found at filePath: {filePath}");
            }
            // fallback
            bodyClip = AnimationDataJsonLoader.Instance.GetAnimationClipByName("default_Body", "default");
        }
        else
        {
            if (showDebugLogs)
            {
                this.Log($"Body animation '{data.bodyAnimation}' found at filePath: {filePath}");
            }
        }

        // Load VFX clip from "VFX" folder
        var vfxClip = AnimationDataJsonLoader.Instance.GetAnimationClipByName(data.vfx, "VFX");
        if (vfxClip == null)
        {
            vfxClip = AnimationDataJsonLoader.Instance.GetAnimationClipByName("default_VFX", "VFX");
        }

        if (showDebugLogs)
        {
            this.Log($"SelectAnimation => Body:[{bodyClip?.name}], VFX:[{vfxClip?.name}]");
        }

        // Attempt to play the body clip with the AnimancerComponent
        try
        {
            // Play the animation and store the current state
            currentState = baseLayer.Play(bodyClip, 0.25f, FadeMode.FixedSpeed);
            currentState.Speed = speed;
            if (showDebugLogs)
            {
                this.Log($"Playing animation '{data.bodyAnimation}' with speed: {speed}");
            }
            // Play the VFX animation
            vfxLayer.Play(vfxClip, 0.4f, FadeMode.FixedSpeed);
        }
        catch (Exception e)
        {
            if (showDebugLogs)
            {
                this.LogError($" Error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Plays one clip on its own layer: the face layer for faceLayerDefault, the base layer for any
    /// other clip.
    /// </summary>
    public void PlayLayerAnimation(AnimationClip clip, float intensity = 1f, bool skipIntensity = false, float speed = 1f, bool skipUpdateUI = false)
    {
        if (clip == null)
        {
            return;
        }

        // Only a clip that is faceLayerDefault goes to the face layer; every other clip replaces
        // the body animation.
        AnimancerLayer layer = clip == faceLayerDefault ? faceLayer : baseLayer;
        AnimancerState state = layer.Play(clip, 0.25f, FadeMode.FixedSpeed);
        state.Speed = speed;
        // Face-layer plays leave currentState unchanged, so they do not release a pending
        // WaitForAnimationEnded.
        if (layer == baseLayer)
        {
            currentState = state;
        }

        if (showDebugLogs)
        {
            this.Log($"Playing '{clip.name}' on the {(layer == baseLayer ? "base" : "face")} layer with speed: {speed}");
        }
    }

    public IEnumerator WaitForAnimationEnded()
    {
        bool animationEnded = false;
        // Captures the state at the moment the coroutine starts, so later plays can be detected by
        // comparing against currentState.
        AnimancerState stateToWatch = currentState; // The current animation state

        // Custom callback to detect when the animation ends
        Action existingCallback = stateToWatch.OnEnd;
        stateToWatch.OnEnd = () =>
        {
            existingCallback?.Invoke(); // Call existing callbacks
            animationEnded = true; // Mark animation as ended
        };

        // Wait until the animation ends or is replaced
        yield return new WaitUntil(() => animationEnded || stateToWatch != currentState);

        // Waits one more frame before the coroutine finishes.
        yield return null;
    }

    public void SelectDanceAnimation(string songName)
    {
        // The song name is lowercased before it is handed to the animation manager.
        ScriptManager.AnimationManager.ChangeState(AnimationManager.AnimState.Dance, songName.ToLower());
    }

    public bool PlayDanceClipByName(string category, string danceClipName, string songName)
    {
        if (animationDictionary == null || !animationDictionary.ContainsKey(category))
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Category '{category}' not found in dictionary.");
            }
            return false;
        }

        var danceList = animationDictionary[category];
        if (danceList == null || danceList.Count == 0)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Category '{category}' is empty.");
            }
            return false;
        }

        // Find the dance clip
        var danceClip = danceList.FirstOrDefault(anim => anim.bodyAnimation.Trim().Equals(danceClipName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (danceClip == null)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Dance clip '{danceClipName}' not found in category '{category}'.");
            }
            return false;
        }

        // Play and load music
        string musicFile = "Dance/music/" + songName.ToLower();
        // Music starts before the body clip, at 0.6 volume.
        ScriptManager.AnimationController.PlayDanceMusic(musicFile, 0.6f); // Default 60% volume

        // The dance clip plays at the default speed of 1 and is loaded from the category folder.
        SelectAnimation(danceClip, category);
        return true;
    }

    public void PlayDanceMusic(string musicPath, float volume = 0.6f)
    {
        // The source is created only when none exists; stopping or fading destroys it, so the next
        // play adds a new one.
        if (!danceMusic)
        {
            danceMusic = this.gameObject.AddComponent<AudioSource>();
        }

        AudioClip musicClip = Resources.Load<AudioClip>(musicPath);
        
        // When the clip cannot be loaded, the method returns and the added source stays on the
        // object.
        if (!musicClip)
        {
            if (showDebugLogs)
            {
                this.LogWarning($"Dance music not found at '{musicPath}'");
            }
            return;
        }

        danceMusic.clip = musicClip;
        // The music plays once and does not loop.
        danceMusic.loop = false;
        danceMusic.volume = volume;
        danceMusic.Play();

        if (showDebugLogs)
        {
            this.Log($"Playing music: {musicPath}");
        }
    }

    public void StopMusicImmediate()
    {
        // Acts only while music is playing; a source that has already finished is left in place.
        if (danceMusic && danceMusic.isPlaying)
        {
            danceMusic.Stop();

            if (showDebugLogs)
            {
                this.Log($"Music stopped immediately.");
            }

            Destroy(danceMusic);
            danceMusic = null;
        }
    }

    public IEnumerator FadeOutMusic(float duration)
    {
        if (!danceMusic || !danceMusic.isPlaying)
        {
            yield break;
        }

        // The fade lowers the volume linearly from this starting value.
        float startVolume = danceMusic.volume;

        while (danceMusic.volume > 0)
        {
            // Each frame removes a share of the start volume in proportion to the frame time: with
            // start volume 0.6 and duration 2, the volume drops by 0.3 per second and reaches 0
            // after about 2 seconds.
            danceMusic.volume -= startVolume * Time.deltaTime / duration;
            yield return null;
        }

        danceMusic.Stop();
        // Resets the volume to its starting value after stopping, before the source is destroyed.
        danceMusic.volume = startVolume;

        if (showDebugLogs)
        {
            this.Log($"Music fade-out complete.");
        }

        Destroy(danceMusic);
        danceMusic = null;
    }
}
