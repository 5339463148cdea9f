/*
 * Error codes for a server selector item: availability checks, rechecking when unavailable, and
 * initialisation.
 */
namespace Launcher.components.ServerSelectorItem
{
    public enum ECheckUpdatesIfNotAviable
    {
        Exception,
        StatusIsAlreadyAviable,
        FailExecuteServerPing
    }

    public enum EInit
    {
        Exception,
        FailInitChanger
    }

    public enum EServerSelectorItem
    {
        FailCheckAviability
    }
}
