using System;
using System.ServiceProcess;
using DraraRel.WindowsAgent.Configurations;
using Unity;

namespace DraraRel.WindowsAgent
{
    public static class Program
    {
        /// <summary>
        /// Run by the service host as a service; from a console (Environment.UserInteractive, or
        /// with the "console" argument) in that console.
        /// </summary>
        public static void Main(string[] args)
        {
            var container = UnityConfig.RegisterComponents();
            var agent = container.Resolve<IWindowsAgent>();

            if (Environment.UserInteractive || Array.IndexOf(args, "console") >= 0)
            {
                agent.RunAsConsole(args);
            }
            else
            {
                ServiceBase.Run((ServiceBase)agent);
            }
        }
    }
}
