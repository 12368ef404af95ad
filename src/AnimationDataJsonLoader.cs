/*
 * Loads the "animations" JSON text asset from Resources when the first instance wakes, turns each
 * entry into AnimationData, and groups the entries in a dictionary keyed by category. Other code
 * reaches that data through the static Instance, using GetAnimationsForCategory or
 * GetEmotionDictionary. Clip lookups build Resources paths under "Animations" and load
 * AnimationClip assets. Two checking methods walk every entry and log the clips that cannot be
 * loaded, each using a different folder layout. If Awake has not run yet, or loading failed, the
 * dictionary is null and every query sees that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class AnimationDataJsonLoader : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later instance destroys itself, so this always points
    /// at the surviving one.
    /// </summary>
    public static AnimationDataJsonLoader Instance { get; private set; }
    /// <summary>
    /// Passed to every log call so all messages from this loader share one color.
    /// </summary>
    private Utils.LoggerColor loggerColor = Utils.LoggerColor.Yellow;

    [Serializable]
    public class NewJsonRoot
    {
        /// <summary>
        /// Holds the entries of the top-level "data" array; if that array is absent it stays null
        /// and loading stops.
        /// </summary>
        public List<NewJsonItem> data;
    }

    [Serializable]
    public class NewJsonItem
    {
        public string category;
        public string name;
        public string bodyAnimation;
        /// <summary>
        /// min and max are copied through unchanged; a missing value in the JSON deserializes to 0.
        /// </summary>
        public float min;
        public float max;
        public string faceExpression;
        public string vfx;
        // Note: No file property in the JSON structure.
    }

    /// <summary>
    /// Runtime form of one entry. It keeps the NewJsonItem fields except category, which becomes
    /// the dictionary key.
    /// </summary>
    [Serializable]
    public class AnimationData
    {
        public float min;
        public float max;
        public string bodyAnimation;
        public string faceExpression;
        public string vfx;
        public string name;
        // Not filled from the JSON; left null.
        public string file;
    }

    // Dictionary uses List<AnimationData> since multiple items can share a category
    private Dictionary<string, List<AnimationData>> animationDictionary;

    /// <summary>
    /// The duplicate check must run before anything else, so a second copy never overwrites
    /// Instance or reloads the data.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Destroys the whole duplicate GameObject, not just this component, and returns before
            // DontDestroyOnLoad or loading can run.
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        // Loading happens only here, so the data is read once for the lifetime of the persistent
        // instance.
        LoadEmotionData();
    }


    /// <summary>
    /// Each failure path returns before the dictionary is assigned, so after a missing asset or an
    /// empty root the dictionary stays null rather than empty.
    /// </summary>
    private void LoadEmotionData()
    {
        Utils.CustomLogger.Log(this, "Loading new JSON structure...", loggerColor);

        TextAsset jsonFile = Resources.Load<TextAsset>("animations");

        if (jsonFile == null)
        {
            Utils.CustomLogger.LogError(this, "JSON file 'animations' not found in Resources!", loggerColor);
            return;
        }

        string json = jsonFile.text;

        NewJsonRoot jsonData = JsonConvert.DeserializeObject<NewJsonRoot>(json);

        if (jsonData == null || jsonData.data == null)
        {
            Utils.CustomLogger.LogError(this, "Failed to deserialize the new JSON structure.", loggerColor);
            return;
        }

        // Initialize the dictionary to map categories to lists of animation data
        animationDictionary = new Dictionary<string, List<AnimationData>>();

        // Populate dictionary
        foreach (var item in jsonData.data)
        {
            // An entry with a null or empty category has no key to go under and is dropped; the
            // logged name may itself be empty.
            if (string.IsNullOrEmpty(item.category))
            {
                Utils.CustomLogger.LogWarning(this, "Entry with missing category. Skipped. Name: " + item.name, loggerColor);
                continue;
            }

            // Ensure the category exists in the dictionary
            if (!animationDictionary.ContainsKey(item.category))
            {
                // Entries that share a category are appended in file order, and duplicate names
                // are kept side by side.
                animationDictionary[item.category] = new List<AnimationData>();
            }

            // Convert NewJsonItem into the AnimationData structure
            AnimationData animData = new AnimationData
            {
                min = item.min,
                max = item.max,
                bodyAnimation = item.bodyAnimation,
                faceExpression = item.faceExpression,
                vfx = item.vfx,
                name = item.name,
                // 'file' not provided in the JSON structure; left null
                file = null
            };

            // Add this item to that category list
            animationDictionary[item.category].Add(animData);
        }

        // The count is the number of categories, not the number of entries; for example, three
        // entries in two categories log 2.
        Utils.CustomLogger.Log(this, $"New JSON data loaded with {animationDictionary.Count} and organized into dictionary.", loggerColor);
    }

    // Returns a list of AnimationData since multiple entries may exist per category
    public List<AnimationData> GetAnimationsForCategory(string category)
    {
        // A null category would make ContainsKey throw before this check can return null.
        if (animationDictionary == null || !animationDictionary.ContainsKey(category))
        {
            Utils.CustomLogger.LogError(this, $"Category '{category}' not found or dictionary not loaded.", loggerColor);
            // Callers must handle null for both an unknown category and an unloaded dictionary.
            return null;
        }

        // Returns the stored list itself, so any change a caller makes also changes the loaded
        // data.
        return animationDictionary[category];
    }

    public Dictionary<string, List<AnimationData>> GetEmotionDictionary()
    {
        // Hands out the live dictionary, which may be null; edits made through it affect every
        // later lookup.
        return animationDictionary;
    }

    // Loads an animation clip from Resources based on the animation name,
    // the given filepath and an optional subfolder.
    public AnimationClip GetAnimationClipByName(string animationName, string filepath, string subfolder = null)
    {
        // Path: "Animations/<filepath>/<animationName>" or "Animations/<filepath>/<subfolder>/<animationName>"

        string baseFolder = "Animations";
        // For example, ("Happy_01", "Characters", "Body") gives
        // "Animations/Characters/Body/Happy_01", and with no subfolder it gives
        // "Animations/Characters/Happy_01".
        string resourcePath = string.IsNullOrEmpty(subfolder)
            ? $"{baseFolder}/{filepath}/{animationName}"
            : $"{baseFolder}/{filepath}/{subfolder}/{animationName}";

        // Returns null when no clip exists at that path, and the checking methods treat null as
        // missing.
        return Resources.Load<AnimationClip>(resourcePath);
    }

    /// <summary>
    /// Uses the same filePath for every category and changes only the subfolder for each clip kind.
    /// An empty clip name is skipped, and misses are collected so they can be reported together at
    /// the end.
    /// </summary>
    public void CheckAllAnimations(string filePath, string bodySubfolder = "Body", string faceSubfolder = "Face", string vfxSubfolder = "VFX")
    {
        // An empty dictionary is treated the same as an unloaded one, so nothing is checked.
        if (animationDictionary == null || animationDictionary.Count == 0)
        {
            Utils.CustomLogger.LogWarning(this, "Animation dictionary is empty or not loaded.", loggerColor);
            return;
        }

        Utils.CustomLogger.Log(this, "Checking for missing AnimationClips...", loggerColor);

        // Track missing animations
        List<string> missingAnimations = new List<string>();

        // Loop through the dictionary to check all animations
        foreach (var categoryKvp in animationDictionary)
        {
            string category = categoryKvp.Key;

            // Each category has a list of AnimationData
            foreach (var animData in categoryKvp.Value)
            {
                // Copied out so each name is read once per entry and can be used in both the
                // lookup and the message.
                string bodyAnimation = animData.bodyAnimation;
                string faceAnimation = animData.faceExpression;
                string vfxAnimation = animData.vfx;

                // Check Body Animation
                if (!string.IsNullOrEmpty(bodyAnimation))
                {
                    AnimationClip clip = GetAnimationClipByName(bodyAnimation, filePath, bodySubfolder);
                    if (clip == null)
                    {
                        missingAnimations.Add($"[Body: {category}] {bodyAnimation}");
                    }
                }

                // Check Face Animation
                if (!string.IsNullOrEmpty(faceAnimation))
                {
                    AnimationClip clip = GetAnimationClipByName(faceAnimation, filePath, faceSubfolder);
                    if (clip == null)
                    {
                        missingAnimations.Add($"[Face: {category}] {faceAnimation}");
                    }
                }

                // Check VFX Animation
                if (!string.IsNullOrEmpty(vfxAnimation))
                {
                    AnimationClip clip = GetAnimationClipByName(vfxAnimation, filePath, vfxSubfolder);
                    if (clip == null)
                    {
                        missingAnimations.Add($"[VFX: {category}] {vfxAnimation}");
                    }
                }
            }
        }

        // Output results
        if (missingAnimations.Count > 0)
        {
            // One header warning comes first, then one warning per missing clip tagged with its
            // kind and category.
            Utils.CustomLogger.LogWarning(this, "Some animations are missing from Resources:", loggerColor);
            foreach (var missing in missingAnimations)
            {
                Utils.CustomLogger.LogWarning(this, $"- {missing}", loggerColor);
            }
        }
        else
        {
            Utils.CustomLogger.Log(this, "All animations were found in Resources.", loggerColor);
        }
    }


    // Debug method to log all animations in the dictionary
    public void DebugLogAllAnimations()
    {
        // Same guard as CheckAllAnimations: nothing is printed when the dictionary is null or has
        // no categories.
        if (animationDictionary == null || animationDictionary.Count == 0)
        {
            Utils.CustomLogger.LogWarning(this, "Animation dictionary is empty or not loaded.", loggerColor);
            return;
        }

        Utils.CustomLogger.Log(this, "=== Animation Data (New JSON) ===", loggerColor);

        foreach (var categoryKvp in animationDictionary)
        {
            string category = categoryKvp.Key;
            List<AnimationData> animations = categoryKvp.Value;

            Utils.CustomLogger.Log(this, $"Category: {category}", loggerColor);

            foreach (var anim in animations)
            {
                // file is never filled during loading, so File prints empty, while an empty vfx
                // prints "None".
                Utils.CustomLogger.Log(this,
                    $"- Name: {anim.name}, File: {anim.file}, " +
                    $"Min: {anim.min}, Max: {anim.max}, " +
                    $"Body: {anim.bodyAnimation}, Face: {anim.faceExpression}, " +
                    $"VFX: {(string.IsNullOrEmpty(anim.vfx) ? "None" : anim.vfx)}", loggerColor);
            }
        }

        Utils.CustomLogger.Log(this, "=== End of Animation Data ===", loggerColor);
    }

    /// <summary>
    /// Uses the category name as the folder, so body clips load from
    /// "Animations/&lt;category&gt;/Body/&lt;name&gt;" and VFX clips from
    /// "Animations/VFX/&lt;vfx&gt;", with no category in the VFX path.
    /// </summary>
    public void CheckAllAnimationClips()
    {
        Utils.CustomLogger.Log(this, "Checking all animation clips...", loggerColor);

        // Only null stops the check; an empty dictionary just logs the start and completion
        // messages.
        if (animationDictionary == null)
        {
            Utils.CustomLogger.LogWarning(this, "Animation dictionary is empty or not loaded.", loggerColor);
            return;
        }

        // Loop through each category in the dictionary
        foreach (var categoryKvp in animationDictionary)
        {
            string categoryName = categoryKvp.Key;
            List<AnimationData> animations = categoryKvp.Value;

            // Iterate through each animation inside the category
            foreach (var animData in animations)
            {
                bool allClipsFound = true;
                // Each missing clip is appended with a trailing ", ", so the logged list ends with
                // a separator.
                string missingClips = "";

                // Check for the Body animation clip
                if (GetAnimationClipByName(animData.bodyAnimation, categoryName + "/Body") == null)
                {
                    allClipsFound = false;
                    missingClips += "Body Clip (" + animData.bodyAnimation + "), ";
                }

                // Check for the Face animation clip
                AnimationClip clip = GetAnimationClipByName(animData.faceExpression, categoryName + "/Face");
                // A face clip counts as missing only when a name was given; the lookup itself
                // still runs for an empty name.
                if (!string.IsNullOrEmpty(animData.faceExpression) && clip == null)
                {
                    allClipsFound = false;
                    missingClips += "Face Clip (" + animData.faceExpression + "), ";
                }

                // Check for the VFX animation clip
                AnimationClip VFXclip = GetAnimationClipByName(animData.vfx, "VFX");
                if (!string.IsNullOrEmpty(animData.vfx) && VFXclip == null)
                {
                    allClipsFound = false;
                    missingClips += "VFX Clip (" + animData.vfx + "), ";
                }

                // Logs exactly one message per entry: an error listing the missing clips, or a
                // confirmation that all were found.
                if (!allClipsFound)
                {
                    Utils.CustomLogger.LogError(this, $"Missing clips for animation: {animData.name} in category: {categoryName}. Missing: {missingClips}", loggerColor);
                }
                else
                {
                    Utils.CustomLogger.Log(this, $"All clips found for animation: {animData.name} in category: {categoryName}", loggerColor);
                }
            }
        }

        // Logged even when every entry failed, so it marks only the end of the pass, not success.
        Utils.CustomLogger.Log(this, "Animation clip check complete.", loggerColor);
    }
}
