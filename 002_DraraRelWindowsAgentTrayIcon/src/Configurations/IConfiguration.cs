/*
 * Lists every setting the tray reads: where the API and service live, its registry key, its name
 * and DNS domain, status polling, DNS timeout, manual exit and diagnostics file names.
 */
namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    /// <summary>
    /// The tray's settings; intervals in seconds, timeouts in milliseconds.
    /// </summary>
    public interface IConfiguration
    {
        string ApiUrl { get; }
        string ServiceName { get; }
        string WindowsHKLMRegistryKey { get; }
        string TrayIconFullName { get; }
        string TrayIconDomainName { get; }
        int UpdateStatusInterval { get; }
        /// <summary>
        /// DnsServerResolver passes this to DnsClientFactory.Create as the timeout for each status
        /// and local-domain query.
        /// </summary>
        int DnsQueryTimeout { get; }
        bool ManualExitEnabled { get; }
        string DiagnosticsFileName { get; }
        string DiagnosticsInfoFileName { get; }
    }
}
