/*
 * Gathers machine, user and network facts through WMI, the registry and
 * System.Net.NetworkInformation, and rewrites per-interface DNS server settings. Network reads
 * start in GetNetDefaultRoutes. It finds default routes and turns each interface index and address
 * family into a DefaultRouteInterfaceInfo through BuildDefaultRouteInterfaceInfo. It keeps only
 * interfaces that are up and have an address and DNS servers, then strips suffixes that all of
 * them share. User lookups in GetUserInfo fall back step by step from a session's explorer
 * process, to a given name, to Win32_ComputerSystem, to LogonUI registry data. DNS writes use WMI
 * for IPv4 and netsh for IPv6, and may queue thread-pool work that later patches NameServer values
 * under DHCP network hint registry keys.
 */
namespace DraraRel.WindowsAgent.Utils
{
    #region Using Directives

    using DraraRel.WindowsAgent.Windows;
    using log4net;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion Using Directives

    /// <summary>
    /// All members are static and the only field is the logger, so the thread-pool callbacks queued
    /// by the DNS setters share no other state with their callers.
    /// </summary>
    internal static class Wmi
    {
        #region Private Static Fields

        /// <summary>
        /// Assigned once by the static constructor. Nearly every catch block writes here, mostly at
        /// Debug level, so most failures in this class are visible only when debug logging is
        /// enabled.
        /// </summary>
        private static readonly log4net.ILog Logger;

        #endregion Private Static Fields

        #region Constructors

        /// <summary>
        /// Runs as a type initializer, so an exception thrown here reaches callers wrapped in a
        /// TypeInitializationException, and every later use of the class in the process fails the
        /// same way.
        /// </summary>
        static Wmi()
        {
            try
            {
                Logger = log4net.LogManager.GetLogger(typeof(Wmi));
            }
            catch (Exception)
            {
                throw new Exception("Cannot initialize logger");
            }
        }

        #endregion Constructors

        #region Public Static Methods

