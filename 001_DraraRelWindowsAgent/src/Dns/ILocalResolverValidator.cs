/*
 * Maps a sequence of resolver strings to another string sequence.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface ILocalResolverValidator
    {
        IEnumerable<string> Validate(IEnumerable<string> resolvers);
    }
}
