// Stand-in for ARSoft.Tools.Net's DomainName: a name made of labels, compared without case.
using System;
using System.Linq;

namespace ARSoft.Tools.Net
{
    public class DomainName : IEquatable<DomainName>
    {
        public DomainName(string[] labels)
        {
            Labels = labels;
        }

        public string[] Labels { get; }

        public static DomainName Root { get; } = new DomainName(new string[0]);

        /// <summary>
        /// Parse here accepts any text, dropping empty labels and turning null into the root, where
        /// ARSoft's Parse rejects a malformed name.
        /// </summary>
        public static DomainName Parse(string name)
        {
            return new DomainName((name ?? string.Empty).Trim().TrimEnd('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public override string ToString()
        {
            return string.Join(".", Labels) + ".";
        }

        public bool Equals(DomainName other)
        {
            return other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as DomainName);

        public override int GetHashCode() => ToString().ToLowerInvariant().GetHashCode();

        public bool IsSubDomainOf(DomainName other)
        {
            return Labels.Length > other.Labels.Length &&
                   Labels.Skip(Labels.Length - other.Labels.Length).SequenceEqual(other.Labels, StringComparer.OrdinalIgnoreCase);
        }
    }
}
