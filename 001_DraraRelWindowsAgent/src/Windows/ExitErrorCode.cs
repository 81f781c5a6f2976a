/*
 * These values equal the Windows system error codes of the same names.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public enum ExitErrorCode : int
    {
        ERROR_UNEXP_NET_ERR      = 59,
        ERROR_BADKEY             = 1010
    }
}
