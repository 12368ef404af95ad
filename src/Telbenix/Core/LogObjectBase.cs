/*
 * Abstract ObjectBase subtype that declares no members of its own.
 */
using UnityEngine;

namespace Telbenix.Core
{
    public abstract class LogObjectBase : ObjectBase
    {
    }
}
