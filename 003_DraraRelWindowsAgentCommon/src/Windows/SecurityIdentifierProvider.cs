/*
 * Maps a SID string to its Windows account name by translating it to an NTAccount.
 */
using System.Security.Principal;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class SecurityIdentifierProvider : ISecurityIdentifierProvider
    {
        public string GetUsername(string sid)
        {
            // A malformed SID throws in the constructor, and an unmapped one throws in Translate.
            return new SecurityIdentifier(sid)
                      .Translate(typeof(NTAccount))
                      ?.Value;
        }
    }
}
