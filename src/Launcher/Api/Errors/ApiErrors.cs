/*
 * Error codes for API requests and for server ping requests.
 */
namespace Launcher.Api.Errors
{
    public enum EApi
    {
        Exception,
        FailCheckTls,
        FailExecuteRequest,
    }
    
    public enum EServerPing
    {
        FailExecuteRequest,
    }
}
