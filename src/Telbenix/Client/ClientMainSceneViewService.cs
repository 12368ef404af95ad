/*
 * Declares an empty sealed view service that derives from ViewServiceBase.
 */
using Telbenix.Core;
using UnityEngine;

namespace Telbenix.Client
{
    public sealed class ClientMainSceneViewService : ViewServiceBase
    {
    }
}
