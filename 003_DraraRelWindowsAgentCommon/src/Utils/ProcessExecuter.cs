/*
 * Starts processes from a caller-built ProcessStartInfo and waits for them to exit, either on the
 * calling thread, on a thread-pool work item, or after reading one redirected output stream to its
 * end.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ProcessExecuter : IProcessExecuter
    {
        /// <summary>
        /// Start a process and wait for it to finish.
        /// </summary>
        public void Execute(ProcessStartInfo startInfo, bool backgroundMode)
        {
            if (backgroundMode)
            {
                // The caller returns at once and learns nothing of the process's outcome.
                ThreadPool.QueueUserWorkItem(o => Execute(startInfo));
            }
            else
            {
                Execute(startInfo);
            }
        }

        private void Execute(ProcessStartInfo startInfo)
        {
            using var process = Process.Start(startInfo);
            process.WaitForExit();
        }

        /// <summary>
        /// Start a process and wait for it to finish.
        /// </summary>
        public async Task<string> ExecuteWithOutput(ProcessStartInfo startInfo, bool standardError)
        {
            // Only the chosen stream is redirected, and the caller's startInfo is changed in
            // place.
            startInfo.RedirectStandardOutput = !standardError;
            startInfo.RedirectStandardError = standardError;
            using var process = Process.Start(startInfo);
            using var output = standardError ? process.StandardError : process.StandardOutput;
            // The stream is read to its end before WaitForExit so that a child filling the pipe
            // buffer cannot block while this side waits for it.
            var result = await output.ReadToEndAsync();
            process.WaitForExit();
            return result;
        }
    }
}
