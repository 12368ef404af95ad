/*
 * A ServiceBase for UI that keeps references to a Canvas, a CanvasScaler and a GraphicRaycaster
 * and exposes them read-only. RequireComponent places all three on this GameObject. Reset
 * reassigns every reference from this object or its descendants, inactive ones included.
 * OnValidate fills only the missing ones, so references set by hand are kept.
 */
using Cysharp.Threading.Tasks;
using Sirenix.Serialization;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.UI;


namespace Telbenix.Core
{
    [RequireComponent(typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))]
    public abstract class ViewServiceBase : ServiceBase
    {
        [OdinSerialize] private Canvas _canvas = null!;
        [OdinSerialize] private CanvasScaler _canvasScaler = null!;
        [OdinSerialize] private GraphicRaycaster _graphicRaycaster = null!;

        public Canvas Canvas => _canvas;
        public CanvasScaler CanvasScaler => _canvasScaler;
        public GraphicRaycaster GraphicRaycaster => _graphicRaycaster;

        private void Reset()
        {
            // GetComponentInChildren checks this GameObject before its descendants, so the
            // required components here win over any in children.
            _canvas = GetComponentInChildren<Canvas>(true);
            _canvasScaler = GetComponentInChildren<CanvasScaler>(true);
            _graphicRaycaster = GetComponentInChildren<GraphicRaycaster>(true);
        }

        private void OnValidate()
        {
            if (_canvas == null)
            {
                _canvas = GetComponentInChildren<Canvas>(true);
            }

            if (_canvasScaler == null)
            {
                _canvasScaler = GetComponentInChildren<CanvasScaler>(true);
            }

            if (_graphicRaycaster == null)
            {
                _graphicRaycaster = GetComponentInChildren<GraphicRaycaster>(true);
            }
        }
    }
}
