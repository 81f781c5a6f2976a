/*
 * Holds the fields shared by the service's API replies and fills them from a reply already decoded
 * into a string-keyed dictionary. Each subclass implements ProcessApiResponse and calls the
 * protected Process helpers that apply to its reply. Each helper reads one key, checks that it is
 * present and non-null, parses its text form and only then assigns the property. A key that is
 * missing, null or unparsable leaves its property untouched, so defaults or earlier values
 * survive. List values pass through ProcessStringArray, which accepts either a single string or an
 * ArrayList of strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DraraRel.WindowsAgent.Api
{
	internal abstract class ApiResponse
	{
		private const string SuccessKey = "success";

		private const string SiteIdKey = "site_id";

		private const string UserIdKey = "user_id";

		private const string GdprIdKey = "gdpr";

		private const string LegacyVPNKey = "is_legacy_vpn_active";

		private const string ErrorsKey = "errors";

		private const string LocalDomainsKey = "local_domains";

		private const string LocalResolversKey = "local_resolvers";

		public bool Success { get; set; }

		public int SiteId { get; set; }

		/// <summary>
		/// Nullable so a reply with no parsable user_id (null) can be told apart from one that
		/// carries a real ID.
		/// </summary>
		public int? UserId { get; set; }

		public bool Gdpr { get; set; }

		public string LegacyVPN { get; set; }

		public List<string> Errors { get; set; }

		public List<string> LocalDomains { get; set; }

		public List<string> LocalResolversIpV4 { get; set; }

		public List<string> LocalResolversIpV6 { get; set; }

		public abstract void ProcessApiResponse(Dictionary<string, object> response);

		protected void ProcessSuccess(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			// Parsing the ToString() text accepts a boolean value or the strings "true" and
			// "false" in any letter case; anything else is ignored rather than thrown.
			if (response.ContainsKey(SuccessKey) && response[SuccessKey] != null && bool.TryParse(response[SuccessKey].ToString(), out var successValue))
			{
				Success = successValue;
			}
		}

		protected void ProcessSiteId(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			if (response.ContainsKey(SiteIdKey) && response[SiteIdKey] != null && int.TryParse(response[SiteIdKey].ToString(), out var siteIdValue))
			{
				SiteId = siteIdValue;
			}
		}

		protected void ProcessUserId(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			if (response.ContainsKey(UserIdKey) && response[UserIdKey] != null && int.TryParse(response[UserIdKey].ToString(), out var userIdValue))
			{
				UserId = userIdValue;
			}
		}

		protected void ProcessGdpr(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			if (response.ContainsKey(GdprIdKey) && response[GdprIdKey] != null && bool.TryParse(response[GdprIdKey].ToString(), out var gdprValue))
			{
				Gdpr = gdprValue;
			}
		}

		protected void ProcessLegacyVPN(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			// Kept as raw text: any non-null value is stored through ToString() with no type
			// check.
			if (response.ContainsKey(LegacyVPNKey) && response[LegacyVPNKey] != null)
			{
				LegacyVPN = response[LegacyVPNKey].ToString();
			}
		}

		protected void ProcessErrors(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			if (response.ContainsKey(ErrorsKey) && response[ErrorsKey] != null)
			{
				Errors = ProcessStringArray(response[ErrorsKey]);
			}
		}

		protected void ProcessLocalDomainsAndResolvers(Dictionary<string, object> response)
		{
			if (response == null || response.Count == 0)
			{
				return;
			}

			var key = LocalDomainsKey;
			if (response.ContainsKey(key) && response[key] != null)
			{
				LocalDomains = ProcessStringArray(response[key]);

				// Do some standard domain processing
				if (LocalDomains != null)
				{
					// Drops null or empty entries, then lower-cases each one and strips leading
					// and trailing dots and whitespace, so ".Corp.Example." becomes
					// "corp.example".
					LocalDomains = LocalDomains
						.Where(s => !string.IsNullOrEmpty(s))
						.ToList()
						.ConvertAll(d => d.ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim());
				}
			}

			key = LocalResolversKey;
			if (response.ContainsKey(key) && response[key] != null)
			{
				var localResolvers = ProcessStringArray(response[key]);
				if (localResolvers != null)
				{
					// Both lists are rebuilt on every call, sized for the case where every entry
					// lands in one list, then trimmed. An address is routed by its parsed family,
					// so anything that is not IPv4 goes to the IPv6 list.
					LocalResolversIpV4 = new List<string>(localResolvers.Count);
					LocalResolversIpV6 = new List<string>(localResolvers.Count);

					foreach(var resolver in localResolvers)
					{
						// Entries that are not valid IP addresses are dropped without notice.
						if (IPAddress.TryParse(resolver, out IPAddress ipResult))
						{
							if (ipResult.AddressFamily == AddressFamily.InterNetwork)
							{
								LocalResolversIpV4.Add(resolver);
							}
							else
							{
								LocalResolversIpV6.Add(resolver);
							}
						}
					}

					LocalResolversIpV4.TrimExcess();
					LocalResolversIpV6.TrimExcess();
				}
			}
		}

		/// <summary>
		/// A lone string becomes a one-item list. An ArrayList is cast element by element, so every
		/// element must be a string or the cast throws. Any other type yields null.
		/// </summary>
		private List<string> ProcessStringArray(object value)
		{
			if (value == null)
			{
				return null;
			}

			List<string> rArray = null;

			if (value is string)
			{
				rArray = new List<string>() { (string)value };
			}

			if (value is ArrayList)
			{
				rArray = ((ArrayList)value).Cast<string>().ToList();
			}
			return rArray;
		}
	}
}
