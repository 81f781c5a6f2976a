/*
 * Input for a user lookup: a username plus the domains to search it in.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class UserSearchQuery
    {
        public string Username { get; set; }

        public IEnumerable<string> Domains { get; set; }
    }
}
