using System.Collections.Generic;
using System.Linq;

namespace DraraRel.WindowsAgent.LocalDomains
{
    /// <summary>
    /// A set of local domain suffixes, each kept lower-case with a leading dot; a name is local when
    /// it ends in one of them. Only suffix lengths present in the set are tested.
    /// </summary>
    public class LocalDomain
    {
        private readonly HashSet<string> _domains = new HashSet<string>();
        private List<int> _lengths = new List<int>();

        public LocalDomain(IEnumerable<string> domains = null)
        {
            AddDomains(domains);
        }

        public void AddDomains(IEnumerable<string> domains)
        {
            var changed = false;
            foreach (var domain in domains ?? Enumerable.Empty<string>())
            {
                var normalizedDomain = (domain ?? string.Empty).ToLowerInvariant().Trim().Trim('.');
                changed |= normalizedDomain.Length > 0 && _domains.Add("." + normalizedDomain);
            }

            if (changed)
            {
                _lengths = _domains.Select(o => o.Length).Distinct().OrderBy(o => o).ToList();
            }
        }

        public bool IsLocalDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return false;
            }

            domain = "." + domain.ToLowerInvariant();
            return _lengths.TakeWhile(o => o <= domain.Length).Any(o => _domains.Contains(domain.Substring(domain.Length - o)));
        }

        public List<string> GetSortedDomains()
        {
            return _domains.OrderBy(o => o.Length).ThenBy(o => o).ToList();
        }
    }
}
