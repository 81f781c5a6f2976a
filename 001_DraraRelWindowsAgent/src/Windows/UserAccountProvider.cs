/*
 * Works out which Windows account is logged on, returning either a bare name and domain pair
 * (UserAccount) or a full Win32_UserAccount record. Both paths start from a session ID when one is
 * given: the explorer process in that session is found and its WMI owner is read. For the full
 * record, the owner SID is translated to an account name, which is then looked up in
 * Win32_UserAccount, narrowed by domain when one can be inferred. When a step yields nothing,
 * later fallbacks try the computer's current user from Win32_ComputerSystem and then registry
 * data. Most failures are caught, logged and turned into null results.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace DraraRel.WindowsAgent.Windows
{
    public class UserAccountProvider : IUserAccountProvider
    {
        private readonly log4net.ILog _logger;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IManagementObjectProvider _managementObjectProvider;
        private readonly ISecurityIdentifierProvider _securityIdentifierProvider;
        private readonly IProcessSearcher _processSearcher;

        /// <summary>
        /// Dependencies are stored as given and are not checked for null.
        /// </summary>
        public UserAccountProvider(
            log4net.ILog logger,
            IWindowsRegistry windowsRegistry,
            IManagementObjectProvider managementObjectProvider,
            ISecurityIdentifierProvider securityIdentifierProvider,
            IProcessSearcher processSearcher)
        {
            _logger = logger;
            _windowsRegistry = windowsRegistry;
            _managementObjectProvider = managementObjectProvider;
            _securityIdentifierProvider = securityIdentifierProvider;
            _processSearcher = processSearcher;
        }

        /// <summary>
        /// Name-only search. A domain prefix inside username can still be used; see
        /// BuildUserSearchQuery.
        /// </summary>
        public Win32UserAccount Search(string username)
        {
            return Search(username, null);
        }

        /// <summary>
        /// userAccount must not be null, and both of its fields pass through unchanged.
        /// </summary>
        public Win32UserAccount Search(UserAccount userAccount)
        {
            return Search(userAccount.Username, userAccount.Domain);
        }

        /// <summary>
        /// Returns null without touching WMI when no name could be parsed from username. Otherwise
        /// SearchUser tries the domain-qualified searches first and then the name alone.
        /// </summary>
        public Win32UserAccount Search(string username, string domain)
        {
            _logger.Debug($"Getting logged in user account info ...");
            var searchQuery = BuildUserSearchQuery(username, domain);

            if (searchQuery.Username.IsEmpty())
            {
                _logger.Debug("Invalid user name.");
            }

            if (searchQuery.Username.IsNotEmpty())
            {
                return SearchUser(searchQuery);
            }

            return null;
        }

        /// <summary>
        /// Splits the input into a name and an ordered list of candidate domains, using the parts
        /// that ToList with a backslash yields. Only one or two parts are accepted. Any other count
        /// leaves Username null, which Search reports as an invalid name.
        /// </summary>
        private UserSearchQuery BuildUserSearchQuery(string username, string domain)
        {
            var searchQuery = new UserSearchQuery();
            IEnumerable<string> data = username.ToList('\\');

            // Two parts: the second is the name and the first is a candidate domain. If the domain
            // argument equals that first part exactly, only that domain is kept; otherwise both
            // are kept, with the argument first. For example, parts CORP and alice with domain
            // null give Username alice and Domains {null, CORP}, while the same parts with domain
            // CORP give {CORP}.
            if (data.Count() == 2)
            {
                searchQuery.Username = data.ElementAt(1);
                searchQuery.Domains = domain.IsNotEmpty() && domain == data.First() ?
                    new string[] { domain } :
                    new string[] { domain, data.First() };
            }
            else if (data.Count() == 1)
            {
                // One part: the whole value is the name, and Domains stays null.
                searchQuery.Username = data.ElementAt(0);
            }

            return searchQuery;
        }

        /// <summary>
        /// Tries each non-empty domain in order and stops at the first account found. If none
        /// matches, it searches by name alone, which returns the first account of that name with a
        /// SID from whatever domain WMI lists. For example, Domains {null, CORP} skips null,
        /// queries CORP, and then falls back to the bare name.
        /// </summary>
        private Win32UserAccount SearchUser(UserSearchQuery searchQuery)
        {
            Win32UserAccount userAccount = null;

            if (searchQuery.Domains.IsNotEmpty())
            {
                foreach (var domain in searchQuery.Domains.Where(o => o.IsNotEmpty()))
                {
                    userAccount = SearchUserByNameAndDomain(searchQuery.Username, domain);
                    if (userAccount != null)
                    {
                        break;
                    }
                }
            }

            if (userAccount == null)
            {
                userAccount = SearchUserByNameAndDomain(searchQuery.Username, null);
            }

            return userAccount;
        }

        private Win32UserAccount SearchUserByNameAndDomain(string username, string domain)
        {
            // Guard for direct calls; Search has already rejected an empty name.
            if (username.IsEmpty())
            {
                return null;
            }

            Win32UserAccount userAccount = null;
            // Both values are escaped before being placed inside single-quoted WQL literals.
            // Without a domain, the query matches the name in any domain.
            var query = domain.IsNotEmpty() ? $"SELECT * FROM Win32_UserAccount WHERE Domain='{EscapeWql(domain)}' AND Name='{EscapeWql(username)}'" : $"SELECT * FROM Win32_UserAccount WHERE Name='{EscapeWql(username)}'";
            var msgTrying = domain.IsNotEmpty() ? $"Trying with domain '{domain}' and name '{username}' ..." : $"Trying with name '{username}' ...";
            var msgFound = domain.IsNotEmpty() ? $"Found with domain '{domain}' and name '{username}'" : $"Found with name '{username}'";
            var msgNotFound = domain.IsNotEmpty() ? $"Not found with domain '{domain}' and name '{username}'" : $"Not found with name '{username}'";

            _logger.Debug(msgTrying);

            // Query failures are logged at error level and reported as not found, so SearchUser
            // moves on to the next candidate.
            try
            {
                userAccount = SearchWin32UserAccount(query);
                if (userAccount != null)
                {
                    _logger.Debug(msgFound);
                }
                else
                {
                    _logger.Debug(msgNotFound);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(msgNotFound, ex);
            }

            return userAccount;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, because the reverse order would
        /// double the backslash just added in front of a quote. For example, it's becomes it\'s and
        /// a\b becomes a\\b, while null stays null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Queries the local root\cimv2 namespace and returns the first account with a non-empty
        /// SID, skipping entries that lack one. Returns null when no entry qualifies.
        /// </summary>
        private Win32UserAccount SearchWin32UserAccount(string query)
        {
            foreach (var mo in _managementObjectProvider.FindManagementObjects(@"\\localhost\root\cimv2", query))
            {
                var userAccount = new Win32UserAccount(mo);
                if (userAccount.SID.IsNotEmpty())
                {
                    return userAccount;
                }
            }

            return null;
        }

        /// <summary>
        /// Registry fallback keyed by username. An empty name returns null without a registry read,
        /// and any exception is logged at debug level and also yields null. TryCastAny converts the
        /// registry result to Win32UserAccount.
        /// </summary>
        public Win32UserAccount GetUserInfoFromRegistry(string username)
        {
            if (username.IsNotEmpty())
            {
                _logger.Debug($"Getting logged in user account info from registry ...");

                try
                {
                    var data = _windowsRegistry.GetUserInfo(username);
                    _logger.Debug(data != null ? $"User session data obtained from username {username}" : $"Unable to get user session data from username {username}");
                    return data.TryCastAny<Win32UserAccount>();
                }
                catch (Exception ex)
                {
                    _logger.Debug($"Failed to get user session data from username {username}", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the last logged-on SID first, and only a non-empty SID leads to a registry lookup.
        /// Failures of that lookup are logged and return null.
        /// </summary>
        public Win32UserAccount GetLastLoggedOnUserFromRegistry()
        {
            _logger.Debug($"Getting default logged in user account info from registry ...");
            var sid = GetLastLoggedOnUserSid();

            if (sid.IsNotEmpty())
            {
                _logger.Debug($"Trying to get user session data from SID ...");

                try
                {
                    var data = _windowsRegistry.GetLastLoggedOnUser(sid);
                    _logger.Debug(data != null ? $"User session data obtained from SID {sid}" : $"Unable to get user session data from SID {sid}");
                    return data.TryCastAny<Win32UserAccount>();
                }
                catch (Exception ex)
                {
                    _logger.Debug($"Failed to get user session data from SID {sid}", ex);
                }
            }

            return null;
        }

        private string GetLastLoggedOnUserSid()
        {
            try
            {
                // An empty result is logged here and stops GetLastLoggedOnUserFromRegistry before
                // its registry lookup. An exception returns null instead.
                var lastLoggedOnUserSID = _windowsRegistry.GetString(_windowsRegistry.RegistryUserLogonPath, "LastLoggedOnUserSID", string.Empty, true);
                _logger.Debug(lastLoggedOnUserSID.IsEmpty() ? "Unable to get last logged on user SID from windows registry" : $"Last logged on user SID Used obtained");
                return lastLoggedOnUserSID;
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to get last logged on user SID from windows registry", ex);
            }

            return null;
        }

        /// <summary>
        /// Prefers the owner of the explorer process in sessionId. When sessionId is null or that
        /// lookup fails, it falls back to the computer's current user from Win32_ComputerSystem,
        /// and it returns null if both fail.
        /// </summary>
        public UserAccount GetUserAccount(int? sessionId)
        {
            var userInfo = sessionId.HasValue ? GetUserAccountFromProcess(sessionId.Value) : null;
            if (userInfo == null)
            {
                userInfo = GetDefaultUserAccount();
            }

            return userInfo;
        }

        /// <summary>
        /// Returns null when the session has no explorer process or its owner cannot be read.
        /// Exceptions are logged at debug level and also give null.
        /// </summary>
        private UserAccount GetUserAccountFromProcess(int sessionId)
        {
            try
            {
                _logger.Debug(string.Format("Getting domain and username info from session ID {0} ...", sessionId));
                var processId = _processSearcher.FindExplorerProcessId(sessionId);

                var userInfo = processId.HasValue ? GetUserAccountByProcess(sessionId, processId.Value) : null;
                if (userInfo != null)
                {
                    return userInfo;
                }

                _logger.Debug(string.Format("Can not get main process for user with session ID {0}", sessionId));
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get domain and username", ex);
            }

            return null;
        }

        private UserAccount GetUserAccountByProcess(int sessionId, int processId)
        {
            // A null mo is allowed in using; the condition below then yields null without calling
            // GetOwner.
            using (var mo = _managementObjectProvider.FindManagementObject(string.Format("SELECT * FROM Win32_Process WHERE ProcessID={0}", processId)))
            {
                var info = new object[] { string.Empty, string.Empty };
                // GetOwner returns 0 on success, and the out array then holds the user name in
                // slot 0 and the domain in slot 1. Any other return code yields null.
                var userInfo = mo != null && _managementObjectProvider.GetOwner(mo, out info) == 0 ?
                    new UserAccount()
                    {
                        Username = info[0].TryTo<string>(),
                        Domain = info[1].TryTo<string>()
                    } :
                    null;

                if (userInfo != null)
                {
                    // The domain is appended to the log only when present, giving for example
                    // alice [CORP] or just alice.
                    var strDomain = userInfo.Domain.IsNotEmpty() ? $" [{userInfo.Domain}]" : string.Empty;
                    _logger.Debug(string.Format("Domain and username info for session ID {0} => {1}{2}", sessionId, userInfo.Username, strDomain));
                    return userInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the first Win32_ComputerSystem instance. ExtractUserAccount always builds an
        /// object, so the final debug message is reached only when no instance was found. A
        /// returned account can still have a null Username when WMI reports none.
        /// </summary>
        private UserAccount GetDefaultUserAccount()
        {
            try
            {
                _logger.Debug($"Getting default logged in user domain and username info ...");
                using (var mo = _managementObjectProvider.FindManagementObject(@"\\localhost\root\cimv2", "SELECT * FROM Win32_ComputerSystem"))
                {
                    var userInfo = mo != null ? ExtractUserAccount(mo) : null;
                    if (userInfo != null)
                    {
                        var strDomain = userInfo.Domain.IsNotEmpty() ? $" [{userInfo.Domain}]" : string.Empty;
                        _logger.Debug($"Default logged in user domain and username => " + userInfo.Username + strDomain);
                        return userInfo;
                    }
                }

                _logger.Debug($"Can not get main process for current logged in user");
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get domain and username", ex);
            }

            return null;
        }

        public Win32UserAccount GetUserInfo(int? sessionId)
        {
            return GetUserInfo(sessionId, null, null);
        }

        public Win32UserAccount GetUserInfo(int? sessionId, string username)
        {
            return GetUserInfo(sessionId, username, null);
        }

        /// <summary>
        /// userAccount must not be null.
        /// </summary>
        public Win32UserAccount GetUserInfo(int? sessionId, UserAccount userAccount)
        {
            return GetUserInfo(sessionId, userAccount.Username, userAccount.Domain);
        }

        /// <summary>
        /// The session-based lookup runs first. If it yields nothing, FindUserInfo runs the name,
        /// computer and registry fallbacks; sessionId is passed on there only for logging.
        /// </summary>
        public Win32UserAccount GetUserInfo(int? sessionId, string username, string domain)
        {
            var userInfo = sessionId.HasValue ? GetUserInfoFromProcess(sessionId.Value) : null;
            if (userInfo == null)
            {
                userInfo = FindUserInfo(sessionId, username, domain);
            }

            return userInfo;
        }

        /// <summary>
        /// Finds the explorer process in the session and resolves its owner to a full account
        /// record. A missing process, an unreadable owner or any exception gives null, logged at
        /// debug level.
        /// </summary>
        private Win32UserAccount GetUserInfoFromProcess(int sessionId)
        {
            try
            {
                _logger.Debug(string.Format("Getting user account info for session ID {0} ...", sessionId));
                var processId = _processSearcher.FindExplorerProcessId(sessionId);

                var userInfo = processId.HasValue ? GetUserInfoByProcess(processId.Value) : null;
                if (userInfo != null)
                {
                    return userInfo;
                }

                _logger.Debug(string.Format("Can not get main process for user with session ID {0}", sessionId));
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get domain and username", ex);
            }

            return null;
        }

        /// <summary>
        /// Gets the process owner's SID and translates it to an account name. If the translated
        /// name is empty, the account is looked up directly by SID; otherwise the name goes through
        /// Search. Exceptions from translation are caught by GetUserInfoFromProcess.
        /// </summary>
        private Win32UserAccount GetUserInfoByProcess(int processId)
        {
            string sid = GetUserSid(processId);
            if (sid.IsNotEmpty())
            {
                var username = _securityIdentifierProvider.GetUsername(sid);
                if (username.IsEmpty())
                {
                    // This query uses the searcher's default scope and takes the first match
                    // without checking its SID, unlike SearchWin32UserAccount.
                    using (var mo = _managementObjectProvider.FindManagementObject($"SELECT * FROM Win32_UserAccount WHERE SID='{ EscapeWql(sid) }'"))
                    {
                        return mo != null ?
                            new Win32UserAccount(mo) :
                            null;
                    }
                }
                else
                {
                    // NTAccount values usually have the DOMAIN\name form, which
                    // BuildUserSearchQuery turns into a domain-qualified search.
                    return Search(username);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the owner SID only when GetOwnerSid returns 0 and slot 0 holds a string.
        /// Otherwise, or on any exception, it returns null.
        /// </summary>
        private string GetUserSid(int processId)
        {
            try
            {
                using (var mo = _managementObjectProvider.FindManagementObject(string.Format("SELECT * FROM Win32_Process WHERE ProcessID={0}", processId)))
                {
                    var info = new object[] { string.Empty };
                    return mo != null && _managementObjectProvider.GetOwnerSid(mo, out info) == 0 ? info[0] as string : null;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get user SID", ex);
            }

            return null;
        }

        /// <summary>
        /// Fallback chain that stops at the first non-null result: the explicit name and domain,
        /// then the computer's current user, then registry data for username, then the last
        /// logged-on user. An exception in any step that the step does not catch itself ends the
        /// whole chain with null.
        /// </summary>
        private Win32UserAccount FindUserInfo(int? sessionId, string username, string domain)
        {
            try
            {
                var userInfo = Search(username, domain);

                userInfo = userInfo ?? GeDefaultUserInfo();
                userInfo = userInfo ?? GetUserInfoFromRegistry(username);
                userInfo = userInfo ?? GetLastLoggedOnUserFromRegistry();

                if (userInfo != null)
                {
                    _logger.Debug("Logged in user account info found");
                    var strDomain = userInfo.Domain.IsNotEmpty() ? $" [{userInfo.Domain}]" : string.Empty;
                    // A missing session is logged as -1.
                    _logger.Debug($"User account info for session {sessionId ?? -1} => {userInfo.Caption}{strDomain}");
                    return userInfo;
                }

                _logger.Debug($"Unable to get info of user account");
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get user account info", ex);
            }

            return null;
        }

        /// <summary>
        /// Takes the user name from each Win32_ComputerSystem instance, plus the domain on a domain
        /// member, and passes them to Search. The first instance that resolves wins, and instances
        /// without a user name are skipped.
        /// </summary>
        private Win32UserAccount GeDefaultUserInfo()
        {
            try
            {
                _logger.Debug($"Getting default logged in user account info ...");
                foreach (var mo in _managementObjectProvider.FindManagementObjects(@"\\localhost\root\cimv2", "SELECT * FROM Win32_ComputerSystem"))
                {
                    var userInfo = ExtractUserAccount(mo);
                    var obj = userInfo.Username.IsNotEmpty() ? Search(userInfo) : null;

                    if (obj != null)
                    {
                        return obj;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to get user account info", ex);
            }

            return null;
        }

        /// <summary>
        /// Domain is filled only when PartOfDomain is true; otherwise it is empty, and a null mo
        /// gives an empty Username and Domain. For example, a workgroup machine reporting UserName
        /// PC1\bob gives an empty Domain, so Search builds Domains {empty, PC1} and queries PC1 and
        /// then bob alone.
        /// </summary>
        private UserAccount ExtractUserAccount(ManagementBaseObject mo)
        {
            var partOfDomain = mo == null ? default(bool?) : mo["PartOfDomain"] as bool?;
            return new UserAccount()
            {
                Username = mo != null ? mo["UserName"] as string : string.Empty,
                Domain = partOfDomain.HasValue && partOfDomain.Value ? mo["Domain"] as string : string.Empty
            };
        }
    }
}
