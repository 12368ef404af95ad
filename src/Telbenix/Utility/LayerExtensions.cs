/*
 * Extension that sets a GameObject's layer and then, by recursing through its Transform children,
 * the layer of every descendant, including inactive ones.
 */
using UnityEngine;

#nullable enable
namespace Telbenix.Utility
{
    public static class LayerExtensions
    {
        public static void ConvertLayerRecursively(this GameObject gameObject, int layer)
        {
            gameObject.layer = layer;

            foreach (Transform child in gameObject.transform)
            {
                ConvertLayerRecursively(child.gameObject, layer);
            }
        }
    }
}
