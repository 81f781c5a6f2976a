/*
 * Parses a registration reply: the assigned client id plus the shared success, site, user, GDPR,
 * errors and local network fields.
 */
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Api
{
	internal class RegisterClientResponse : ApiResponse
	{
		public string ClientId { get; set; }

		public override void ProcessApiResponse(Dictionary<string, object> response)
		{
			if (response == null)
			{
				return;
			}

			// Get the client ID
			try
			{
				// An absent id leaves ClientId unchanged; a non-string id becomes null.
				ClientId = response["id"] as string;
			}
			catch (Exception) { }

			// Standard key parsing

			ProcessSuccess(response);

			ProcessSiteId(response);

			ProcessUserId(response);

			ProcessGdpr(response);

			ProcessErrors(response);

			ProcessLocalDomainsAndResolvers(response);
		}
	}
}
