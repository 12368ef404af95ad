/*
 * Exception type that carries only a fixed message and adds no fields or behavior.
 */
#nullable enable
namespace Telbenix.Client
{
    public class SubSceneFinishedException : System.Exception
    {
        public SubSceneFinishedException() : base("sub scene finished exception")
        {
        }
    }
}
