/*
 * Constant action-name strings for the show, hide and idle actions.
 */
#nullable enable
namespace Telbenix.Core
{
    public class ViewDefine
    {
        public const string SHOW_ACTION_NAME = "SHOW";
        public const string HIDE_ACTION_NAME = "HIDE";
        public const string IDLE_ACTION_NAME = "IDLE";
    }
}
