using R3;
using Telbenix.Core;

namespace Telbenix.Client
{
    /// <summary>
    /// クライアントのビューカメラオブジェクト
    /// シーン内におけるメインのカメラ
    /// </summary>
    public sealed class ClientViewCameraObject : ClientCameraObjectBase
    {
    }
}
