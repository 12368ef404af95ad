/*
 * Implements a horizontal splitter handle that divides a parent area between a left and a right
 * panel. OnDrag turns the pointer position into a horizontal offset from the parent's left side.
 * LateUpdate clamps the handle every frame and resizes the two target panels to match. A guide
 * image is shown only while the pointer is over the handle.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    public sealed class SingleViewDragHandler : SerializedMonoBehaviour, IPointerEnterHandler, IDragHandler,
        IPointerExitHandler
    {
        [OdinSerialize] private readonly Image _dragGuideImage = null;
        [OdinSerialize] private readonly RectTransform _parentRectTransform = null;
        [OdinSerialize] private readonly RectTransform _leftTarget = null;
        [OdinSerialize] private readonly RectTransform _rightTarget = null;

        [Inject] private readonly ClientVRViewerWorkSubSceneViewService _clientVRViewerWorkSubSceneViewService = null;

        /// <summary>
        /// Fractions of the parent width that bound the handle; with a width of 1000, the handle
        /// stays between 200 and 800.
        /// </summary>
        [OdinSerialize] private readonly float _dragMinRatio = 0.2f;

        [OdinSerialize] private readonly float _dragMaxRatio = 0.8f;

        public void OnPointerEnter(PointerEventData eventData)
        {
            _dragGuideImage.gameObject.SetActive(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Without the canvas there is no camera for converting screen points, so the drag is
            // ignored.
            if (_clientVRViewerWorkSubSceneViewService.Canvas == null)
                return;

            // Get the RectTransform of the pivot and the parent (Restrained UI)
            RectTransform rectTransform = transform as RectTransform;
            // Overlay canvases need a null camera, and other render modes use the canvas's world
            // camera. Points that do not hit the parent's plane are ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parentRectTransform,
                    eventData.position,
                    _clientVRViewerWorkSubSceneViewService.Canvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null
                        : _clientVRViewerWorkSubSceneViewService.Canvas.worldCamera,
                    out Vector2 localPosition))
                return;

            // The local point is measured from the parent's pivot. Adding half the size gives an
            // offset from the lower-left corner when the pivot is centered. For example, with
            // width 1000, a local x of -450 becomes 50 and then clamps to 200.
            localPosition += new Vector2(_parentRectTransform.rect.width * 0.5f,
                _parentRectTransform.rect.height * 0.5f);
            // Only x moves; the handle's y is kept.
            rectTransform.anchoredPosition = new Vector2(
                Mathf.Clamp(localPosition.x, _parentRectTransform.rect.width * _dragMinRatio,
                    _parentRectTransform.rect.width * _dragMaxRatio), rectTransform.anchoredPosition.y);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _dragGuideImage.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            // Get the RectTransform of the pivot and the parent (Restrained UI)
            RectTransform rectTransform = transform as RectTransform;
            // Re-clamped every frame, so the limits hold when the parent is resized and not only
            // while dragging.
            rectTransform.anchoredPosition = new Vector2(
                Mathf.Clamp(rectTransform.anchoredPosition.x, _parentRectTransform.rect.width * _dragMinRatio,
                    _parentRectTransform.rect.width * _dragMaxRatio), rectTransform.anchoredPosition.y);

            // The left panel's width equals the handle's x, and the right panel takes the rest; x
            // 300 in a width of 1000 gives 300 and 700.
            _leftTarget.sizeDelta = new Vector2(rectTransform.anchoredPosition.x, _leftTarget.sizeDelta.y);
            _rightTarget.sizeDelta =
                new Vector2(_parentRectTransform.rect.width - rectTransform.anchoredPosition.x,
                    _rightTarget.sizeDelta.y);
        }
    }
}
