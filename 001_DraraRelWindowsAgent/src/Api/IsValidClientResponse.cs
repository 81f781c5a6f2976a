/*
 * Parses a client validation reply: the valid flag and status text, then the shared site, user,
 * GDPR, legacy VPN and local network fields.
 */
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Api
{
	internal class IsValidClientResponse : ApiResponse
	{
		public bool IsValid { get; set; }

		public string Status { get; set; }

		public override void ProcessApiResponse(Dictionary<string, object> response)
		{
			if (response == null)
			{
				return;
			}

			if (response.ContainsKey("valid") && response["valid"] != null && bool.TryParse(response["valid"].ToString(), out var valid))
			{
				IsValid = valid;
			}

			try
			{
				// A missing status key throws and is swallowed; a non-string value sets null.
				Status = response["status"] as string;
			}
			catch(Exception) { }

			ProcessSiteId(response);

			ProcessUserId(response);

			ProcessGdpr(response);

			ProcessLegacyVPN(response);

			ProcessLocalDomainsAndResolvers(response);
		}
	}
}
