/*
 * Component enums: list control errors, scrolling mode, and server availability, which includes an
 * available but high-ping case.
 */
namespace Launcher.components
{
    public enum EListControl
    {
        Exception,
        FailLoadItems,
    }
    
    public enum EScrollingType
    {
        Scrolling,
        None
    }

    public enum EStatus
    {
        None,
        Loading,
        Aviable,
        AviableWithBigPing,
        Unaviable,
    }
}
