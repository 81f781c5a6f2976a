/*
 * Finds the agent's DNS proxy from the registry and asks it for TXT records. Both public methods
 * share QueryAsync. It turns the registry value into a host and port, sends one TXT query and
 * returns the text strings. Every failure becomes an error code instead of an exception.
 * RetrieveStatusAsync then deserializes the first string as JSON into a TrayIconStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Responses;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;

namespace DraraRel.WindowsAgent.TrayIcon.Dns
{
    /// <summary>
    /// The agent writes the address its proxy listens on to the registry value Address ("ip" or
    /// "ip:port"), or a negative status code when it is not running; the tray asks that address
    /// the TXT names "status.&lt;tray domain&gt;" and "localdomains.&lt;tray domain&gt;".
    /// </summary>
    public class DnsServerResolver : IDnsServerResolver
    {
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IJsonSerializer _jsonSerializer;

        public DnsServerResolver(IConfiguration configuration, IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory,
            IJsonSerializer jsonSerializer)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _jsonSerializer = jsonSerializer;
        }

        public async Task<ErrorableResult<TrayIconStatus>> RetrieveStatusAsync()
        {
            var result = await QueryAsync("status");
            // The error code is passed through unchanged. Only the first TXT string is
            // deserialized, and any later strings are ignored.
            return new ErrorableResult<TrayIconStatus>
            {
                ErrorCode = result.ErrorCode,
                ResultValue = result.ResultValue.IsNotEmpty() ? _jsonSerializer.Deserialize<TrayIconStatus>(result.ResultValue.First()) : null
            };
        }

        public async Task<ErrorableResult<IEnumerable<string>>> ResolveLocalDomainsAsync()
        {
            return await QueryAsync("localdomains");
        }

        private async Task<ErrorableResult<IEnumerable<string>>> QueryAsync(string request)
        {
            var result = new ErrorableResult<IEnumerable<string>>();
            try
            {
                // The value is read again on every query, so a restart of the agent on a new
                // address is picked up on the next poll.
                var address = _windowsRegistry.GetKeyValue(WindowsRegistryKey.Address, false);
                if (address.IsEmpty() || address.StartsWith("-"))
                {
                    // A missing value means NotRunning. A negative value such as "-3" is returned
                    // as the error code -3. A value that starts with "-" but is not a number makes
                    // int.Parse throw, and the catch turns that into NotRunning.
                    result.ErrorCode = address.IsEmpty() ? (int)TrayIconStatusCode.NotRunning : int.Parse(address);
                    return result;
                }

                var separator = address.LastIndexOf(':');
                var host = separator > 0 && address.IndexOf(':') == separator ? address.Substring(0, separator) : address;
                // When the host is the whole address, the query goes to the default DNS port.
                var port = host == address ? (int)DnsPort.Default : int.Parse(address.Substring(separator + 1));
                var client = _dnsClientFactory.Create(host, port, _configuration.DnsQueryTimeout, true, true, false, false);
                // With a tray domain of "agent.local", this queries the TXT name
                // "status.agent.local".
                var answer = await client.ResolveAsync(DomainName.Parse($"{request}.{_configuration.TrayIconDomainName}"), RecordType.Txt);
                // A failed DNS reply is reported as NotRunning, the same code as a stopped agent.
                if (answer == null || answer.ReturnCode != ReturnCode.NoError)
                {
                    result.ErrorCode = (int)TrayIconStatusCode.NotRunning;
                    return result;
                }

                // Records of other types in the answer are skipped, and the strings are copied
                // into a list.
                result.ResultValue = answer.AnswerRecords.OfType<TxtRecord>().Select(o => o.TextData).ToList();
            }
            catch (Exception)
            {
                // Exceptions from the registry read, port parsing or the DNS client all end here.
                result.ErrorCode = (int)TrayIconStatusCode.NotRunning;
            }

            return result;
        }
    }
}
