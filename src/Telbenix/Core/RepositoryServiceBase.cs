/*
 * Abstract ServiceBase subtype with no members; RootRepositoryService derives from it.
 */
namespace Telbenix.Core
{
    public abstract class RepositoryServiceBase : ServiceBase
    {
    }
}
