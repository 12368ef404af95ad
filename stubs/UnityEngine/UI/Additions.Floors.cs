// Stand-in for UnityEngine.UI's Graphic: as in Unity, a graphic requires a RectTransform, so adding one
// (an Image added to `new GameObject(...)`, as the minimap does for its markers) makes the object's
// Transform a RectTransform.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic
    {
    }
}
