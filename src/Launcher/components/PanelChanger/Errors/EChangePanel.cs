/*
 * Error codes for changing panels, including a panel that was not found.
 */
namespace Launcher.components.PanelChanger.Errors
{
    public enum EChangePanel
    {
        Exception,
        PanelNotFounded
    }
}
