/*
 * Resolves the user of the current or a given session into a Win32UserAccount that carries a SID.
 * Win32Api first supplies the session's user name and domain; the account is then sought among WMI
 * Win32_UserAccount instances and, only if that yields nothing, in the registry's logon session
 * data. Each stage catches and logs its own exceptions and returns null, so callers see null both
 * when nothing is found and when a lookup fails. The injected services are only read after
 * construction.
 */
using log4net;
using System;
using System.Linq;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class UserAccountProvider : IUserAccountProvider
    {
        #region Private fields
        private readonly ILog _logger;

        private readonly IWin32Api _win32Api;

        private readonly IManagementObjectProvider _managementObjectProvider;

        private readonly IWindowsRegistry _windowsRegistry;
        #endregion

        #region Constructors
        /// <summary>
        /// Dependencies are stored as given, without null checks.
        /// </summary>
        public UserAccountProvider(ILog logger, IWin32Api win32Api, IManagementObjectProvider managementObjectProvider, IWindowsRegistry windowsRegistry)
        {
            _logger = logger;
            _win32Api = win32Api;
            _managementObjectProvider = managementObjectProvider;
            _windowsRegistry = windowsRegistry;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Uses the session Win32Api picks, the active or connected one with the latest input, and
        /// returns null when no named user is found there.
        /// </summary>
        public Win32UserAccount GetUserInfo()
        {
            _logger.Debug("Getting current user account info");
            try
            {
                var userAccount = _win32Api.GetUserAccount();
                // A null account or an empty user name fails the test, since comparing the
                // nullable result with true folds null into false.
                if (userAccount?.Username.IsNotEmpty() == true)
                {
                    _logger.Debug($"Found current user account info => Username {userAccount.Username} and Domain {userAccount.Domain}");
                    return GetUserInfo(userAccount);
                }

                _logger.Debug("Not found current user account info");
            }
            catch (Exception e)
            {
                _logger.Error("Failed to get current user account info", e);
            }

            return null;
        }

        public Win32UserAccount GetUserInfo(int sessionId)
        {
            _logger.Debug($"Getting user account info by session {sessionId}");

            try
            {
                var userAccount = _win32Api.GetUserAccount(sessionId);
                if (userAccount?.Username.IsNotEmpty() == true)
                {
                    // Domain ?? "" affects only the log text.
                    _logger.Debug($"Found user account info by session {sessionId} => Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");
                    return GetUserInfo(userAccount);
                }

                _logger.Debug($"Not found user account info by session {sessionId}");
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get user account info by session {sessionId}", e);
            }

            return null;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Falls back to the registry whenever the WMI scan returns null, whether it found nothing
        /// or threw.
        /// </summary>
        private Win32UserAccount GetUserInfo(UserAccount userAccount) => GetUserInfoFromWmi(userAccount) ?? GetUserInfoFromRegistry(userAccount);

        private Win32UserAccount GetUserInfoFromWmi(UserAccount userAccount)
        {
            _logger.Debug($"Getting user account info from WMI by account => Username {userAccount.Username} and Domain {userAccount.Domain}");

            try
            {
                // Every Win32_UserAccount instance is loaded and checked in turn, and the first
                // match wins.
                foreach (var mo in _managementObjectProvider.GetManagementObjects("Win32_UserAccount"))
                {
                    var win32UserAccount = new Win32UserAccount(mo);
                    // Names compare case-insensitively, so Alice matches alice, and an account
                    // without a SID is skipped; a null Name or Domain throws on ToLower, which the
                    // catch turns into null and so into the registry fallback.
                    if (win32UserAccount.SID.IsNotEmpty() && win32UserAccount.Name.ToLower() == userAccount.Username.ToLower())
                    {
                        // An empty requested domain accepts the first same-named account from any
                        // domain.
                        if (userAccount.Domain.IsEmpty() || win32UserAccount.Domain.ToLower() == userAccount.Domain.ToLower())
                        {
                            _logger.Debug($"Found user account info from WMI by account => Caption {win32UserAccount.Caption} and SID {win32UserAccount.SID}");
                            return win32UserAccount;
                        }
                    }
                }

                _logger.Debug($"Not found user account info from WMI by account => Username {userAccount.Username} and Domain {userAccount.Domain}");
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get user account info from WMI by account => Username {userAccount.Username} and Domain {userAccount.Domain}", e);
            }

            return null;
        }

        private Win32UserAccount GetUserInfoFromRegistry(UserAccount userAccount)
        {
            _logger.Debug($"Getting user account info from registry by account => Session {userAccount.SessionId} and Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");

            try
            {
                var win32UserAccount = _windowsRegistry.GetUserInfo(userAccount);
                // The registry lookup returns an object even when nothing was found, so an empty
                // SID is what marks a miss.
                if (win32UserAccount?.SID.IsNotEmpty() == true)
                {
                    _logger.Debug($"Found user account info from registry by account => Caption {win32UserAccount.Caption} and SID {win32UserAccount.SID}");
                    return win32UserAccount;
                }

                _logger.Debug($"Not found user account info from registry by account => Session {userAccount.SessionId} and Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get user account info from registry by account => Session {userAccount.SessionId} and Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}", e);
            }

            return null;
        }
        #endregion
    }
}
