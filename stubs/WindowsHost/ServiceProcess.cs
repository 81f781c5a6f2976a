// Stand-in for the Windows service control manager and System.ServiceProcess (not Windows): the
// members the agent uses. Services are kept in HostState's "services" file, one a line:
// "<name> <Running|Stopped|StartPending|StopPending> <start mode> [<host pid> <command line>]".
// ServiceBase.Run hosts a service in this process, lists it there with its command line, and
// carries out the controls that `sc.exe` (stubs/windows-tools) or a test writes to
// <state>/control/<name>, one a line: stop, shutdown, custom <code>, session <reason> <session id>.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum SessionChangeReason
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }

    public struct SessionChangeDescription
    {
        public SessionChangeDescription(SessionChangeReason reason, int sessionId)
        {
            Reason = reason;
            SessionId = sessionId;
        }

        public SessionChangeReason Reason { get; }
        public int SessionId { get; }
    }

    public class ServiceBase : IDisposable
    {
        private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);
        private int acceptedCommands = 1;
        private volatile bool _stopped = true;
        private EventLog _eventLog;

        public string ServiceName { get; set; }
        public bool CanStop { get; set; }
        public bool CanShutdown { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }
        public int ExitCode { get; set; }
        public EventLog EventLog => _eventLog ??= new EventLog();

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        protected virtual void OnCustomCommand(int command)
        {
        }

        protected virtual void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }

        /// <summary>
        /// Stops the service as the service control manager would: OnStop, then Stopped.
        /// </summary>
        public void Stop()
        {
            if (_stopped)
            {
                return;
            }
            ServiceRegistry.SetState(ServiceName, ServiceControllerStatus.StopPending);
            OnStop();
            _stopped = true;
            ServiceRegistry.SetState(ServiceName, ServiceControllerStatus.Stopped);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Starts the service with this process's arguments and carries out its controls until it
        /// stops, and two seconds more, so a restart asked for in the stop can start the service
        /// again in a new process.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            var control = ServiceRegistry.ControlFile(service.ServiceName);
            File.WriteAllText(control, string.Empty);
            var command = Environment.GetCommandLineArgs();
            ServiceRegistry.Host(service.ServiceName, Process.GetCurrentProcess().Id,
                string.Join(" ", new[] { Process.GetCurrentProcess().MainModule.FileName }.Concat(command.Select(o => $"\"{o}\""))));
            var stoppedAt = DateTime.MaxValue;
            var taken = 0L;
            // OnStart gets this process's command-line arguments after the program path, where
            // Windows passes the arguments of the start request instead.
            service.StartService(command.Skip(1).ToArray());

            while (!service._stopped || DateTime.UtcNow - stoppedAt < TimeSpan.FromSeconds(2))
            {
                Thread.Sleep(Poll);
                foreach (var line in ServiceRegistry.TakeControls(control, ref taken))
                {
                    service.Control(line.Split(' '));
                }
                stoppedAt = service._stopped ? (stoppedAt == DateTime.MaxValue ? DateTime.UtcNow : stoppedAt) : DateTime.MaxValue;
            }

            // ExitCode becomes the process exit code here; Windows reports it to the service
            // control manager as the stopped service's exit code.
            Environment.ExitCode = service.ExitCode;
        }

        private void StartService(string[] args)
        {
            _stopped = false;
            ServiceRegistry.SetState(ServiceName, ServiceControllerStatus.StartPending);
            OnStart(args);
            // Running only from StartPending: a stop the service asked for in OnStart keeps its state.
            ServiceRegistry.Update(ServiceName, o => o[1] = o[1] == nameof(ServiceControllerStatus.StartPending) ? nameof(ServiceControllerStatus.Running) : o[1]);
        }

        private void Control(string[] control)
        {
            switch (control[0])
            {
                case "stop" when CanStop:
                    Stop();
                    break;
                case "shutdown" when CanShutdown:
                    OnShutdown();
                    Stop();
                    break;
                case "custom" when control.Length > 1:
                    // Preshutdown (15) reaches only a service that accepts it (256), and stops it after.
                    var code = int.Parse(control[1]);
                    var preshutdown = code == 15;
                    if (preshutdown && (acceptedCommands & 256) == 0)
                    {
                        break;
                    }
                    OnCustomCommand(code);
                    if (preshutdown)
                    {
                        Stop();
                    }
                    break;
                case "session" when CanHandleSessionChangeEvent && control.Length > 2:
                    // The word Session is prefixed, so only logon, logoff, lock, unlock and
                    // remote-control changes can be sent: "session logon 2" gives SessionLogon for
                    // session 2; console and remote connects cannot.
                    var reason = (SessionChangeReason)Enum.Parse(typeof(SessionChangeReason), "Session" + control[1], true);
                    OnSessionChange(new SessionChangeDescription(reason, int.Parse(control[2])));
                    break;
            }
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Reread from the services file on every read, while the library caches the status until
        /// Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status => ServiceRegistry.GetState(_name) ?? throw new InvalidOperationException($"Service {_name} was not found");

        /// <summary>
        /// A stopped service with a command line is started by running it in a new process; any
        /// other is marked running.
        /// </summary>
        public void Start()
        {
            var service = ServiceRegistry.Find(_name) ?? throw new InvalidOperationException($"Service {_name} was not found");
            // A service that is already started is left alone without error, where the library
            // throws InvalidOperationException.
            if (Status != ServiceControllerStatus.Stopped)
            {
                return;
            }
            if (service.Length > 4)
            {
                ServiceRegistry.SetState(_name, ServiceControllerStatus.StartPending);
                Process.Start(new ProcessStartInfo("/bin/sh", $"-c '{string.Join(" ", service.Skip(4)).Replace("'", "'\\''")} </dev/null >/dev/null 2>&1 &'") { UseShellExecute = false });
            }
            else
            {
                ServiceRegistry.SetState(_name, ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Does not throw for a service that is already stopped or cannot stop, where the library
        /// throws InvalidOperationException; a hosted service just ignores the stop when its
        /// CanStop is false.
        /// </summary>
        public void Stop()
        {
            var service = ServiceRegistry.Find(_name) ?? throw new InvalidOperationException($"Service {_name} was not found");
            if (ServiceRegistry.IsHosted(service))
            {
                File.AppendAllText(ServiceRegistry.ControlFile(_name), "stop\n");
            }
            else
            {
                ServiceRegistry.SetState(_name, ServiceControllerStatus.Stopped);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    // This is System.TimeoutException, whereas the library throws
                    // System.ServiceProcess.TimeoutException, so a handler for the library's type
                    // does not catch it.
                    throw new System.TimeoutException($"Service {_name} did not reach {desiredStatus}");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace WindowsHost
{
    internal static class ServiceRegistry
    {
        private static readonly object Locker = new object();

        public static string ControlFile(string name)
        {
            var folder = Path.Combine(HostState.Folder, "control");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// The whole lines written after the first <paramref name="taken"/> bytes. Writers only append,
        /// so the file is never cut: a line written while it is read is taken on the next call.
        /// </summary>
        public static IEnumerable<string> TakeControls(string file, ref long taken)
        {
            using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = taken;
                var text = new StreamReader(stream).ReadToEnd();
                text = text.Substring(0, text.LastIndexOf('\n') + 1);
                taken += System.Text.Encoding.UTF8.GetByteCount(text);
                return text.Split('\n').Where(o => o.Trim().Length > 0).ToList();
            }
        }

        public static string[] Find(string name) => HostState.ReadServices().FirstOrDefault(o => string.Equals(o[0], name, StringComparison.OrdinalIgnoreCase));

        public static bool IsHosted(string[] service)
        {
            try
            {
                return service.Length > 3 && int.TryParse(service[3], out var pid) && !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static ServiceControllerStatus? GetState(string name)
        {
            var service = Find(name);
            if (service == null)
            {
                return null;
            }
            var state = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), service[1]);
            return service.Length > 3 && service[3] != "-" && !IsHosted(service) ? ServiceControllerStatus.Stopped : state;
        }

        public static void SetState(string name, ServiceControllerStatus state) => Update(name, o => o[1] = state.ToString());

        public static void Host(string name, int pid, string command)
        {
            lock (Locker)
            {
                var services = HostState.ReadServices();
                var index = services.FindIndex(o => string.Equals(o[0], name, StringComparison.OrdinalIgnoreCase));
                var line = new[] { name, ServiceControllerStatus.StartPending.ToString(), index >= 0 ? services[index][2] : "Auto", pid.ToString(), command };
                if (index >= 0)
                {
                    services[index] = line;
                }
                else
                {
                    services.Add(line);
                }
                HostState.WriteServices(services);
            }
        }

        public static void Update(string name, Action<string[]> change)
        {
            lock (Locker)
            {
                var services = HostState.ReadServices();
                var service = services.FirstOrDefault(o => string.Equals(o[0], name, StringComparison.OrdinalIgnoreCase));
                if (service == null)
                {
                    service = new[] { name, ServiceControllerStatus.Stopped.ToString(), "Auto" };
                    services.Add(service);
                }
                change(service);
                HostState.WriteServices(services);
            }
        }
    }
}
