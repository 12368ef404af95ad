using R3;
using UnityEngine;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのアクションカメラオブジェクト
    /// エディターのカメラやスクリーンショットのカメラ等に使われるカメラ
    /// </summary>
    public sealed class ClientActionCameraObject : ClientCameraObjectBase
    {
    }
}