        /// <summary>
        /// Derives a stable machine identifier. It concatenates the manufacturer, unique ID and
        /// processor ID of the first processor with the manufacturer and serial number of the first
        /// baseboard, hashes the result with SHA-1 and renders it as uppercase hex. The same
        /// hardware strings give the same result on every call. WMI errors are not caught here and
        /// propagate to the caller.
        /// </summary>
        public static string GenerateGuid()
        {
            // Both parts start empty, so a machine with no matching processor or baseboard
            // instance contributes nothing for that part instead of a null.
            string v1 = string.Empty;
            string v2 = string.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, UniqueId, ProcessorId FROM Win32_Processor");
            // Only the first instance is read, so additional processors reported by WMI do not
            // change the identifier.
            foreach (ManagementObject o in searcher.Get())
            {
                // The indexer returns object; "as string" turns a missing or non-string property
                // into null, and null concatenates as nothing.
                v1 = (o["Manufacturer"] as string) + (o["UniqueId"] as string) + (o["ProcessorId"] as string);
                break;
            }

            ManagementObjectSearcher searcher1 = new ManagementObjectSearcher("SELECT Manufacturer, SerialNumber FROM Win32_BaseBoard");
            foreach (ManagementObject o in searcher1.Get())
            {
                v2 = (o["Manufacturer"] as string) + (o["SerialNumber"] as string);
                break;
            }

            string value = v1 + v2;
            // SHA-1 always yields a 20-byte digest, so the hex string built below is always 40
            // characters long, however long the hardware strings are.
            var cryptoProvider = new SHA1CryptoServiceProvider();
            byte[] resultHash = cryptoProvider.ComputeHash(Encoding.UTF8.GetBytes(value));
            var result = new StringBuilder();

            for (int b = 0; b < resultHash.Length; b++)
            {
                byte by = resultHash[b];

                // Each byte becomes two characters, high nibble first. Example: 0x3C has high
                // nibble 3, giving 0x30 + 3 = '3', and low nibble 12, giving 0x41 + (12 - 10) =
                // 'C', so the byte is written as "3C".
                int lowNibble = by & 0xf;
                int highNibble = (by >> 4) & 0xf;

                if (highNibble > 9)
                {
                    result.Append(((char)(highNibble - 0xA + 0x41)).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    result.Append(((char)(highNibble + 0x30)).ToString(CultureInfo.InvariantCulture));
                }

                if (lowNibble > 9)
                {
                    result.Append(((char)(lowNibble - 0xA + 0x41)).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    result.Append(((char)(lowNibble + 0x30)).ToString(CultureInfo.InvariantCulture));
                }
            }

            return result.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Returns the first non-empty Caption from Win32_OperatingSystem. It returns null when
        /// there is none or when the query throws; the exception is only logged.
        /// </summary>
        public static string GetOsCaption()
        {
            string ret = null;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
                foreach (ManagementObject o in searcher.Get())
                {
                    string tmp = o["Caption"] as string;
                    if (!string.IsNullOrEmpty(tmp))
                    {
                        ret = tmp;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get OS caption", ex);
            }

            return ret;
        }

        /// <summary>
        /// Resolves the user and domain for a session. With a session ID it finds an explorer
        /// process in that session and asks WMI GetOwner for its owner. Without an ID, or when that
        /// path finds nothing, it uses the user and domain reported by Win32_ComputerSystem.
        /// Exceptions are logged, and the outputs keep whatever was assigned before the failure.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int32.ToString", Justification = "No need to set IFormatProvider")]
        public static void GetDomainAndUser(int? sessionId, out string domain, out string user)
        {
            // Out parameters must be assigned on every path; these empty defaults are what callers
            // get when no lookup below assigns anything.
            domain = user = string.Empty;

            try
            {
                if (sessionId != null && sessionId.HasValue)
                {
                    Logger.Debug(string.Format("Getting domain and username info from session ID {0} ...", sessionId.Value));

                    // explorer is used as the process that stands for an interactive session. The
                    // first process whose SessionId matches is taken, in whatever order
                    // GetProcessesByName lists them.
                    Process proc = Process
                        .GetProcessesByName("explorer")
                        .FirstOrDefault(p => p.SessionId == sessionId.Value);
                    if (proc != null)
                    {
                        // The process ID is an integer formatted into the query, so it needs no
                        // WQL escaping.
                        string query = @"SELECT * FROM Win32_Process WHERE ProcessID={0}";
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(query, proc.Id.ToString()));
                        var results = searcher.Get().OfType<ManagementObject>();

                        foreach (ManagementObject process in results)
                        {
                            try
                            {
                                // GetOwner fills the argument array in place: slot 0 receives the
                                // user name and slot 1 the domain. That is why the array is read
                                // back after the call.
                                object[] argList = { string.Empty, string.Empty };
                                // A nonzero return value means the owner could not be read. The
                                // loop moves on to the next result instead of returning, and an
                                // exception from one result is swallowed the same way.
                                if (Convert.ToInt32(process.InvokeMethod("GetOwner", argList)) != 0)
                                    continue;

                                domain = argList[1] as string;
                                user = argList[0] as string;

                                Logger.Debug(string.Format("Domain and username info for session ID {0} => {1}", sessionId.Value, user + (string.IsNullOrEmpty(domain) ? string.Empty : @" [" + domain + "]")));
                                return;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Reached when no explorer process matched or GetOwner failed on every result.
                    // Control then falls through to the machine-wide lookup below.
                    Logger.Debug(string.Format("Can not get main process for user with session ID {0}", sessionId.Value));
                }

                Logger.Debug("Getting default logged in user domain and username info ...");

                // Win32_ComputerSystem reports the interactive user for the machine, not for a
                // specific session. The loop returns after its first instance, so at most one is
                // read.
                ManagementObjectSearcher mSearcher = new ManagementObjectSearcher(@"\\localhost\root\cimv2", "SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementBaseObject mObj in mSearcher.Get())
                {
                    // The domain comes back empty unless the machine reports PartOfDomain, so a
                    // workgroup user is logged without a bracketed domain.
                    ExtractUserAndDomainFromManagementObject(mObj, out user, out domain);
                    Logger.Debug(string.Format("Default logged in user domain and username => {0}", user + (string.IsNullOrEmpty(domain) ? string.Empty : @" [" + domain + "]")));
                    return;
                }

                Logger.Debug("Can not get main process for current logged in user");
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get domain and username", ex);
            }
        }

        /// <summary>
        /// Builds a Win32UserAccount through a chain of fallbacks, each tried only while no account
        /// has been found. The order is: the owner SID of the session's explorer process, the given
        /// user name, the Win32_ComputerSystem user, LogonUI session data for the given name, and
        /// finally the registry's last-logged-on SID. Returns null if every step fails or an
        /// exception escapes to the outer catch.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int32.ToString", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        public static Win32UserAccount GetUserInfo(int? sessionId, string username = null, string domain = null)
        {
            Win32UserAccount ret = null;

            try
            {
                if (sessionId != null && sessionId.HasValue)
                {
                    Logger.Debug(string.Format("Getting user account info for session ID {0} ...", sessionId.Value));

                    Process proc = Process
                        .GetProcessesByName("explorer")
                        .FirstOrDefault(p => p.SessionId == sessionId.Value);
                    if (proc != null)
                    {
                        // sid stays null unless GetOwnerSid succeeds. The loop does not break, so
                        // if several rows returned a SID, the last one is used.
                        string sid = null;

                        string query = @"SELECT * FROM Win32_Process WHERE ProcessID={0}";
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(query, proc.Id.ToString()));
                        var results = searcher.Get().OfType<ManagementObject>();

                        foreach (ManagementObject process in results)
                        {
                            try
                            {
                                // GetOwnerSid writes the SID string into the single slot of this
                                // array, which is read back after the call.
                                object[] argList = { string.Empty };
                                if (Convert.ToInt32(process.InvokeMethod("GetOwnerSid", argList)) == 0)
                                {
                                    sid = argList[0] as string;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (!string.IsNullOrEmpty(sid))
                        {
                            // Translate maps the SID to a DOMAIN\name account string, which
                            // GetWmiUser later splits. If Translate throws, control jumps to the
                            // outer catch, so the later fallbacks are not tried for this call.
                            NTAccount account = (NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount));
                            if (!string.IsNullOrEmpty(account.Value))
                            {
                                ret = GetWmiUser(account.Value);
                            }
                            else
                            {
                                // When the translated account name is empty, the SID itself is
                                // matched against Win32_UserAccount, escaped so it stays inside
                                // the quoted WQL literal.
                                query = @"SELECT * FROM Win32_UserAccount WHERE SID='{0}'";
                                searcher = new ManagementObjectSearcher(string.Format(query, EscapeWql(sid)));
                                var uresults = searcher.Get().OfType<ManagementObject>();
                                foreach (ManagementObject process in uresults)
                                {
                                    ret = new Win32UserAccount(process);
                                    break;
                                }
                            }
                        }
                    }

                    Logger.Debug(string.Format("Can not get main process for user with session ID {0}", sessionId.Value));
                }

                // A caller-supplied name is tried next, with the optional domain passed through so
                // GetWmiUser can try it first.
                if (ret == null && !string.IsNullOrEmpty(username))
                {
                    Logger.Debug("Getting logged in user account info ...");
                    ret = GetWmiUser(username, domain);
                }

                if (ret == null)
                {
                    Logger.Debug("Getting default logged in user account info ...");

                    // Each Win32_ComputerSystem instance is tried until GetWmiUser resolves one.
                    // Instances with an empty UserName are skipped, and so is an instance whose
                    // user cannot be found in Win32_UserAccount.
                    ManagementObjectSearcher mSearcher = new ManagementObjectSearcher(@"\\localhost\root\cimv2", "SELECT * FROM Win32_ComputerSystem");
                    foreach (ManagementBaseObject mObj in mSearcher.Get())
                    {
                        string tmpUsername;
                        string tmpDomain;
                        ExtractUserAndDomainFromManagementObject(mObj, out tmpUsername, out tmpDomain);

                        if (!string.IsNullOrEmpty(tmpUsername))
                        {
                            ret = GetWmiUser(tmpUsername, tmpDomain);
                            if (ret != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // The registry fallbacks come last. They build accounts from LogonUI data instead
                // of Win32_UserAccount, so they can still answer when the WMI searches found
                // nothing.
                if (ret == null && !string.IsNullOrEmpty(username))
                {
                    Logger.Debug("Getting logged in user account info from registry ...");
                    ret = GetUserInfoFromRegistry(username);
                }

                if (ret == null)
                {
                    Logger.Debug("Getting default logged in user account info from registry ...");
                    ret = GetLastLoggedOnUserFromRegistry();
                }

                if (ret != null)
                {
                    Logger.Debug("Logged in user account info found");
                    // sessionId ?? -1 marks the case without a session ID in the log line.
                    Logger.Debug(string.Format("User account info for session {0} => {1}", sessionId ?? -1, ret.Caption + (string.IsNullOrEmpty(ret.Domain) ? string.Empty : @" [" + ret.Domain + "]")));
                }
                else
                {
                    Logger.Debug("Unable to get info of user account");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get user account info", ex);
            }

            return ret;
        }

        /// <summary>
        /// Splits an optional DOMAIN\name string and searches Win32_UserAccount. It tries the
        /// explicit domain first, then the domain parsed from the name, then the bare name with no
        /// domain filter. userName must not be null, because Split would throw before any check.
        /// Example: "CORP\ann" with domain "CORP" gives name "ann" and clears the parsed domain
        /// because it equals the explicit one. Only Domain='CORP' is queried before the name-only
        /// search.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.PadLeft(System.Int32)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Naming", "CA1720:Identifiers should not contain type names", MessageId = "object", Justification = "Named based on return instance type")]
        public static Win32UserAccount GetWmiUser(string userName, string domain = null)
        {
            string name = string.Empty;
            string parsedDomain = string.Empty;
            string[] userParts = userName.Split('\\');
            // A name with more than one backslash splits into three or more parts and falls to
            // default. That leaves name empty, so the method returns null.
            switch (userParts.Length)
            {
                case 1:
                    name = userParts[0];
                    break;
                case 2:
                    name = userParts[1];
                    parsedDomain = userParts[0];
                    // Clearing a parsed domain that equals the explicit one keeps the loop below
                    // from running the same query twice.
                    if (!string.IsNullOrEmpty(domain) && parsedDomain == domain)
                    {
                        parsedDomain = string.Empty;
                    }

                    break;
                default:
                    break;
            }

            if (string.IsNullOrEmpty(name))
            {
                Logger.Debug("Invalid user name, returning");
                return null;
            }

            Win32UserAccount wmiUser = null;
            // Order matters: the caller's domain is tried before the parsed one, and null or empty
            // entries are skipped without a query.
            string[] domainsToTry = new[] { domain, parsedDomain };
            foreach (string currentDomain in domainsToTry)
            {
                if (!string.IsNullOrEmpty(currentDomain))
                {
                    wmiUser = SearchUserByNameAndDomain(name, currentDomain);
                    if (wmiUser != null)
                    {
                        break;
                    }
                }
            }

            // The name-only search can match an account of that name in any domain;
            // SearchUserByNameAndDomain takes the first one with a non-empty SID.
            return wmiUser ?? SearchUserByNameAndDomain(name, null);
        }

        /// <summary>
        /// Returns the same list as GetNetDefaultRoutes, but an empty result becomes null, so
        /// callers only need a null check.
        /// </summary>
        public static List<DefaultRouteInterfaceInfo> GetDefaultRouteInterface()
        {
            List<DefaultRouteInterfaceInfo> ret = GetNetDefaultRoutes();
            return ret.Count > 0 ? ret : null;
        }

        /// <summary>
        /// Finds the adapter whose per-protocol interface index equals index. IPv4 and IPv6 indexes
        /// are compared separately because an adapter may lack either stack. Returns null when
        /// nothing matches or when enumeration throws.
        /// </summary>
        public static NetworkInterface GetNetworkInterface(int index, InterfaceProtocol protocol = InterfaceProtocol.Ipv4)
        {
            try
            {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces().ToList())
                {
                    IPInterfaceProperties ipProperties = netInterface.GetIPProperties();
                    if (ipProperties != null)
                    {
                        switch (protocol)
                        {
                            case InterfaceProtocol.Ipv4:
                                    IPv4InterfaceProperties ipv4Props = null;
                                    // GetIPv4Properties can throw on adapters without IPv4. The
                                    // failure is treated as "no match" so the scan continues with
                                    // the next adapter instead of ending in the outer catch.
                                    try
                                    {
                                        ipv4Props = ipProperties.GetIPv4Properties();
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    if (ipv4Props != null && ipv4Props.Index == index)
                                    {
                                        return netInterface;
                                    }

                                    break;
                            case InterfaceProtocol.Ipv6:
                                    IPv6InterfaceProperties ipv6Props = null;
                                    try
                                    {
                                        ipv6Props = ipProperties.GetIPv6Properties();
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    if (ipv6Props != null && ipv6Props.Index == index)
                                    {
                                        return netInterface;
                                    }

                                    break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get network interface", ex);
            }

            return null;
        }

        /// <summary>
        /// Picks the WMI source by OS version. Below Config.Ipv6SupportMinimumWindowsVersion,
        /// Win32_NetworkAdapterConfiguration is read and matched on index only. From that version
        /// on, MSFT_DNSClientServerAddress is matched on both index and address family.
        /// </summary>
        public static string[] GetDnsServers(int index, InterfaceProtocol protocol)
        {
            return Environment.OSVersion.Version < Config.Ipv6SupportMinimumWindowsVersion ? GetDnsServersWin32NetworkAdapterConfiguration(index, protocol) : GetDnsServersMsftDnsClientServerAddress(index, protocol);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        public static string[] GetDnsServersMsftDnsClientServerAddress(int index, InterfaceProtocol protocol)
        {
            string[] ret = null;

            try
            {
                using (ManagementClass clazz = new ManagementClass(@"\\.\ROOT\StandardCimv2:MSFT_DNSClientServerAddress"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>())
                        {
                            MSFTDNSClientServerAddress dnsSettings = new MSFTDNSClientServerAddress(mo);
                            if (dnsSettings.InterfaceIndex == index && dnsSettings.AddressFamily == (uint)protocol)
                            {
                                ret = dnsSettings.ServerAddresses;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get DNS servers for interface", ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads DNSServerSearchOrder from the first adapter configuration whose InterfaceIndex
        /// equals index. The unboxing cast in the filter throws if InterfaceIndex is null or not a
        /// uint, and the outer catch then logs it and returns null.
        /// </summary>
        public static string[] GetDnsServersWin32NetworkAdapterConfiguration(int index, InterfaceProtocol protocol)
        {
            string[] ret = null;

            try
            {
                using (ManagementClass clazz = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        // The loop breaks after the first successful read. A read that throws is
                        // swallowed, and the next matching configuration is tried.
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>().Where(mo => ((uint)mo["InterfaceIndex"]) == index))
                        {
                            try
                            {
                                ret = mo.Properties["DNSServerSearchOrder"].Value as string[];

                                break;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get DNS servers for interface", ex);
            }

            return ret;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        public static string[] GetDnsDomainSuffixSearchOrder(int index, InterfaceProtocol protocol = InterfaceProtocol.Ipv4)
        {
            string[] ret = null;
            var list = new List<string>(10);

            try
            {
                using (ManagementClass clazz = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>().Where(mo => ((uint)mo["InterfaceIndex"]) == index))
                        {
                            try
                            {
                                var arr = mo.Properties["DNSDomainSuffixSearchOrder"].Value as string[];
                                // A null or empty array for one configuration is skipped, and the
                                // remaining matching configurations are still read.
                                if (arr == null || arr.Length == 0)
                                {
                                    continue;
                                }

                                foreach (string st in arr)
                                {
                                    // A single array element may hold several comma-separated
                                    // suffixes. Empty pieces from doubled or trailing commas are
                                    // dropped.
                                    foreach (string s in st.Split(',').ToList())
                                    {
                                        if (!string.IsNullOrEmpty(s))
                                        {
                                            list.Add(s);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get DNS suffix search order for interface", ex);
            }

            // The normalization order is: lowercase, trim, strip dots at the end and then at the
            // start, and trim again. Example: " .Lab.Local. " becomes "lab.local". The Distinct
            // call runs before this, so it compares the raw strings.
            list = list.Distinct().ToList().ConvertAll(d => d.ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim());
            if (list.Count > 0)
            {
                ret = list.ToArray();
            }

            return ret;
        }

        /// <summary>
        /// Merges the comma-separated SearchList values from two HKLM keys, first the protocol's
        /// service Parameters key and then the DNS client policy key. The result is normalized the
        /// same way as GetDnsDomainSuffixSearchOrder and is null when nothing is found.
        /// </summary>
        public static string[] GetDnsDomainSuffixes(int index, InterfaceProtocol protocol = InterfaceProtocol.Ipv4)
        {
            string[] ret = null;
            var list = new List<string>(10);

            try
            {
                // The service key name is chosen per protocol by ToTcpFriendlyString.
                string tcpFriendlyProtocol = protocol.ToTcpFriendlyString();

                var servicesPaths = new List<string>
                                    {
                                        string.Format(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{0}\Parameters", tcpFriendlyProtocol),
                                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
                                    };
                foreach (string path in servicesPaths)
                {
                    string searchList = null;
                    try
                    {
                        // Registry.GetValue returns null when the key is missing and the empty
                        // default when only the value is missing, so either case skips this path.
                        // A non-string value makes the cast throw, and the inner catch absorbs
                        // that.
                        searchList = (string)Registry.GetValue(path, "SearchList", string.Empty);
                    }
                    catch (Exception)
                    {
                    }

                    if (!string.IsNullOrEmpty(searchList))
                    {
                        foreach (string s in searchList.Split(',').ToList())
                        {
                            if (!string.IsNullOrEmpty(s))
                            {
                                list.Add(s);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get DNS domains suffixes for interface", ex);
            }

            list = list.Distinct().ToList().ConvertAll(d => d.ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim());
            if (list.Count > 0)
            {
                ret = list.ToArray();
            }

            return ret;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        public static List<DefaultRouteInterfaceInfo> GetAllInterfacesInfo()
        {
            try
            {
                List<NetworkInterface> maList = NetworkInterface.GetAllNetworkInterfaces().ToList();
                var retList = new List<DefaultRouteInterfaceInfo>(maList.Count);

                foreach (NetworkInterface i in maList)
                {
                    IPInterfaceProperties maIp = i.GetIPProperties();
                    if (maIp != null)
                    {
                        IPv4InterfaceProperties ipv4Props = null;
                        try
                        {
                            ipv4Props = maIp.GetIPv4Properties();
                        }
                        catch (Exception)
                        {
                        }

                        IPv6InterfaceProperties ipv6Props = null;
                        try
                        {
                            ipv6Props = maIp.GetIPv6Properties();
                        }
                        catch (Exception)
                        {
                        }

                        // Whether a stack exists is judged by whether its properties could be
                        // read, not by whether the adapter has an address of that family.
                        if (ipv4Props != null)
                        {
                            DefaultRouteInterfaceInfo ipv4Info = BuildDefaultRouteInterfaceInfo(i, InterfaceProtocol.Ipv4);
                            if (ipv4Info != null)
                            {
                                retList.Add(ipv4Info);
                            }
                        }

                        if (ipv6Props != null)
                        {
                            DefaultRouteInterfaceInfo ipv6Info = BuildDefaultRouteInterfaceInfo(i, InterfaceProtocol.Ipv6);
                            if (ipv6Info != null)
                            {
                                retList.Add(ipv6Info);
                            }
                        }
                    }
                }

                return retList.Count == 0 ? null : retList;
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get all interfaces info", ex);
            }

            return null;
        }

        /// <summary>
        /// Finds interfaces that carry a default route and are usable for DNS. At or above
        /// Config.Ipv6SupportMinimumWindowsVersion, MSFT_NetRoute supplies both IPv4 and IPv6
        /// default routes; older systems use Win32_IP4RouteTable, which is IPv4 only. Each route's
        /// index and family becomes a DefaultRouteInterfaceInfo. It is kept only when the adapter
        /// is Up, has a non-empty address for that family and has at least one DNS server. Returns
        /// an empty list, never null.
        /// </summary>
        public static List<DefaultRouteInterfaceInfo> GetNetDefaultRoutes()
        {
            var defaultRouteInterfaces = new List<DefaultRouteInterfaceInfo>(4);
            var rawInterfaceList = new List<Tuple<int, InterfaceProtocol>>(4);

            if (Environment.OSVersion.Version >= Config.Ipv6SupportMinimumWindowsVersion)
            {
                List<MSFTNetRoute> defaultRouteList = GetNetDefaultRoutesMsftNetRoute();
                if (defaultRouteList?.Count > 0)
                {
                    foreach (MSFTNetRoute route in defaultRouteList)
                    {
                        // The cast from AddressFamily to InterfaceProtocol relies on the enum
                        // values matching the family numbers MSFT_NetRoute reports, the same
                        // pairing used when filtering DNS servers.
                        rawInterfaceList.Add(new Tuple<int, InterfaceProtocol>((int)route.InterfaceIndex, (InterfaceProtocol)route.AddressFamily));
                    }
                }
            }
            else
            {
                List<Win32IP4RouteTable> defaultRouteList = GetNetDefaultRoutesWin32Ip4RouteTable();
                if (defaultRouteList?.Count > 0)
                {
                    foreach (Win32IP4RouteTable route in defaultRouteList)
                    {
                        rawInterfaceList.Add(new Tuple<int, InterfaceProtocol>(route.InterfaceIndex, InterfaceProtocol.Ipv4));
                    }
                }
            }

            if (rawInterfaceList.Count == 0)
            {
                return defaultRouteInterfaces;
            }

            // An index that no longer maps to any adapter gives a null info and is dropped here
            // without logging.
            var tmpInterfaceList = new List<DefaultRouteInterfaceInfo>(rawInterfaceList.Count);
            foreach (var tuple in rawInterfaceList)
            {
                DefaultRouteInterfaceInfo info = BuildDefaultRouteInterfaceInfo(tuple.Item1, tuple.Item2);
                if (info != null)
                {
                    tmpInterfaceList.Add(info);
                }
            }

            foreach (var i in tmpInterfaceList)
            {
                // Interfaces that are not Up are dropped silently; the two rejections below are
                // logged.
                if (i.Interface.OperationalStatus == OperationalStatus.Up)
                {
                    if (i.InterfaceProtocol == InterfaceProtocol.Ipv6)
                    {
                        if (string.IsNullOrEmpty(i.IpV6Address))
                        {
                            Logger.Debug(string.Format("=> Ignoring {0} (#{1}) because {2} address is empty", i.Name, i.Index, i.InterfaceProtocol.ToIpFriendlyString()));
                            continue;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(i.IpV4Address))
                        {
                            Logger.Debug(string.Format("=> Ignoring {0} (#{1}) because {2} address is empty", i.Name, i.Index, i.InterfaceProtocol.ToIpFriendlyString()));
                            continue;
                        }
                    }

                    if (i.DnsServers == null || i.DnsServers.Length == 0)
                    {
                        Logger.Info(string.Format("=> Ignoring {0} (#{1} - {2}) because it does not have any DNS address", i.Name, i.Index, i.InterfaceProtocol.ToIpFriendlyString()));
                        continue;
                    }

                    defaultRouteInterfaces.Add(i);
                }
            }

            // Runs after filtering, so the shared suffixes are computed over the kept interfaces
            // only; dropped interfaces do not affect them.
            CleanAndMergeDnsSettings(defaultRouteInterfaces);
            return defaultRouteInterfaces;
        }

        private static List<Win32IP4RouteTable> GetNetDefaultRoutesWin32Ip4RouteTable()
        {
            var routes = new List<Win32IP4RouteTable>(1);

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_IP4RouteTable");
                foreach (ManagementBaseObject mObj in searcher.Get())
                {
                    Win32IP4RouteTable route = new Win32IP4RouteTable(mObj);
                    if (!string.IsNullOrEmpty(route.Destination) && route.Destination == "0.0.0.0")
                    {
                        routes.Add(route);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get network default routes", ex);
            }

            return routes;
        }

        private static List<MSFTNetRoute> GetNetDefaultRoutesMsftNetRoute()
        {
            var routes = new List<MSFTNetRoute>(2);

            try
            {
                using (ManagementClass clazz = new ManagementClass(@"\\.\ROOT\StandardCimv2:MSFT_NetRoute"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>())
                        {
                            MSFTNetRoute route = new MSFTNetRoute(mo);
                            if (!string.IsNullOrEmpty(route.DestinationPrefix))
                            {
                                if (route.DestinationPrefix.StartsWith("0.0.0.0/0") || route.DestinationPrefix.StartsWith("::/0"))
                                {
                                    routes.Add(route);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get network default routes", ex);
            }

            return routes;
        }

        /// <summary>
        /// Dispatches by protocol: every value other than Ipv6 goes through
        /// Win32_NetworkAdapterConfiguration, and Ipv6 goes through netsh. retryInBackground only
        /// affects the WMI path. A null or empty servers array makes netsh switch to DHCP and is
        /// passed to WMI unchanged.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        public static bool SetDnsServers(int index, InterfaceProtocol protocol, string[] servers, string dhcpNetworkHint = null, bool retryInBackground = true)
        {
            return protocol != InterfaceProtocol.Ipv6
                           ? SetDnsServersWin32NetworkAdapterConfiguration(index, protocol, servers, dhcpNetworkHint, retryInBackground)
                           : SetDnsServersNetSh(index, protocol, servers, dhcpNetworkHint);
        }

        /// <summary>
        /// Sets DNS servers with one or more synchronous netsh runs. No servers runs "set dns
        /// &lt;index&gt; dhcp". One server runs "set dns &lt;index&gt; static &lt;addr&gt;
        /// primary". For more servers, the first is set as primary and each further one is added
        /// with "add dns" at index 2, 3 and so on. Returns true only if every run exited with 0;
        /// exceptions are logged and give false.
        /// </summary>
        private static bool SetDnsServersNetSh(int index, InterfaceProtocol protocol, string[] servers, string dhcpNetworkHint = null)
        {
            bool ret = false;
            try
            {
                string proto = protocol == InterfaceProtocol.Ipv6 ? "ipv6" : "ipv4";

                // Every address is checked with IPAddress.TryParse before any command runs, so one
                // bad entry stops the whole update before the adapter changes. The addresses are
                // formatted straight into the netsh arguments.
                if (servers != null && servers.Any(s => !IsValidIpAddress(s)))
                {
                    Logger.Debug("Invalid DNS server address, not setting DNS servers");
                    return false;
                }

                // UseShellExecute must be false for RedirectStandardOutput and CreateNoWindow to
                // take effect.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = "netsh.exe",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    Arguments = string.Format("interface {0} set dns {1}", proto, index)
                };

                // succeeded is ANDed with each run's result, so one failing command makes the call
                // return false even though earlier commands have already changed the adapter.
                bool succeeded = true;
                if (servers == null || servers.Length == 0)
                {
                    info.Arguments = string.Format("{0} dhcp", info.Arguments);
                    succeeded &= RunNetSh(info);
                }
                else if (servers.Length == 1)
                {
                    info.Arguments = string.Format("{0} static {1} primary", info.Arguments, servers[0]);
                    succeeded &= RunNetSh(info);
                }
                else
                {
                    string primaryArgs = info.Arguments;
                    string baseArgs = string.Format("interface {0} add dns {1}", proto, index);
                    // Example: servers [a, b, c] for ipv6 on index 12 run "interface ipv6 set dns
                    // 12 static a primary", then "interface ipv6 add dns 12 b index=2" and
                    // "interface ipv6 add dns 12 c index=3".
                    for (int i = 0; i < servers.Length; i++)
                    {
                        if (i == 0)
                        {
                            info.Arguments = string.Format("{0} static {1} primary", primaryArgs, servers[i]);
                            succeeded &= RunNetSh(info);
                        }
                        else
                        {
                            info.Arguments = string.Format("{0} {1} index={2}", baseArgs, servers[i], i + 1);
                            succeeded &= RunNetSh(info);
                        }
                    }
                }

                ret = succeeded;

                // The DHCP hint patch is queued only when a hint is given and none of the new
                // servers is one of the protocol's ListeningAddresses; with servers null it is
                // always queued. It runs on the thread pool, so this method returns without
                // waiting for the hint key to appear.
                if (!string.IsNullOrEmpty(dhcpNetworkHint))
                {
                    if (servers == null || !servers.Any(s => protocol.ListeningAddresses().Any(c => c == s)))
                    {
                        var inter = GetNetworkInterface(index, protocol);
                        if (inter != null)
                        {
                            // Only the adapter GUID is captured for the callback, because the
                            // registry paths the callback uses are keyed by GUID, not by index.
                            string guid = inter.Id;
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                SetDnsServersOnDhcpNetworkHint(protocol, guid, dhcpNetworkHint, servers);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to set DNS servers", ex);
            }

            return ret;
        }

        /// <summary>
        ///     Runs one netsh command to its end, so the next one sees its change; true when it exited with 0
        /// </summary>
        private static bool RunNetSh(ProcessStartInfo info)
        {
            using (Process process = Process.Start(info))
            {
                // ExitCode throws while the process is still running, so the wait must come first.
                // It also makes the commands run strictly one after another.
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Calls SetDNSServerSearchOrder on the first adapter configuration whose InterfaceIndex
        /// matches; every branch breaks after that configuration. A return value above 1 counts as
        /// failure. A value of 1 restarts the related adapter, and 0 or 1 counts as success, after
        /// which the DHCP hint patch may be queued. Returns false when no configuration matches.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        private static bool SetDnsServersWin32NetworkAdapterConfiguration(int index, InterfaceProtocol protocol, string[] servers, string dhcpNetworkHint = null, bool retryInBackground = true)
        {
            bool ret = false;
            try
            {
                using (ManagementClass clazz = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>().Where(mo => ((uint)mo["InterfaceIndex"]) == index))
                        {
                            uint setRet;
                            using (ManagementBaseObject inParams = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                            {
                                // servers is passed as-is, so null or an empty array reaches WMI
                                // as the new search order.
                                inParams["DNSServerSearchOrder"] = servers;
                                ManagementBaseObject outParams = mo.InvokeMethod("SetDNSServerSearchOrder", inParams, null);
                                // WMI returns ReturnValue boxed, so it is converted before the
                                // numeric checks below; the debug line records it.
                                setRet = Convert.ToUInt32(outParams.Properties["ReturnValue"].Value);
                            }

                            Logger.Debug(string.Format("=> Result of SetDNSServerSearchOrder: {0}", setRet));

                            // Above 1 the change was not applied. With retryInBackground, the
                            // servers are written straight into the adapter's registry key on the
                            // thread pool, but this call still reports false.
                            if (setRet > 1uL)
                            {
                                if (retryInBackground)
                                {
                                    // SettingID holds the adapter GUID that names its key under
                                    // the Interfaces registry path.
                                    string guid = mo.Properties["SettingID"].Value as string;
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        SetDnsServersOnProblematicInterface(protocol, guid, dhcpNetworkHint, servers);
                                    });
                                }

                                ret = false;
                                break;
                            }

                            ret = true;

                            // For result 1, the first related Win32_NetworkAdapter is disabled and
                            // re-enabled so the adapter restarts with the new setting. ret is
                            // already true at this point, so an exception during the restart is
                            // only logged and the call still reports success.
                            if (setRet == 1uL)
                            {
                                Logger.Debug("=> Calling methods to restart interface ...");
                                using ManagementObjectCollection related = mo.GetRelated("Win32_NetworkAdapter");
                                ManagementObject adapter = related.Cast<ManagementObject>().First();
                                adapter.InvokeMethod("Disable", null, null);
                                adapter.InvokeMethod("Enable", null, null);
                                Logger.Debug("=> Interface restart done");
                            }

                            // Without a hint there is no DHCP hint key to patch, so the method
                            // ends here.
                            if (string.IsNullOrEmpty(dhcpNetworkHint))
                            {
                                break;
                            }

                            if (servers != null)
                            {
                                // If any new server is one of the protocol's ListeningAddresses,
                                // the hint key is left unchanged.
                                if (servers.Any(s => protocol.ListeningAddresses().Any(c => c == s)))
                                {
                                    break;
                                }
                            }

                            string _guid = mo.Properties["SettingID"].Value as string;

                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                SetDnsServersOnDhcpNetworkHint(protocol, _guid, dhcpNetworkHint, servers);
                            });
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to set DNS servers", ex);
            }

            return ret;
        }

        /// <summary>
        /// Synchronous counterpart of the queued hint patch that handles several hints. For each
        /// adapter configuration with the given index and each hint subkey under its
        /// Interfaces\{GUID} key, it replaces any NameServer value containing one of the protocol's
        /// ListeningAddresses with the servers joined by commas, or with an empty string when
        /// servers is null. Returns false without changes when there are no hints or the servers
        /// already include a listening address. Otherwise it returns true once a matching
        /// configuration was visited, even if no value changed.
        /// </summary>
        public static bool SetDnsServersOnDhcpNetworkHintsIfNeeded(int index, InterfaceProtocol protocol, string[] dhcpNetworkHint, string[] servers)
        {
            List<string> options = protocol.ListeningAddresses();

            if (dhcpNetworkHint == null || dhcpNetworkHint.Length == 0 || (servers != null && servers.Any(s => options.Any(c => s == c))))
            {
                return false;
            }

            bool ret = false;

            try
            {
                using (ManagementClass clazz = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (ManagementObjectCollection instances = clazz.GetInstances())
                    {
                        foreach (ManagementObject mo in instances.Cast<ManagementObject>().Where(mo => ((uint)mo["InterfaceIndex"]) == index))
                        {
                            string guid = mo.Properties["SettingID"].Value as string;

                            foreach (string hint in dhcpNetworkHint)
                            {
                                string tmpProtocol = protocol.ToTcpFriendlyString();
                                string path = string.Format(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{0}\Parameters\Interfaces\{1}\{2}", tmpProtocol, guid, hint);

                                string currentValue = null;
                                try
                                {
                                    // A missing key gives null and a missing value gives the empty
                                    // default; both leave this hint unchanged.
                                    currentValue = (string)Registry.GetValue(path, "NameServer", string.Empty);
                                }
                                catch (Exception)
                                {
                                }

                                if (!string.IsNullOrEmpty(currentValue))
                                {
                                    // Comma-separated pieces are compared exactly without
                                    // trimming, so spaces around the commas prevent a match.
                                    if (currentValue.Split(',').Any(s => options.Any(c => c == s)))
                                    {
                                        try
                                        {
                                            // A failed write is swallowed, and the configuration
                                            // still counts toward a true result.
                                            Registry.SetValue(path, "NameServer", servers == null ? string.Empty : string.Join(",", servers));
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }

                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to set DNS servers on DHCP network hint", ex);
            }

            return ret;
        }

        /// <summary>
        /// Waits for the Interfaces\{GUID}\{hint} key under HKLM to exist, polling every 500 ms for
        /// up to maxRetries attempts. On the pass where the key opens, NameServer is rewritten with
        /// the servers only if it currently holds one of the protocol's ListeningAddresses, and the
        /// loop then ends. The method is async void and started from thread-pool callbacks, so no
        /// caller observes its completion; exceptions are swallowed inside the loop.
        /// </summary>
        private static async void SetDnsServersOnDhcpNetworkHint(InterfaceProtocol protocol, string guid, string hint, string[] servers, int maxRetries = 30)
        {
            string tmpProtocol = protocol.ToTcpFriendlyString();
            string path = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters\Interfaces\{1}\{2}", tmpProtocol, guid, hint);

            int counter = 0;
            do
            {
                counter++;

                try
                {
                    using (
                        RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                  RegistryView.Default))
                    {
                        using RegistryKey adapterKey = Registry.LocalMachine.OpenSubKey(path, false);
                        if (adapterKey != null)
                        {
                            // Setting counter to maxRetries makes this the last pass. The continue
                            // below therefore goes to the loop condition and exits rather than
                            // retrying.
                            counter = maxRetries;

                            string currentValue = (string)adapterKey.GetValue("NameServer", string.Empty);
                            if (string.IsNullOrEmpty(currentValue) || !currentValue.Split(',').Any(s => protocol.ListeningAddresses().Any(c => c == s)))
                            {
                                continue;
                            }
                            // Registry.SetValue needs a path that starts with the root name, while
                            // OpenSubKey above takes a path relative to LocalMachine, so the
                            // prefix is added here.
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + path, "NameServer", servers == null ? string.Empty : string.Join(",", servers));
                        }
                        else
                        {
                            if (counter < maxRetries)
                            {
                                // With the default 30 attempts there are at most 29 delays, about
                                // 14.5 seconds in total. With maxRetries 1 the delay is never
                                // reached.
                                await Task.Delay(500);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            } while (counter < maxRetries);
        }

        /// <summary>
        /// Fallback after WMI refused the change. It writes the servers, comma-joined or an empty
        /// string for null, directly into NameServer of the adapter's Interfaces\{GUID} key if that
        /// key exists. Then, when a hint is given, servers is non-empty and none of them is a
        /// listening address, it makes one attempt to patch the hint subkey as well. Registry
        /// errors are swallowed.
        /// </summary>
        private static void SetDnsServersOnProblematicInterface(InterfaceProtocol protocol, string guid, string hint, string[] servers)
        {
            string tmpProtocol = protocol.ToTcpFriendlyString();
            string path = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters\Interfaces\{1}", tmpProtocol, guid);
            try
            {
                using (
                    RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                              RegistryView.Default))
                {
                    using RegistryKey adapterKey = Registry.LocalMachine.OpenSubKey(path, false);
                    if (adapterKey != null)
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + path, "NameServer", servers == null ? string.Empty : string.Join(",", servers));
                    }
                }
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(hint) || servers == null || servers.Length == 0)
            {
                return;
            }

            if (!servers.Any(s => protocol.ListeningAddresses().Any(c => c == s)))
            {
                // With maxRetries 1 the hint method never reaches its await, so it runs to
                // completion synchronously on this thread-pool thread.
                SetDnsServersOnDhcpNetworkHint(protocol, guid, hint, servers, 1);
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        private static DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(int index, InterfaceProtocol protocol)
        {
            NetworkInterface netInterface = GetNetworkInterface(index, protocol);
            return BuildDefaultRouteInterfaceInfo(netInterface, protocol);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt32(System.Object)", Justification = "No need to set IFormatProvider")]
        private static DefaultRouteInterfaceInfo BuildDefaultRouteInterfaceInfo(NetworkInterface netInterface, InterfaceProtocol protocol)
        {
            IPInterfaceProperties ipProperties = netInterface?.GetIPProperties();
            if (ipProperties == null)
            {
                return null;
            }

            // IsValidMacAddress is checked once for the string and once for the bytes, so both are
            // set together or both stay empty or null.
            PhysicalAddress mac = netInterface.GetPhysicalAddress();
            var ret = new DefaultRouteInterfaceInfo
                      {
                          Interface = netInterface,
                          InterfaceProtocol = protocol,
                          Name = netInterface.Name,
                          Description = netInterface.Description,
                          Guid = netInterface.Id,
                          MacAddress = IsValidMacAddress(mac) ? mac.ToString() : string.Empty,
                          MacAddressBytes = IsValidMacAddress(mac) ? mac.GetAddressBytes() : null
                      };

            // Later addresses overwrite earlier ones, so the last IPv4 address and the last
            // non-link-local IPv6 address in the list are kept. Both families are filled whatever
            // protocol is being built, and GetNetDefaultRoutes checks only the matching one.
            foreach (UnicastIPAddressInformation addr in ipProperties.UnicastAddresses)
            {
                try
                {
                    var tmpFamily = (addr.Address).AddressFamily;
                    switch (tmpFamily)
                    {
                        case AddressFamily.InterNetwork:
                            ret.IpV4Address = addr.Address.ToString();
                            ret.IpV4AddressBytes = addr.Address.GetAddressBytes();
                            break;
                        case AddressFamily.InterNetworkV6:
                            // Link-local IPv6 addresses are skipped, so an adapter with only a
                            // link-local IPv6 address keeps IpV6Address empty and is rejected for
                            // IPv6 by GetNetDefaultRoutes.
                            if (!addr.Address.IsIPv6LinkLocal)
                            {
                                ret.IpV6Address = addr.Address.ToString();
                                ret.IpV6AddressBytes = addr.Address.GetAddressBytes();
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Index keeps its default when the stack's properties cannot be read, and that default
            // is then used for the WMI DNS and suffix lookups below.
            switch (ret.InterfaceProtocol)
            {
                case InterfaceProtocol.Ipv4:
                    IPv4InterfaceProperties ipv4Props = null;
                    try
                    {
                        ipv4Props = ipProperties.GetIPv4Properties();
                    }
                    catch (Exception)
                    {
                    }

                    if (ipv4Props != null)
                    {
                        ret.Index = ipv4Props.Index;
                    }
                    break;
                case InterfaceProtocol.Ipv6:
                    IPv6InterfaceProperties ipv6Props = null;
                    try
                    {
                        ipv6Props = ipProperties.GetIPv6Properties();
                    }
                    catch (Exception)
                    {
                    }

                    if (ipv6Props != null)
                    {
                        ret.Index = ipv6Props.Index;
                    }
                    break;
            }

            string tmpProtocol = ret.InterfaceProtocol.ToTcpFriendlyString();
            // Uses the same per-GUID key under the protocol's Parameters\Interfaces path that the
            // DNS write fallbacks modify.
            string adapterPath = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters\Interfaces\{1}", tmpProtocol, ret.Guid);
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey adapterKey = key.OpenSubKey(adapterPath))
                    {
                        if (adapterKey != null)
                        {
                            // Each value is read in its own try, so a missing or mistyped value
                            // only loses that one field.
                            try
                            {
                                // Dhcp is later derived from whether this trimmed NameServer value
                                // is empty.
                                string readNameServer = adapterKey.GetValue("NameServer") as string;
                                if (!string.IsNullOrEmpty(readNameServer))
                                {
                                    ret.NameServer = readNameServer.Trim();
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug("Failed to read interface name server registry value", ex);
                            }

                            try
                            {
                                // The value name is chosen per protocol by
                                // ToDhcpHintFriendlyString.
                                string readNameServer = adapterKey.GetValue(ret.InterfaceProtocol.ToDhcpHintFriendlyString()) as string;
                                if (!string.IsNullOrEmpty(readNameServer))
                                {
                                    ret.DhcpNetworkHint = readNameServer;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug("Failed to read interface network hint registry value", ex);
                            }

                            try
                            {
                                byte[] readOptions = adapterKey.GetValue(ret.InterfaceProtocol.ToDhcpInterfaceOptionsFriendlyString()) as byte[];
                                if (readOptions != null)
                                {
                                    ret.DhcpInterfaceOptions = readOptions;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug("Failed to read DHCP interface options registry value", ex);
                            }

                            try
                            {
                                // The adapter key's subkey names are recorded as the hint list;
                                // these are the names the hint-patching methods append to the
                                // adapter path.
                                string[] readNameServer = adapterKey.GetSubKeyNames();
                                if (readNameServer != null && readNameServer.Length > 0)
                                {
                                    ret.DhcpNetworkHintList = readNameServer;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug("Failed to read interface network hint list registry values", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to read interface registry values", ex);
            }

            ret.DnsServers = GetDnsServers(ret.Index, ret.InterfaceProtocol);
            if (ret.DnsServers != null)
            {
                ret.DnsServers = ret.DnsServers.Where(d => d != "0.0.0.0").ToArray();
            }

            ret.Dhcp = string.IsNullOrEmpty(ret.NameServer);

            var allSuffixes = new List<string>(10);
            // The adapter's own DnsSuffix is split on commas, deduplicated and normalized.
            // allSuffixes collects interface, search-order and policy suffixes in that order, and
            // they are deduplicated once more for DnsSuffixes.
            if (!string.IsNullOrEmpty(ipProperties.DnsSuffix))
            {
                List<string> tmpList = ipProperties.DnsSuffix.Split(',').ToList();
                ret.InterfaceDnsSuffixes = tmpList.Distinct().ToList()
                    .ConvertAll(d => d.ToLowerInvariant().Trim().TrimEnd('.').TrimStart('.').Trim())
                    .ToArray();

                allSuffixes.AddRange(ret.InterfaceDnsSuffixes);
            }

            // Both suffix helpers return null when nothing is found, which leaves the matching
            // field unset and adds nothing to allSuffixes.
            string[] tmpArray = GetDnsDomainSuffixSearchOrder(ret.Index, ret.InterfaceProtocol);
            if (tmpArray != null && tmpArray.Length > 0)
            {
                ret.DnsSuffixSearchOrder = tmpArray;
                allSuffixes.AddRange(ret.DnsSuffixSearchOrder);
            }

            tmpArray = GetDnsDomainSuffixes(ret.Index, ret.InterfaceProtocol);
            if (tmpArray != null && tmpArray.Length > 0)
            {
                ret.GpoDnsSuffix = tmpArray;
                allSuffixes.AddRange(ret.GpoDnsSuffix);
            }

            allSuffixes = allSuffixes.Distinct().ToList();
            if (allSuffixes.Count > 0)
            {
                ret.DnsSuffixes = allSuffixes.ToArray();
            }

            return ret;
        }

        /// <summary>
        /// PhysicalAddress.ToString writes two hex digits per byte without separators, so the
        /// length test accepts addresses of six bytes or more. Example: an empty address gives ""
        /// and fails, so MacAddress stays empty and MacAddressBytes null.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Guid.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        private static bool IsValidMacAddress(PhysicalAddress mac)
        {
            return mac != null && mac.ToString().Length >= 12;
        }

        /// <summary>
        /// Accepts any string IPAddress.TryParse accepts, IPv4 or IPv6. Null or empty input fails
        /// before any parsing.
        /// </summary>
        private static bool IsValidIpAddress(string address)
        {
            IPAddress parsed;
            return !string.IsNullOrEmpty(address) && IPAddress.TryParse(address, out parsed);
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal. Backslashes are doubled first and then
        /// quotes get a backslash prefix, so the added backslashes are not doubled again. Example:
        /// O'Neil becomes O\'Neil. Null stays null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Removes suffixes shared by every interface in the list, separately for
        /// InterfaceDnsSuffixes and DnsSuffixSearchOrder, then stores the union of each interface's
        /// two remaining lists in UniqueDnsSuffixes. Interfaces whose list is null or empty neither
        /// shape the shared set nor get trimmed. Example: [a, b] and [b, c] share b and become [a]
        /// and [c]; a single interface shares everything with itself and ends up with null.
        /// </summary>
        private static void CleanAndMergeDnsSettings(List<DefaultRouteInterfaceInfo> list)
        {
            List<string> mutualSuffixes = null;

            foreach (DefaultRouteInterfaceInfo current in list.Where(i => i.InterfaceDnsSuffixes != null && i.InterfaceDnsSuffixes.Length > 0))
            {
                if (mutualSuffixes == null)
                {
                    // Seeding with the first list makes the first Intersect return the same
                    // elements, so the shared set can only shrink after that.
                    mutualSuffixes = new List<string>(current.InterfaceDnsSuffixes);
                }

                mutualSuffixes = mutualSuffixes.Intersect(new List<string>(current.InterfaceDnsSuffixes)).ToList();
            }

            if (mutualSuffixes != null)
            {
                foreach (DefaultRouteInterfaceInfo current in list.Where(i => i.InterfaceDnsSuffixes != null && i.InterfaceDnsSuffixes.Length > 0))
                {
                    string[] reasmblied = current.InterfaceDnsSuffixes.Except(mutualSuffixes).ToArray();
                    // A list that becomes empty is stored as null, the same form the null checks
                    // in this method and in GetNetDefaultRoutes expect.
                    current.InterfaceDnsSuffixes = reasmblied.Length == 0 ? null : reasmblied;
                }
            }

            mutualSuffixes = null;
            foreach (DefaultRouteInterfaceInfo current in list.Where(i => i.DnsSuffixSearchOrder != null && i.DnsSuffixSearchOrder.Length > 0))
            {
                if (mutualSuffixes == null)
                {
                    mutualSuffixes = new List<string>(current.DnsSuffixSearchOrder);
                }

                mutualSuffixes = mutualSuffixes.Intersect(new List<string>(current.DnsSuffixSearchOrder)).ToList();
            }

            if (mutualSuffixes != null)
            {
                foreach (DefaultRouteInterfaceInfo current in list.Where(i => i.DnsSuffixSearchOrder != null && i.DnsSuffixSearchOrder.Length > 0))
                {
                    string[] reasmblied = current.DnsSuffixSearchOrder.Except(mutualSuffixes).ToArray();
                    current.DnsSuffixSearchOrder = reasmblied.Length == 0 ? null : reasmblied;
                }
            }

            // Interfaces whose two lists are both null are skipped and keep whatever
            // UniqueDnsSuffixes they already had.
            foreach (DefaultRouteInterfaceInfo info in list)
            {
                if (info.InterfaceDnsSuffixes == null && info.DnsSuffixSearchOrder == null)
                {
                    continue;
                }

                var tmp = new List<string>(info.InterfaceDnsSuffixes ?? new string[] { });
                tmp.AddRange(info.DnsSuffixSearchOrder ?? new string[] { });
                tmp = tmp.Distinct().ToList();

                info.UniqueDnsSuffixes = tmp.Count > 0 ? tmp.ToArray() : null;
            }
        }

        /// <summary>
        /// Looks up a SID for a user name in two steps. First it searches LogonUI SessionData
        /// subkeys for an exact LoggedOnSAMUser match and returns LoggedOnUserSID. If that gives
        /// nothing, it compares the current user's Volatile Environment profile path with
        /// ProfileImagePath in ProfileList, where the matching subkey name is the SID. Returns an
        /// empty string for an empty name, and empty or null when nothing matches.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        public static string GetUserSidFromRegistry(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return string.Empty;
            }

            string ret = string.Empty;

            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey sessionDataKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData"))
                    {
                        if (sessionDataKey != null)
                        {
                            foreach (string sessionName in sessionDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey sessionKey = sessionDataKey.OpenSubKey(sessionName, false))
                                {
                                    if (sessionKey == null)
                                    {
                                        continue;
                                    }

                                    string value = sessionKey.GetValue("LoggedOnSAMUser") as string;
                                    if (string.IsNullOrEmpty(value) || value != username)
                                    {
                                        continue;
                                    }

                                    ret = sessionKey.GetValue("LoggedOnUserSID") as string;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get user SID from registry (session data)", ex);
            }

            if (string.IsNullOrEmpty(ret))
            {
                string profilePath = null;
                string tmpUsername = null;
                string tmpDomain = null;

                try
                {
                    // HKEY_CURRENT_USER is the hive of the account running this code, so this step
                    // can only resolve that account.
                    using (RegistryKey currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                    {
                        using (RegistryKey environmentKey = currentUserKey.OpenSubKey("Volatile Environment"))
                        {
                            if (environmentKey != null)
                            {
                                profilePath = environmentKey.GetValue("USERPROFILE") as string;
                                tmpUsername = environmentKey.GetValue("USERNAME") as string;
                                tmpDomain = environmentKey.GetValue("USERDOMAIN") as string;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Example: USERDOMAIN CORP and USERNAME ann give "CORP\ann", and a username equal
                // to or ending with "CORP\ann" passes the EndsWith test. Without a domain, only
                // the bare name must end the string.
                var currentUserName = (!string.IsNullOrEmpty(tmpDomain) ? tmpDomain + @"\" : string.Empty) + tmpUsername;
                if (!string.IsNullOrEmpty(profilePath))
                {
                    if (username.EndsWith(currentUserName ?? string.Empty))
                    {
                        try
                        {
                            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                            {
                                using (RegistryKey profilesKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                                {
                                    if (profilesKey != null)
                                    {
                                        foreach (string profileSid in profilesKey.GetSubKeyNames())
                                        {
                                            using (RegistryKey sessionKey = profilesKey.OpenSubKey(profileSid, false))
                                            {
                                                if (sessionKey == null)
                                                {
                                                    continue;
                                                }

                                                string profileImagePath = sessionKey.GetValue("ProfileImagePath") as string;
                                                // Profiles are matched by exact path string, so
                                                // paths that differ only in case do not match.
                                                if (string.IsNullOrEmpty(profileImagePath) || profileImagePath != profilePath)
                                                {
                                                    continue;
                                                }

                                                ret = profileSid;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("Failed to get user SID from registry (current user)", ex);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads UserName and Domain from a Win32_ComputerSystem object. The domain is kept only
        /// when PartOfDomain is true, so a workgroup machine reports an empty domain. Both outputs
        /// are non-null after a non-null object. The object must be a ManagementObject, or the cast
        /// throws.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        private static void ExtractUserAndDomainFromManagementObject(ManagementBaseObject obj, out string user, out string domain)
        {
            domain = string.Empty;
            user = string.Empty;

            if (obj == null)
            {
                return;
            }

            ManagementObject mObj = (ManagementObject)obj;
            bool? isPart = mObj["PartOfDomain"] as bool?;
            domain = mObj["Domain"] as string;
            user = mObj["UserName"] as string;
            domain = isPart != null && isPart.Value && !string.IsNullOrEmpty(domain) ? domain : string.Empty;
            user = string.IsNullOrEmpty(user) ? string.Empty : user;
        }

        /// <summary>
        /// Queries Win32_UserAccount on the local machine by name, and also by domain when one is
        /// given, with both values escaped for WQL. It returns the first result whose SID is
        /// non-empty. A name-only query may match accounts in several domains, and the first listed
        /// wins. Query failures are logged as errors and give null.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "No need to set IFormatProvider")]
        private static Win32UserAccount SearchUserByNameAndDomain(string name, string domain)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Win32UserAccount retUser = null;

            string strQuery = string.Empty;
            string strLogFound = string.Empty;
            string strLogNotFound = string.Empty;

            if (!string.IsNullOrEmpty(domain))
            {
                Logger.Debug(string.Format("Trying with domain '{0}' and name '{1}' ...", domain, name));

                strQuery = string.Format("SELECT * FROM Win32_UserAccount WHERE Domain='{0}' AND Name='{1}'", EscapeWql(domain), EscapeWql(name));
                strLogFound = string.Format("Found with domain '{0}' and name '{1}'", domain, name);
                strLogNotFound = string.Format("Not found with domain '{0}' and name '{1}'", domain, name);
            }
            else
            {
                Logger.Debug(string.Format("Trying with name '{0}' ...", name));

                strQuery = string.Format("SELECT * FROM Win32_UserAccount WHERE Name='{0}'", EscapeWql(name));
                strLogFound = string.Format("Found with name '{0}'", name);
                strLogNotFound = string.Format("Not found with name '{0}'", name);
            }

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"\\localhost\root\cimv2", strQuery);

                foreach (ManagementObject mObj in searcher.Get().OfType<ManagementObject>())
                {
                    Win32UserAccount userAccount = new Win32UserAccount(mObj);
                    if (userAccount != null)
                    {
                        if (userAccount.SID?.Length > 0)
                        {
                            Logger.Debug(strLogFound);
                            retUser = userAccount;
                            break;
                        }
                    }
                }

                if (retUser == null)
                {
                    Logger.Debug(strLogNotFound);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(strLogNotFound, ex);
            }

            return retUser;
        }

        /// <summary>
        /// Builds a Win32UserAccount from the LogonUI SessionData subkey whose LoggedOnSAMUser
        /// equals username exactly, without using WMI. Caption holds the full SAM name, Name the
        /// display name, and Domain the text before the first backslash. Example: "CORP\ann" gives
        /// Domain "CORP", but "ann" with no backslash gives Domain "ann". Returns null when no
        /// session matches.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)", Justification = "No need to set IFormatProvider")]
        private static Win32UserAccount GetUserInfoFromRegistry(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            Win32UserAccount ret = null;

            Logger.Debug("Trying to get user session data from username ...");

            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey sessionDataKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData"))
                    {
                        if (sessionDataKey != null)
                        {
                            foreach (string sessionName in sessionDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey sessionKey = sessionDataKey.OpenSubKey(sessionName, false))
                                {
                                    if (sessionKey == null)
                                    {
                                        continue;
                                    }

                                    string value = sessionKey.GetValue("LoggedOnSAMUser", string.Empty) as string;
                                    if (string.IsNullOrEmpty(value) || value != username)
                                    {
                                        continue;
                                    }

                                    string sid = sessionKey.GetValue("LoggedOnUserSID", string.Empty) as string;
                                    string displayName = sessionKey.GetValue("LoggedOnDisplayName", string.Empty) as string;
                                    string tmpDomain = value.Split('\\')[0];

                                    ret = new Win32UserAccount
                                    {
                                        SID = sid,
                                        Domain = tmpDomain,
                                        Caption = value,
                                        Name = displayName
                                    };
                                    break;
                                }
                            }
                        }
                    }
                }

                Logger.Debug((ret != null ? "User session data obtained from username" : "Unable to get user session data from username"));
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get user session data from username", ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads LastLoggedOnUserSID from the LogonUI key, then finds the SessionData subkey whose
        /// LoggedOnUserSID equals it. The account is built from that subkey's SAM name and display
        /// name, with Domain taken as the text before the first backslash. Returns null when the
        /// SID is missing or no session entry carries it.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.UInt32.Parse(System.String)", Justification = "No need to set IFormatProvider")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)", Justification = "No need to set IFormatProvider")]
        private static Win32UserAccount GetLastLoggedOnUserFromRegistry()
        {
            string sid = string.Empty;

            Logger.Debug("Trying to get last logged on user SID from windows registry ...");

            try
            {
                sid = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI",
                                                         "LastLoggedOnUserSID",
                                                         string.Empty);

                Logger.Debug((string.IsNullOrEmpty(sid) ? "Unable to get last logged on user SID from windows registry" : "Last logged on user SID Used obtained"));
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get last logged on user SID from windows registry", ex);
            }

            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            Win32UserAccount ret = null;

            Logger.Debug("Trying to get user session data from SID ...");

            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey sessionDataKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData"))
                    {
                        if (sessionDataKey != null)
                        {
                            foreach (string sessionName in sessionDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey sessionKey = sessionDataKey.OpenSubKey(sessionName, false))
                                {
                                    if (sessionKey == null)
                                    {
                                        continue;
                                    }

                                    string value = sessionKey.GetValue("LoggedOnUserSID") as string;
                                    if (string.IsNullOrEmpty(value) || value != sid)
                                    {
                                        continue;
                                    }

                                    string displayName = sessionKey.GetValue("LoggedOnDisplayName", string.Empty) as string;
                                    string samUserName = sessionKey.GetValue("LoggedOnSAMUser", string.Empty) as string;
                                    // A missing LoggedOnSAMUser value falls back to the empty
                                    // default, which gives an empty Domain and Caption for this
                                    // account.
                                    string tmpDomain = samUserName.Split('\\')[0];

                                    ret = new Win32UserAccount
                                    {
                                        SID = sid,
                                        Domain = tmpDomain,
                                        Caption = samUserName,
                                        Name = displayName
                                    };
                                    break;
                                }
                            }
                        }
                    }
                }

                Logger.Debug((ret != null ? "User session data obtained from SID" : "Unable to get user session data from SID"));
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to get user session data from SID", ex);
            }

            return ret;
        }

        #endregion Private Static Methods
    }
}
