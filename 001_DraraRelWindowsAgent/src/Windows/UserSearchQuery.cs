/*
 * Parsed search input: one account name plus candidate domains tried in order.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Windows
{
    public class UserSearchQuery
    {
        public string Username { get; set; }
        public IEnumerable<string> Domains { get; set; }
    }
}
