/*
 * Declares a view object with no members, so all of its behavior comes from ViewObjectBase.
 */
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientSceneTransitionMainSceneViewObject : ViewObjectBase
    {
    }
}
