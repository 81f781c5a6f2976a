/*
 * Exposes a settable CancellationTokenSource for cancelling the implementer's work.
 */
using System.Threading;

namespace DraraRel.WindowsAgent.Windows
{
    public interface IThreadCancelable
    {
        CancellationTokenSource ThreadCancelToken { get; set; }
    }
}
