/*
 * Error codes for updating a game product component's data.
 */
namespace Launcher.components.GameProductSmallData
{
    public enum EGameProductSmallData
    {
        Exception,
        FailUpdateProductData
    }
}
