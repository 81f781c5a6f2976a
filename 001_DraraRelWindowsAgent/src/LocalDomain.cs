/*
 * Keeps local domain suffixes, each stored lower-case with a leading dot, and tells whether a name
 * ends in one of them. The constructor seeds the set for the chosen protocol and then merges the
 * comma-separated registry list. Every change rebuilds a sorted list of distinct suffix lengths,
 * and IsLocalDomain tests only suffixes of those lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraRel.WindowsAgent {
    class LocalDomain {
        /// <summary>
        /// The leading dot makes a match fall on a label boundary, so "xlocal" does not match
        /// ".local".
        /// </summary>
        private HashSet<string> domains;
        /// <summary>
        /// Distinct entry lengths in ascending order; only the add methods and the constructor
        /// rebuild it.
        /// </summary>
        private List<int> lengths;
        private InterfaceProtocol protocol;

        public LocalDomain(): this(InterfaceProtocol.Ipv4) {
        }

        public LocalDomain(InterfaceProtocol protocol): this(protocol, false) {
        }

        public LocalDomain(InterfaceProtocol protocol, bool emptyList) {
            this.protocol = protocol;
            string commaList = String.Empty;
            // With emptyList the registry is not read either, so the set stays empty until
            // AddDomain is called.
            if (emptyList) {
                this.domains = new HashSet<string>();
            } else {
                commaList = Utils.WindowsRegistry.DNSDomainSuffixList;
                if (protocol == InterfaceProtocol.Ipv6) {
                    this.domains = new HashSet<string>() {
                        ".8.b.d.0.1.0.0.2.ip6.arpa",
                        ".local"
                    };
                } else {
                    this.domains = new HashSet<string>() {
                        ".10.in-addr.arpa",
                        ".16.172.in-addr.arpa",
                        ".17.172.in-addr.arpa",
                        ".18.172.in-addr.arpa",
                        ".19.172.in-addr.arpa",
                        ".20.172.in-addr.arpa",
                        ".21.172.in-addr.arpa",
                        ".22.172.in-addr.arpa",
                        ".23.172.in-addr.arpa",
                        ".24.172.in-addr.arpa",
                        ".25.172.in-addr.arpa",
                        ".26.172.in-addr.arpa",
                        ".27.172.in-addr.arpa",
                        ".28.172.in-addr.arpa",
                        ".29.172.in-addr.arpa",
                        ".30.172.in-addr.arpa",
                        ".31.172.in-addr.arpa",
                        ".168.192.in-addr.arpa",
                        ".100.51.198.in-addr.arpa",
                        ".113.0.203.in-addr.arpa",
                        ".local"
                    };
                }
            }
            // Computed before merging because AddDomains rebuilds lengths only when it adds
            // something; an empty or all-duplicate list would otherwise leave lengths null.
            this.CalculateLengths();
            if (!String.IsNullOrEmpty(commaList)) {
                this.AddDomains(commaList.Split(new char[] { ',' }));
            }
        }

        /// <summary>
        /// Returns the live set; adding to it directly skips CalculateLengths.
        /// </summary>
        public HashSet<string> Domains {
            get {
                return this.domains;
            }
        }

        public List<int> Lengths {
            get {
                return this.lengths;
            }
        }

        public void AddDomain(string domain) {
            // Strips trailing then leading dots, then spaces; "Lab.Example." is stored as
            // ".lab.example".
            string normalizedDomain = (domain ?? String.Empty).ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim();
            if (String.IsNullOrEmpty(normalizedDomain) || this.domains.Contains("." + normalizedDomain)) {
                return;
            }
            this.domains.Add("." + normalizedDomain);
            this.CalculateLengths();
        }

        /// <summary>
        /// Lengths are rebuilt once at the end, and only if an entry was added.
        /// </summary>
        public void AddDomains(IEnumerable<string> domains) {
            bool changed = false;
            foreach (var domain in domains ?? Enumerable.Empty<string>()) {
                string normalizedDomain = (domain ?? String.Empty).ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim();
                if (String.IsNullOrEmpty(normalizedDomain) || this.domains.Contains("." + normalizedDomain)) {
                    continue;
                }
                this.domains.Add("." + normalizedDomain);
                changed = true;
            }
            if (changed) {
                this.CalculateLengths();
            }
        }

        /// <summary>
        /// The name is not lowered or trimmed here. For "pc.local", ".pc.local" has 9 characters;
        /// length 6 gives ".local", which matches. Lengths ascend, so the loop stops at the first
        /// one longer than the name.
        /// </summary>
        public bool IsLocalDomain(string domain) {
            if (String.IsNullOrEmpty(domain) || this.lengths.Count == 0) {
                return false;
            }
            domain = "." + domain;
            foreach (int curLength in this.lengths) {
                if (curLength > domain.Length) {
                    break;
                }
                if (this.domains.Contains(domain.Substring(domain.Length - curLength))) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a new list: shortest first, ties alphabetical.
        /// </summary>
        public List<string> GetSortedDomains() {
            if (this.domains.Count == 0) {
                return new List<string>(0);
            } else {
                return this.domains.OrderBy(str => str.Length).ThenBy(str => str).ToList();
            }
        }

        private void CalculateLengths() {
            this.lengths = this.domains.Select(d => d.Length).Distinct().OrderBy(i => i).ToList();
        }
    }
}
