using System;
using System.Windows;

namespace DraraRel.WindowsAgent.TrayIcon.Extensions
{
    public static class WindowExtension
    {
        /// <summary>
        /// Runs the action on the thread that owns the window, waiting for it to finish.
        /// </summary>
        public static void RunInUIThread(this Window window, Action action)
        {
            window.Dispatcher.Invoke(action);
        }
    }
}
