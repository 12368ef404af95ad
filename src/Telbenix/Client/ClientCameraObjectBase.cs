/*
 * Exposes the Camera on the same GameObject through CurrentCamera, filling the serialized
 * reference from that component when the component is reset or when validation finds it unset.
 */
using Sirenix.Serialization;
using Telbenix.Core;
using UnityEngine;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのカメラオブジェクト基底クラス
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public abstract class ClientCameraObjectBase : ObjectBaseWithSceneScopeInstaller
    {
        [OdinSerialize] Camera _camera;

        public Camera CurrentCamera => _camera;

        void Reset()
        {
            _camera = GetComponent<Camera>();
        }

        void OnValidate()
        {
            if (_camera == null)
            {
                _camera = GetComponent<Camera>();
            }
        }
    }
}
