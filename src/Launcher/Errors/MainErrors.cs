/*
 * Error codes for the main flow and for unfreezing an account.
 */
namespace Launcher.Errors
{
    public enum EMain
    {
        Exception,
        FailShowFrostWarning,
        FailUnfreezeAccount,
    }
    
    public enum EUnfreezeAccount
    {
        FailExecuteApiRequest,
    }
}
