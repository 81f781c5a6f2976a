/*
 * Turns plain values from callers into the request bodies sent to the agent's API, filling
 * machine-dependent fields from the configuration and environment providers held in the two
 * fields. Registration and boot sync both build a UserAgentRequest that describes the agent: its
 * type, version, OS version and architecture. Boot sync adds the hostname and the legacy VPN flag,
 * and registration adds tags. The other builders copy their arguments straight into the request.
 * No state is kept between calls, so the builders can run in any order.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using System;

namespace DraraRel.WindowsAgent.Api.Builders
{
    public class ApiRequestBuilder : IApiRequestBuilder
    {
        private readonly IConfiguration _configuration;
        private readonly IEnvironmentProvider _environmentProvider;

        public ApiRequestBuilder(IConfiguration configuration, IEnvironmentProvider environmentProvider)
        {
            _configuration = configuration;
            _environmentProvider = environmentProvider;
        }

        public ValidateClientRequest BuildValidateClientRequest(string clientId)
        {
            return new ValidateClientRequest
            {
                ClientId = clientId
            };
        }

        /// <summary>
        /// Registration sends tags and the OS caption. When IsNotEmpty is false either value
        /// becomes null; otherwise tags are trimmed, so " office " becomes "office". Hostname and
        /// LegacyVpn are not set here and stay at their defaults.
        /// </summary>
        public RegisterClientRequest BuildRegisterClientRequest(string machineId, string networkKey, string tags, string osCaption)
        {
            // AgentType is the enum name lowered, so "Windows" becomes "windows". Architecture
            // follows the operating system's bitness, not the process's: 64-bit Windows gives
            // "x86_64" and anything else gives "x86".
            var userAgent = new UserAgentRequest
            {
                AgentType = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                AgentVersion = _configuration.Version.ToString(),
                ClientId = machineId,
                OsVersion = _environmentProvider.OSVersion.ToString(),
                OsName = osCaption.IsNotEmpty() ? osCaption : null,
                WhiteLabel = _configuration.IsWhiteLabel,
                Architecture = _environmentProvider.Is64BitOperatingSystem ? "x86_64" : "x86",
                Tags = tags.IsNotEmpty() ? tags.Trim() : null
            };

            return new RegisterClientRequest
            {
                NetworkKey = networkKey,
                UserAgent = userAgent
            };
        }

        /// <summary>
        /// Hostname is withheld (null) whenever gdpr is true. Otherwise a non-empty hostname
        /// argument wins over the environment's MachineName. For example, gdpr false with hostname
        /// "" sends MachineName.
        /// </summary>
        public BootSyncRequest BuildBootSyncRequest(string machineId, string hostname, bool gdpr, bool legacyVpn, string osCaption)
        {
            var userAgent = new UserAgentRequest
            {
                AgentType = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                AgentVersion = _configuration.Version.ToString(),
                ClientId = machineId,
                Hostname = gdpr ? null : hostname.IsNotEmpty() ? hostname : _environmentProvider.MachineName,
                OsVersion = _environmentProvider.OSVersion.ToString(),
                OsName = osCaption.IsNotEmpty() ? osCaption : null,
                WhiteLabel = _configuration.IsWhiteLabel,
                Architecture = _environmentProvider.Is64BitOperatingSystem ? "x86_64" : "x86",
                LegacyVpn = legacyVpn
            };

            return new BootSyncRequest
            {
                UserAgent = userAgent
            };
        }

        public LoginSyncRequest BuildLoginSyncRequest(string uuid, string login, string name)
        {
            // Login sync carries only the current user's identity, with no agent version or OS
            // data.
            var userAgent = new LoginUserAgentRequest
            {
                CurrentUserUuid = uuid,
                CurrentUserLogin = login,
                CurrentUserName = name
            };

            return new LoginSyncRequest
            {
                UserAgent = userAgent
            };
        }

        /// <summary>
        /// AutoUpdateCheckRequest has no properties, so the update check sends an empty object.
        /// </summary>
        public AutoUpdateCheckRequest BuildAutoUpdateCheckRequest()
        {
            return new AutoUpdateCheckRequest();
        }

        public ReactivateClientRequest BuildReactivateClientRequest(string clientId, string networkKey)
        {
            return new ReactivateClientRequest()
            {
                ClientId = clientId,
                NetworkKey = networkKey
            };
        }
    }
}
