/*
 * Payment outcomes: none, completed free, or pending externally or through a reseller.
 */
namespace Launcher
{
    public enum PaymentResult
    {
        None,

        CompletedFree,

        PendingExternal,

        PendingReseller
    }
}
