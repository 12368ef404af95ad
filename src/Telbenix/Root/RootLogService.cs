/*
 * A sealed root-level log service that adds nothing to LogServiceBase.
 */
using Telbenix.Core;

namespace Telbenix.Root {
  public sealed class RootLogService : LogServiceBase {
  }
}
