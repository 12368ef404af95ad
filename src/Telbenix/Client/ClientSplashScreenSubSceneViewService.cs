/*
 * Declares a view service with no members of its own, relying entirely on ViewServiceBase.
 */
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientSplashScreenSubSceneViewService : ViewServiceBase
    {
    }
}
