/*
 * Exposes one read-only Ignore flag for inconclusive DNS resolution.
 */
namespace DraraRel.WindowsAgent.Dns
{
    public interface IInconclusiveDNSResolutionStrategy
    {
        bool Ignore { get; }
    }
}
