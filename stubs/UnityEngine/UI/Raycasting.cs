// Stand-in for UnityEngine.UI's GraphicRaycaster and the CanvasGroup raycast rule: a graphic under a CanvasGroup
// that does not block raycasts (up to one that ignores its parents) is neither hit by raycasts nor clickable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            int first = resultAppendList.Count;
            base.Raycast(eventData, resultAppendList);
            for (int i = resultAppendList.Count - 1; i >= first; i--)
                if (!CanvasGroupRules.BlocksRaycasts(resultAppendList[i].gameObject)) resultAppendList.RemoveAt(i);
        }
    }

    internal static class CanvasGroupRules
    {
        /// <summary>False when an enabled CanvasGroup above the object lets raycasts through.</summary>
        internal static bool BlocksRaycasts(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        /// <summary>Clicks sent by the engine's driver follow the same rule, on every fresh engine.</summary>
        [ModuleInitializer]
        internal static void Install()
        {
            Engine.PointerFilter = BlocksRaycasts;
            Engine.Resetting += () => Engine.PointerFilter = BlocksRaycasts;
        }
    }
}
