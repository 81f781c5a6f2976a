/*
 * Translates a SID string to its NTAccount form, typically DOMAIN\name. Malformed or unmapped SIDs
 * throw.
 */
using System.Security.Principal;

namespace DraraRel.WindowsAgent.Windows
{
    public class SecurityIdentifierProvider : ISecurityIdentifierProvider
    {
        public string GetUsername(string sid)
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount))?.Value;
        }
    }
}
