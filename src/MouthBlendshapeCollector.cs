using System.Collections.Generic;
using UnityEngine;
using Utils;

[System.Serializable]
public class BlendShapeInfo
{
    public int index;
    public string shapeName;

    public BlendShapeInfo(int index, string name)
    {
        this.index = index;
        shapeName = name;
    }
}

/// <summary>
/// Runs in edit mode so the context menu collection works without entering Play mode.
/// </summary>
[ExecuteInEditMode] // or remove if you don't want to run in Edit Mode
public class MouthBlendshapeCollector : MonoBehaviour
{
    [Tooltip("Assign the face mesh (SkinnedMeshRenderer) that has the blendshapes.")]
    public SkinnedMeshRenderer faceMesh;

    [Tooltip("Automatically collected mouth blendshapes (name + index).")]
    public List<BlendShapeInfo> mouthBlendshapes = new List<BlendShapeInfo>();

    [Tooltip("If true, will log the detected blendshapes to the console.")]
    public bool logResults = true;

    [Tooltip("Gender of this face, the active language of its expression database.")]
    public string currentGender;

    /// <summary>
    /// Rebuilds the list from scratch on each call, using indices from sharedMesh. Those indices
    /// are only valid for that mesh asset.
    /// </summary>
    [ContextMenu("Find Mouth Blendshapes")]
    public void FindMouthBlendshapes()
    {
        // Clear old data
        mouthBlendshapes.Clear();

        // On a missing renderer or mesh the list stays cleared and empty.
        if (!faceMesh || !faceMesh.sharedMesh)
        {
            CustomLogger.LogWarning(this, "No valid SkinnedMeshRenderer or Mesh assigned.");
            return;
        }

        Mesh mesh = faceMesh.sharedMesh;
        int totalCount = mesh.blendShapeCount;
        
        if (logResults)
            CustomLogger.Log(this, $"{faceMesh.name} has {totalCount} total blendshapes.");

        // Basic approach: check name for "mouth", "cheek", "tongue", or "lip", etc...
        // adapt as needed for your naming convention
        for (int i = 0; i < totalCount; i++)
        {
            string shapeName = mesh.GetBlendShapeName(i);
            // Names are lowercased once so keyword and exclusion checks are case-insensitive.
            string lower = shapeName.ToLower();

            // Check if this shape is a mouth-related shape and NOT in excludeShapes
            if (IsMouthShape(lower) && !IsExcludedShape(lower))
            {
                // The original-case name is stored while matching uses the lowercased form.
                mouthBlendshapes.Add(new BlendShapeInfo(i, shapeName));

                if (logResults)
                    CustomLogger.Log(this, $"[MouthBlendshapeCollector] ADDED mouth shape index={i}, name={shapeName}");
            }
            else
            {
                if (logResults)
                    CustomLogger.Log(this, $"[MouthBlendshapeCollector] SKIPPED index={i}, name={shapeName}");
            }
        }
        
        if (logResults)
            CustomLogger.Log(this, $"Total mouth blendshapes found: {mouthBlendshapes.Count}");
    }
    
    private bool IsMouthShape(string lowerName)
    {
        // List of possible keywords that might appear in expression shapes for the mouth region
        foreach (string keyword in MouthShapeKeywords)
        {
            // Substring match, so any name containing a keyword counts, for example
            // "upperlip_raise" contains "lip".
            if (lowerName.Contains(keyword))
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Check if the shape is in the excludeShapes array.
    /// </summary>
    private bool IsExcludedShape(string lowerName)
    {
        foreach (string excluded in ExcludeShapes)
        {
            // Exact match only, unlike the keyword test: "fcl_mth_a" is excluded but
            // "fcl_mth_angry" is kept.
            if (lowerName.Equals(excluded))
            {
                return true;
            }
        }
        
        return false;
    }

    // Common mouth-related keywords
    private static readonly string[] MouthShapeKeywords = { "mouth", "cheek", "tongue", "lip", "jaw", "mth" };

    // Exclude particular shapes from being considered mouth shapes
    static readonly string[] ExcludeShapes =
    {
        "fcl_mth_a", "fcl_mth_i", "fcl_mth_u", "fcl_mth_e", "fcl_mth_o", "fcl_mth_fv", "fcl_mth_sh",
    };
}
