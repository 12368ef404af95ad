/*
 * Empty service type that adds no members to ServiceBase.
 */
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientCameraService : ServiceBase
    {
    }
}
