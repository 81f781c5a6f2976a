/*
 * Gives each test a fresh folder under the temp path and starts the agent, the API server and the
 * DNS resolvers as child processes. Environment variables point them all at that folder's
 * registry, host state and event log. Callers set ApiSettings, AgentSettings or registry values
 * first and then call the Start methods, since each writes its settings file only when it starts.
 * StartApi comes before anything that contacts the API, and the resolvers before the agent. Tests
 * observe results by polling registry values, captured output or files with WaitFor, and Dispose
 * kills every process started through Start and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// Runs the built agent under Mono as its users run it (a console), in a sandbox: its own Mono
    /// registry, Windows host state folder and PATH with the netsh/ipconfig stand-ins, against the
    /// API and resolver stand-ins started with the given settings.
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// Key path under the registry folder for the agent's values; GetRegistry and the
        /// two-argument SetRegistry use it.
        /// </summary>
        private const string RegistryKey = "LocalMachine/software/drararel/agent";
        /// <summary>
        /// Every process started through Start, so Dispose can end them; processes that those
        /// processes start are not in it.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Filled from the agent's stdout and stderr by background handlers, so every read and
        /// append locks it.
        /// </summary>
        private readonly StringBuilder _agentOutput = new StringBuilder();
        private Process _agent;
        private Process _api;
        private Process _resolver;

        public AgentHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ApiSettings = new Dictionary<string, object>
            {
                ["listen"] = "127.0.0.1:8780",
                ["state"] = Path.Combine(Folder, "api"),
                ["secret_keys"] = new[] { "SITE-SECRET-1" },
                ["site"] = new Dictionary<string, object>
                {
                    ["gdpr"] = false,
                    ["local_domains"] = new[] { "corp.example.lan" },
                    ["local_resolvers"] = new[] { "127.0.0.53" },
                    ["is_legacy_vpn_active"] = "false",
                    ["diagnostics_sharing_enabled"] = true,
                    ["remote_diagnostics_enabled"] = false
                },
                ["downloads"] = Path.Combine(Folder, "downloads"),
                ["update"] = null
            };
            SetRegistry("NetworkKey", "SITE-SECRET-1");
        }

        /// <summary>
        /// Walks up from the test assembly's folder until one contains DraraRel.slnx; all script
        /// and build paths are taken from there.
        /// </summary>
        public static string Root
        {
            get
            {
                var folder = TestFolder;
                while (!File.Exists(Path.Combine(folder.FullName, "DraraRel.slnx")))
                {
                    folder = folder.Parent;
                }
                return folder.FullName;
            }
        }

        /// <summary>
        /// Name of the folder above the test assembly's folder, e.g. bin/Release/net48/Tests.dll
        /// gives Release; StartAgent uses it to pick the agent built the same way.
        /// </summary>
        public static string Configuration => TestFolder.Parent.Name;

        private static DirectoryInfo TestFolder => new FileInfo(typeof(AgentHost).Assembly.Location).Directory;

        public string Folder { get; }
        public string HostState => Path.Combine(Folder, "host");
        public string EventLogFolder => Path.Combine(Folder, "eventlog");
        public Dictionary<string, object> ApiSettings { get; }
        /// <summary>
        /// Copies under the lock, so a reader never sees the builder in the middle of an append.
        /// </summary>
        public string AgentOutput { get { lock (_agentOutput) return _agentOutput.ToString(); } }
        /// <summary>
        /// Null while the agent runs; needs StartAgent to have been called first.
        /// </summary>
        public int? ExitCode => _agent.HasExited ? _agent.ExitCode : (int?)null;

        /// <summary>
        /// Serializes ApiSettings as they are at call time; later changes do not reach the file
        /// unless this runs again.
        /// </summary>
        public void WriteApiSettings()
        {
            File.WriteAllText(Path.Combine(Folder, "api.json"), JsonConvert.SerializeObject(ApiSettings));
        }

        public void StartApi()
        {
            WriteApiSettings();
            // The API server runs as python3 with the api.json path; null output sends its lines
            // to a private buffer.
            _api = Start("python3", $"\"{Path.Combine(Root, "stubs/api-server/api_server.py")}\" \"{Path.Combine(Folder, "api.json")}\"", null);
            // Returns once port 8780 accepts TCP connections, the port in ApiSettings["listen"];
            // changing one without the other would time out here.
            WaitForPort("127.0.0.1", 8780);
        }

        /// <summary>
        /// The upstream resolvers (127.0.0.36/37) answering www.example.test.
        /// </summary>
        public void StartResolver()
        {
            ResolverOutput = StartResolver("upstream", new[] { "127.0.0.36", "127.0.0.37" }, true, "www.example.test", "192.0.2.80");
            // The resolver just started is the last process in the list; StopResolver kills it.
            _resolver = _processes.Last();
        }

        /// <summary>
        /// A resolver on 127.0.0.53, the adapters' original server and the site's local resolver.
        /// </summary>
        public void StartOriginalResolver()
        {
            OriginalResolverOutput = StartResolver("original", new[] { "127.0.0.53" }, false, "printer.corp.example.lan", "192.0.2.99",
                "www.example.test", "192.0.2.81");
        }

        private StringBuilder StartResolver(string name, string[] addresses, bool monoTrust, params string[] records)
        {
            var settings = new Dictionary<string, object>
            {
                ["listen"] = addresses,
                ["tls_name"] = "dns1.draradns.test",
                ["cert_folder"] = Path.Combine(Folder, name + "-cert"),
                ["mono_trust"] = monoTrust,
                ["ping_name"] = "ping.draradns.local",
                ["records"] = Enumerable.Range(0, records.Length / 2).ToDictionary(i => records[2 * i], i => new Dictionary<string, object> { ["A"] = new[] { records[2 * i + 1] } })
            };
            var file = Path.Combine(Folder, name + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(settings));
            var output = new StringBuilder();
            Start("python3", $"\"{Path.Combine(Root, "stubs/resolver/resolver.py")}\" \"{file}\"", output);
            // Only port 853 on the first address is waited for as the sign the script is up; the
            // other addresses and ports are not checked.
            WaitForPort(addresses[0], 853);
            return output;
        }

        /// <summary>
        /// Every adapter starts with the static DNS server 127.0.0.53, in the host state and in its
        /// Tcpip registry parameters, as Windows keeps a static server.
        /// </summary>
        public void SeedOriginalDnsServers()
        {
            // Interfaces without IPv4 properties throw and are skipped. The host state file is
            // named by the IPv4 index with the suffix .2, which is what AdapterDnsServers reads by
            // default. The Tcpip key uses the lowercased adapter id.
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                int index;
                try
                {
                    index = nic.GetIPProperties().GetIPv4Properties().Index;
                }
                catch (Exception)
                {
                    continue;
                }
                Directory.CreateDirectory(Path.Combine(HostState, "adapters"));
                File.WriteAllText(Path.Combine(HostState, "adapters", $"{index}.2"), "127.0.0.53\n");
                SetRegistry($"LocalMachine/system/currentcontrolset/services/tcpip/parameters/interfaces/{nic.Id.ToLowerInvariant()}", "NameServer", "127.0.0.53");
            }
        }

        public StringBuilder ResolverOutput { get; private set; }

        public StringBuilder OriginalResolverOutput { get; private set; }

        /// <summary>
        /// appSettings of the agent's .config to change for this run.
        /// </summary>
        public Dictionary<string, string> AgentSettings { get; } = new Dictionary<string, string>();

        public string AgentFolder => Path.Combine(Folder, "agent");

        /// <summary>
        /// Runs a copy of the built agent (with AgentSettings applied) in a console, or as a service
        /// under the service control manager stand-in.
        /// </summary>
        public void StartAgent(bool asService = false)
        {
            // Copies the build into this run's folder, overwriting earlier copies, so config edits
            // stay in this test's copy.
            var built = Path.Combine(Root, "001_DraraRelWindowsAgent/bin", Configuration, "net48");
            Directory.CreateDirectory(AgentFolder);
            foreach (var file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(AgentFolder, Path.GetFileName(file)), true);
            }
            var config = Path.Combine(AgentFolder, "DraraRelAgent.exe.config");
            var document = XDocument.Load(config);
            foreach (var setting in AgentSettings)
            {
                // Each key must already exist as an add element in appSettings; Single throws for
                // a key that is absent or repeated.
                document.Root.Element("appSettings").Elements("add").Single(o => (string)o.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            }
            document.Save(config);
            // Console mode adds the console argument; in service mode the executable runs with no
            // argument and is controlled through Sc.
            _agent = Start("mono", $"\"{Path.Combine(AgentFolder, "DraraRelAgent.exe")}\"{(asService ? string.Empty : " console")}", _agentOutput);
        }

        /// <summary>
        /// Ends the agent at once, as a crash does; its output so far is kept.
        /// </summary>
        public void KillAgent()
        {
            _agent.Kill();
            // Waits up to 5 seconds for the exit and does not check whether it came.
            _agent.WaitForExit(5000);
        }

        public void StopApi()
        {
            _api.Kill();
            _api.WaitForExit(5000);
        }

        public void StopResolver()
        {
            _resolver.Kill();
            _resolver.WaitForExit(5000);
        }

        /// <summary>
        /// The service control stand-in's command, as a person sends a control.
        /// </summary>
        public void Sc(string arguments)
        {
            // Waits up to 10 seconds for the script; its exit code and output are not checked.
            Start(Path.Combine(Root, "stubs/windows-tools/sc.exe"), arguments, null).WaitForExit(10000);
        }

        /// <summary>
        /// Enter in the agent's console, as a person stops it; returns its exit code.
        /// </summary>
        public int StopAgent()
        {
            // Enter is written only while the agent runs; an agent that already exited is just
            // waited for.
            if (!_agent.HasExited)
            {
                _agent.StandardInput.WriteLine();
                _agent.StandardInput.Flush();
            }
            // Throws TimeoutException after 30 seconds; the exit code is read only after a
            // confirmed exit.
            Assert(_agent.WaitForExit(30000), "agent did not stop");
            return _agent.ExitCode;
        }

        public bool WaitFor(Func<bool> condition, int seconds = 30) => Poll(condition, seconds);

        /// <summary>
        /// Checks the condition every 200 ms until it holds or the seconds run out.
        /// </summary>
        public static bool Poll(Func<bool> condition, int seconds)
        {
            // The condition is checked once more after the deadline, so one that turns true during
            // the last sleep still passes; with seconds at 0 it is checked exactly once.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(200);
            }
            return condition();
        }

        public string GetRegistry(string name)
        {
            // The file Mono keeps under MONO_REGISTRY_PATH, which Start points at this folder's
            // registry.
            var file = Path.Combine(Folder, "registry", RegistryKey, "values.xml");
            // Mono rewrites the file on each change, so a missing or partial file is read again.
            for (var i = 0; i < 20; i++)
            {
                try
                {
                    // Only the first value with the name counts; its element text is returned, or
                    // null when the name is absent.
                    return XDocument.Load(file).Root.Elements("value").FirstOrDefault(o => (string)o.Attribute("name") == name)?.Value;
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }
            // After 20 failed reads 100 ms apart, about 2 seconds, the result is null, just as for
            // an absent value.
            return null;
        }

        /// <summary>
        /// Writes a value as an installer would leave it, in Mono's registry file format; only
        /// before the agent starts.
        /// </summary>
        public void SetRegistry(string name, string value) => SetRegistry(RegistryKey, name, value);

        /// <summary>
        /// Removes every value of that name before adding, so the file holds one entry per name;
        /// every value is written with type string.
        /// </summary>
        public void SetRegistry(string key, string name, string value)
        {
            var file = Path.Combine(Folder, "registry", key, "values.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            document.Root.Elements("value").Where(o => (string)o.Attribute("name") == name).Remove();
            document.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            document.Save(file);
        }

        /// <summary>
        /// Joins the lines of every adapter file with the family suffix; returns an empty array
        /// before any adapter folder exists.
        /// </summary>
        public string[] AdapterDnsServers(string family = "2")
        {
            var folder = Path.Combine(HostState, "adapters");
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*." + family).SelectMany(File.ReadAllLines).ToArray()
                : new string[0];
        }

        /// <summary>
        /// Every child gets the same registry, host state and event log locations and finds the
        /// tools folder first on PATH. The colon separator is the Unix one, as the processes run
        /// under Mono.
        /// </summary>
        private Process Start(string fileName, string arguments, StringBuilder output)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            startInfo.EnvironmentVariables["WINDOWS_HOST_STATE"] = HostState;
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/windows-tools") + ":" + Environment.GetEnvironmentVariable("PATH");
            var process = Process.Start(startInfo);
            // Without a caller's builder, output is still drained into a private one, so the child
            // never blocks on a full pipe.
            var sink = output ?? new StringBuilder();
            // Both streams append to one builder under its lock, so stdout and stderr lines
            // interleave in arrival order.
            process.OutputDataReceived += (sender, e) => { lock (sink) sink.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (sink) sink.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
            return process;
        }

        /// <summary>
        /// Tries a TCP connect up to 100 times with 100 ms pauses, at least 10 seconds in all,
        /// before throwing TimeoutException.
        /// </summary>
        private static void WaitForPort(string host, int port)
        {
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient(host, port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"{host}:{port} did not open");
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new TimeoutException(message);
            }
        }

        /// <summary>
        /// Failures to kill a process or delete the folder are swallowed, so cleanup does not
        /// replace the test's own result with another exception.
        /// </summary>
        public void Dispose()
        {
            foreach (var process in _processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
