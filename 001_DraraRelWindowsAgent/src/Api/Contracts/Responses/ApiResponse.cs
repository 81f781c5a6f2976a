/*
 * Holds the fields common to the API's JSON replies, which the typed responses extend. List fields
 * are read through ListJsonConverter. Some getters derive filtered views instead of returning the
 * stored list: local domains drop empty entries and pass through CleanDomain, and resolver strings
 * are split by IP family. Every derived view is recomputed lazily on each enumeration, and a null
 * list stays null.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Serialization.Converters;
using DraraRel.WindowsAgent.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public abstract class ApiResponse
    {
        /// <summary>
        /// Backing store for LocalDomains; it holds the list exactly as deserialized, and cleaning
        /// happens only when the getter is read.
        /// </summary>
        private IEnumerable<string> _localDomains;

        /// <summary>
        /// With NullValueHandling.Ignore, a JSON null is skipped on deserialization, so the
        /// non-nullable bools and ints keep their default of false or 0 instead of failing.
        /// </summary>
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }

        [JsonProperty("site_id", NullValueHandling = NullValueHandling.Ignore)]
        public int SiteId { get; set; }

        /// <summary>
        /// Nullable, so a missing or null user ID stays distinguishable from 0.
        /// </summary>
        [JsonProperty("user_id")]
        public int? UserId { get; set; }

        [JsonProperty("gdpr", NullValueHandling = NullValueHandling.Ignore)]
        public bool Gdpr { get; set; }

        /// <summary>
        /// Kept as the raw JSON string rather than a bool; callers must interpret its value
        /// themselves.
        /// </summary>
        [JsonProperty("is_legacy_vpn_active")]
        public string LegacyVPN { get; set; }

        [JsonProperty("errors")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> Errors { get; set; }

        [JsonProperty("local_domains")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> LocalDomains
        {
            // Filters empty entries before calling CleanDomain, so CleanDomain never sees them.
            // For example, ["", "Corp.Local"] yields a single cleaned entry.
            get
            {
                return _localDomains?.Where(o => o.IsNotEmpty())
                    .Select(d => d.CleanDomain());
            }
            set
            {
                _localDomains = value;
            }
        }

        [JsonProperty("local_resolvers")]
        [JsonConverter(typeof(ListJsonConverter<string>))]
        public IEnumerable<string> LocalResolvers { get; set; }

        public IEnumerable<string> LocalResolversIpV4
        {
            get
            {
                return LocalResolvers?.Where(o => {
                    IPAddress add;
                    return IPAddress.TryParse(o, out add) && add.AddressFamily == AddressFamily.InterNetwork; 
                });
            }
        }

        public IEnumerable<string> LocalResolversIpV6
        {
            get
            {
                return LocalResolvers?.Where(o => {
                    IPAddress add;
                    return IPAddress.TryParse(o, out add) && add.AddressFamily == AddressFamily.InterNetworkV6; 
                });
            }
        }
    }
}
