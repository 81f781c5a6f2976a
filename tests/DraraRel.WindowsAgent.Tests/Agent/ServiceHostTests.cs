/*
 * Runs the agent without the console argument, so it waits for service controls sent through the
 * sc.exe script in the tools folder. The tests check how logons, stop and other controls, Hyper-V
 * support and failed route lookups change the API state, the registry and the services file in the
 * host state folder. Results are read only from files the processes write: state.json from the API
 * server, values.xml through GetRegistry, and the services file. Because the agent reacts on its
 * own time, every check waits with WaitFor.
 */
using System.IO;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraraRel.WindowsAgent.Tests.Agent
{
    /// <summary>
    /// The agent run as a service under the service control manager stand-in, controlled with sc.exe.
    /// </summary>
    [Collection("agent")]
    public class ServiceHostTests
    {
        /// <summary>
        /// The API server keeps its state as JSON in the folder set in its settings; each call
        /// rereads it to get the latest state.
        /// </summary>
        private static JObject ApiState(AgentHost host) => JObject.Parse(File.ReadAllText(Path.Combine(host.Folder, "api", "state.json")));

        /// <summary>
        /// Sets the site's gdpr flag inside ApiSettings before StartApi writes them to api.json;
        /// setting it after StartApi would not reach the file. Returns once the agent has written
        /// CurrentValues.
        /// </summary>
        private static AgentHost StartService(bool gdpr)
        {
            var host = new AgentHost();
            ((System.Collections.Generic.Dictionary<string, object>)host.ApiSettings["site"])["gdpr"] = gdpr;
            host.StartApi();
            host.StartResolver();
            host.StartAgent(asService: true);
            Assert.True(host.WaitFor(() => host.GetRegistry("CurrentValues") != null), host.AgentOutput);
            return host;
        }

        [Fact]
        public void Logon_reports_the_user_whose_id_then_goes_upstream_and_preshutdown_stops_the_service()
        {
            using var host = StartService(false);

            // Asks the service host to deliver a logon change for session 2 with user root.
            host.Sc("session DraraRelAgent logon 2 root");

            // Both the API's user list and the registry Username must appear; one alone does not
            // satisfy the wait.
            Assert.True(host.WaitFor(() => ApiState(host)["users"].HasValues && host.GetRegistry("Username") != null), host.AgentOutput);
            // Username carries a prefix before the backslash, so only its ending is checked.
            Assert.EndsWith("\\root", host.GetRegistry("Username"));
            new DnsClient(IPAddress.Parse("127.0.0.2"), 5000, 53, null, false).ResolveAsync(DomainName.Parse("www.example.test")).Wait();
            // The next upstream query carries option 65014 with the user's id, in the form the
            // resolver logs it.
            Assert.Contains("(65014, '00000001')", host.ResolverOutput.ToString());

            // After this control the agent must exit by itself and leave Address at -3, which
            // TrayStatusTests maps to NotRunning.
            host.Sc("control DraraRelAgent 15");

            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
            Assert.Equal("-3", host.GetRegistry("Address"));
        }

        [Fact]
        public void With_gdpr_the_logged_on_user_is_not_reported()
        {
            using var host = StartService(true);

            host.Sc("session DraraRelAgent logon 2 root");

            // The logon is logged even with gdpr, so waiting for this line proves the agent saw
            // the session change before the absence of a user is checked.
            Assert.True(host.WaitFor(() => host.AgentOutput.Contains("Session change: Logon (session 2)")), host.AgentOutput);
            // Gives any report a second to reach the API state before asserting there was none.
            System.Threading.Thread.Sleep(1000);
            Assert.False(ApiState(host)["users"].HasValues);
            Assert.Null(host.GetRegistry("Username"));
            // Stopped through sc, so the test ends with the agent's own exit.
            host.Sc("stop DraraRelAgent");
            Assert.True(host.WaitFor(() => host.ExitCode.HasValue), host.AgentOutput);
        }
    

        /// <summary>
        /// Returns the services file line whose first word is the name, or null if the file or line
        /// is absent. Fields are space-separated as name, state and start mode, and for the agent
        /// the fourth field holds its process id.
        /// </summary>
        private static string Service(AgentHost host, string name)
        {
            var file = Path.Combine(host.HostState, "services");
            return File.Exists(file) ? System.Linq.Enumerable.FirstOrDefault(File.ReadAllLines(file), o => o.StartsWith(name + " ")) : null;
        }

        [Fact]
        public void Hyper_v_support_starts_the_connection_sharing_services_and_stop_stops_them()
        {
            using var host = new AgentHost();
            // The services file is seeded before the agent starts, with both services stopped and
            // hns disabled.
            Directory.CreateDirectory(host.HostState);
            File.WriteAllText(Path.Combine(host.HostState, "services"), "SharedAccess Stopped Manual\nhns Stopped Disabled\n");
            host.SetRegistry("EnableHyperVSupport", "True");
            host.StartApi();
            host.StartResolver();
            host.StartAgent();

            // With EnableHyperVSupport, hns is switched to automatic start and started, and
            // SharedAccess is started but keeps its manual mode.
            Assert.True(host.WaitFor(() => Service(host, "hns") == "hns Running Automatic"), host.AgentOutput);
            Assert.Equal("SharedAccess Running Manual", Service(host, "SharedAccess"));

            // After a normal stop both services are back in their seeded states.
            host.StopAgent();
            Assert.Equal("hns Stopped Disabled", Service(host, "hns"));
            Assert.Equal("SharedAccess Stopped Manual", Service(host, "SharedAccess"));
        }

        [Fact]
        public void Repeated_failures_to_find_a_default_route_restart_the_service_in_a_new_process()
        {
            using var host = new AgentHost();
            // These appSettings are written into the copied agent's config before it starts:
            // restart after two failed host updates, with a retry interval setting of 1.
            host.AgentSettings["RestartOnUpdateHostFailure"] = "true";
            host.AgentSettings["UpdateHostFailuresCount"] = "2";
            host.AgentSettings["UpdateHostInfoRetriesInterval"] = "1";
            // Every adapter counts as a VPN to leave alone, so no default route is left.
            host.SetRegistry("IgnoreVpnInterfaces", "True");
            host.SetRegistry("IgnoreVpnInterfacesNames", "a,b,c,d,e,f,g,h,i,j,k,l,m,n,o,p,q,r,s,t,u,v,w,x,y,z");
            host.StartApi();
            host.StartResolver();
            host.StartAgent(asService: true);
            Assert.True(host.WaitFor(() => Service(host, "DraraRelAgent")?.Contains(" Running ") == true), host.AgentOutput);
            // The fourth field is the process id the service host recorded for the agent.
            var firstPid = Service(host, "DraraRelAgent").Split(' ')[3];

            // The first process must exit by itself within 60 seconds once its failures add up.
            Assert.True(host.WaitFor(() => host.ExitCode.HasValue, 60), host.AgentOutput);
            Assert.Contains("Restarting service", host.AgentOutput);
            // The service runs again under a different process id, so a new process took over.
            Assert.True(host.WaitFor(() => Service(host, "DraraRelAgent")?.Split(' ')[3] != firstPid), Service(host, "DraraRelAgent"));
            var secondPid = int.Parse(Service(host, "DraraRelAgent").Split(' ')[3]);
            // The new process was not started through AgentHost.Start, so it is not in its process
            // list; Dispose would not kill it, hence the kill here.
            try
            {
                Assert.False(System.Diagnostics.Process.GetProcessById(secondPid).HasExited);
            }
            finally
            {
                System.Diagnostics.Process.GetProcessById(secondPid).Kill();
            }
        }
    }
}
