/*
 * Normalizes domain strings and parses configuration text into DNS client types and IP version
 * checks. The three domain cleaners return an empty string for empty input and lowercase their
 * result, so domains compare regardless of case.
 */
using System;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Dns;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class StringExtension
    {
        public static string CleanDomain(this string @this)
        {
            if (!@this.IsNotEmpty())
            {
                return string.Empty;
            }

            // Whitespace is trimmed before and after the dots, so " .a.com. " becomes "a.com".
            return @this.Trim().Trim(new[] { '.' }).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Only trailing dots are removed and whitespace is kept, so "Example.COM." becomes
        /// "example.com".
        /// </summary>
        public static string CleanDomainEnd(this string @this)
        {
            if (!@this.IsNotEmpty())
            {
                return string.Empty;
            }

            return @this.TrimEnd(new[] { '.' }).ToLowerInvariant();
        }

        /// <summary>
        /// Only leading dots are removed, so ".Corp.Local" becomes "corp.local".
        /// </summary>
        public static string CleanDomainStart(this string @this)
        {
            if (!@this.IsNotEmpty())
            {
                return string.Empty;
            }

            return @this.TrimStart(new[] { '.' }).ToLowerInvariant();
        }

        public static DnsClientType ToDnsClientType(this string @this)
        {
            // The match is exact and case-sensitive. "TCP" or any unknown value yields None, which
            // ToValidDnsClientTypes then drops.
            switch (@this)
            {
                case "tcp-tls":
                    return DnsClientType.DnsOverTls;
                case "udp":
                    return DnsClientType.Udp;
                case "tcp":
                    return DnsClientType.Tcp;
                default:
                    return DnsClientType.None;
            }
        }

        /// <summary>
        /// Unlike the switches in ConfigurationExtension, this check accepts any casing and also
        /// the combined "ipv6-ipv4" value.
        /// </summary>
        public static bool IsValidIpVersion(this string @this)
        {
            return
                @this.IsNotEmpty()
                && (@this.Equals("ipv4", StringComparison.InvariantCultureIgnoreCase)
                || @this.Equals("ipv6", StringComparison.InvariantCultureIgnoreCase)
                || @this.Equals("ipv6-ipv4", StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
