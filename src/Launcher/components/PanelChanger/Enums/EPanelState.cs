/*
 * A panel's visibility state: hidden or shown.
 */
namespace Launcher.components.PanelChanger.Enums
{
    public enum EPanelState
    {
        Hidden,
        Showen
    }
}
