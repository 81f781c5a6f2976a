/*
 * Filters a list of local DNS resolver addresses down to those that answer a ping. The public
 * Validate creates one Ping and shares it across the per-address checks that the private overload
 * makes through IAddressPinger. It blocks on each result in turn, so addresses are checked one
 * after another. Outcomes are logged at debug level, and an exception, or input that IsNotEmpty
 * rejects, yields an empty sequence.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Dns
{
    public class LocalResolverValidator : ILocalResolverValidator
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IAddressPinger _addressPinger;

        public LocalResolverValidator(ILog logger, IConfiguration configuration, IAddressPinger addressPinger)
        {
            _logger = logger;
            _configuration = configuration;
            _addressPinger = addressPinger;
        }

        public IEnumerable<string> Validate(IEnumerable<string> resolvers)
        {
            try
            {
                if (resolvers.IsNotEmpty())
                {
                    _logger.Debug($"Starting validation of local resolvers ({string.Join(", ", resolvers)})");

                    using (var ping = new Ping())
                    {
                        // ToList makes every ping finish while the Ping is still in scope; a
                        // deferred query would otherwise run after disposal, and .Result waits for
                        // each check before the next starts.
                        var validation = resolvers.Select(o => new KeyValuePair<bool, string>(Validate(ping, o).Result, o)).ToList();

                        // These lazy queries run over the stored list, so the returned sequence
                        // stays usable after the Ping is disposed; for [a, b] where only b
                        // replies, the caller gets [b].
                        var succeed = validation.Where(o => o.Key).Select(o => o.Value);
                        var failed = validation.Where(o => !o.Key).Select(o => o.Value);

                        _logger.Debug("Completed validation of local resolvers:");
                        _logger.Debug($"=> passed: {string.Join(", ", succeed)}");
                        _logger.Debug($"=> failed: {string.Join(", ", failed)}");

                        return succeed;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Failed on local resolvers validation", e);
            }
            return Enumerable.Empty<string>();
        }

        private async Task<bool> Validate(Ping ping, string resolver)
        {
            var isValid = false;
            try
            {
                var reply = await _addressPinger.PingAddress(ping, resolver, _configuration.PingLocalResolverTimeout);
                // A null reply counts as a failure, as does any status other than Success, such as
                // a timeout.
                isValid = reply != null && reply.Status == IPStatus.Success;
                if (isValid)
                    _logger.Debug($"Passed on local resolver validation {resolver} with status {reply?.Status} and response time {reply?.RoundtripTime}");
                else
                    _logger.Debug($"Failed on local resolver validation {resolver} with status {reply?.Status} and timeout {_configuration.PingLocalResolverTimeout}");
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed on local resolver validation {resolver}", e);
            }
            return isValid;
        }
    }
}
