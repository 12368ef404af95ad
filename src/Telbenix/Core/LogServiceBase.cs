/*
 * Abstract ServiceBase subtype that declares no members of its own.
 */
using UnityEngine;

namespace Telbenix.Core
{
    public abstract class LogServiceBase : ServiceBase
    {
    }
}
