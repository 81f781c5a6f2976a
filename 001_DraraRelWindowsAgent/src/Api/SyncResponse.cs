/*
 * Parses a sync reply by running every shared field helper on it: success, site and user IDs,
 * GDPR, legacy VPN, errors, and local domains and resolvers.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Api
{
	internal class SyncResponse : ApiResponse
	{
		public override void ProcessApiResponse(Dictionary<string, object> response)
		{
			if (response == null)
			{
				return;
			}

			// Standard key parsing

			ProcessSuccess(response);

			ProcessSiteId(response);

			ProcessUserId(response);

			ProcessGdpr(response);

			ProcessLegacyVPN(response);

			ProcessErrors(response);

			ProcessLocalDomainsAndResolvers(response);
		}
	}
}
