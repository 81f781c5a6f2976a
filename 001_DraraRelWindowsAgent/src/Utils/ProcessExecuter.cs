/*
 * Starts a process and waits for it to exit, either on the caller's thread or on a thread-pool
 * thread. In background mode Execute returns at once, and the caller cannot observe when the
 * process finishes.
 */
using System.Diagnostics;
using System.Threading;

namespace DraraRel.WindowsAgent.Utils
{
    public class ProcessExecuter : IProcessExecuter
    {
        public void Execute(ProcessStartInfo startInfo, bool backgroundMode)
        {
            if (backgroundMode)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    Execute(startInfo);
                });
            }
            else
            {
                Execute(startInfo);
            }
        }

        private void Execute(ProcessStartInfo startInfo)
        {
            using (var p = Process.Start(startInfo))
            {
                p.WaitForExit();
            }
        }
    }
}
