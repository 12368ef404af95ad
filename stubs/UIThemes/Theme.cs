// Stand-in for the UIThemes package's Theme asset: a set of named variations, one of them active.
using System.Collections.Generic;
using UnityEngine;

namespace UIThemes
{
    public partial class Theme : ScriptableObject
    {
        /// <summary>The variation names the asset holds (set by the host, as the asset would).</summary>
        public List<string> variations = new();

        public string ActiveVariation { get; private set; }

        public void SetActiveVariation(string variationName)
        {
            if (!variations.Contains(variationName))
            {
                Debug.LogWarning($"Theme '{name}' has no variation '{variationName}'.");
                return;
            }

            ActiveVariation = variationName;
        }
    }
}
