/*
 * Enumerations for system information: card layouts, item states shown, and documentation pages.
 */
namespace Cls.SysInfo
{
    public enum ECardLayout
    {
        KeyValue,
        Badges,
        Table,
        Problems,
    }

    public enum EItemState
    {
        Neutral,
        Good,
        Bad,
        Warn,
        Unknown,
    }

    public enum EDocPage
    {
        GettingStarted,
        PrepareWindows,
        WindowsSecurity,
        IncompatibleSoftware,
        Overlays,
        FinalCheck,
        Troubleshooting,
    }
}
