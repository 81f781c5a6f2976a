/*
 * Parses update-check and reactivation replies. AutoUpdateCheckResponse stands alone and reads
 * only the update flag and the url. ReactivateClientResponse reads an invalid flag plus the shared
 * success, ID, GDPR and local network fields.
 */
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Api
{
	internal class AutoUpdateCheckResponse
	{
		public bool IsUpdateRequired { get; set; }

		public string Url { get; set; }

		public void ProcessApiResponse(Dictionary<string, object> response)
		{
			if (response == null)
			{
				return;
			}

			if (response.ContainsKey("update") && response["update"] != null && bool.TryParse(response["update"].ToString(), out var update))
			{
				IsUpdateRequired = update;
			}

			try
			{
				// A missing url key throws and is swallowed, leaving Url as it was; a non-string
				// value becomes null.
				Url = response["url"] as string;
			}
			catch (Exception) { }
		}
	}

	internal class ReactivateClientResponse : ApiResponse
	{
		public bool Invalid { get; set; } = false;

		public override void ProcessApiResponse(Dictionary<string, object> response)
		{
			if (response == null)
			{
				return;
			}

			if (response.ContainsKey("invalid") && response["invalid"] != null && bool.TryParse(response["invalid"].ToString(), out var invalid))
			{
				Invalid = invalid;
			}

			// Standard key parsing

			ProcessSuccess(response);

			ProcessSiteId(response);

			ProcessUserId(response);

			ProcessGdpr(response);

			ProcessLocalDomainsAndResolvers(response);
		}
	}
}
