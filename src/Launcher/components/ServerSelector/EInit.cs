/*
 * The single initialisation error code for the server selector.
 */
namespace Launcher.components.ServerSelector
{
    public enum EInit
    {
        Exception
    }
}
