/*
 * Connects the registry-stored agent state to the API agent. It reads ClientId, NetworkKey, Tags,
 * Hostname and the VPN flags from the registry, calls ApiAgent, and writes back what the server
 * returns. Registration state is computed from the registry on every read, not cached. Update and
 * diagnostics files go through the same chain: download a PGP-signed checksum file, verify its
 * signature, download the payload into the temp folder, and compare SHA256 hashes. The sync
 * methods return nullable values, where null means the call failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Security;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Clients
{
    public class Client : IClient
    {
        private readonly ILog _logger;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IFileManager _fileManager;
        private readonly IApiAgent _apiAgent;
        private readonly IPgpEncryptor _pgpEncryptor;
        private readonly IManagementInstrumentation _managementInstrumentation;

        public Client(
            ILog logger,
            IWindowsRegistry windowsRegistry,
            IFileManager fileManager,
            IApiAgent apiAgent,
            IPgpEncryptor pgpEncryptor,
            IManagementInstrumentation managementInstrumentation,
            IFailOpenManager failOpenManager
        )
        {
            _logger = logger;
            _windowsRegistry = windowsRegistry;
            _fileManager = fileManager;
            _apiAgent = apiAgent;
            _pgpEncryptor = pgpEncryptor;
            _managementInstrumentation = managementInstrumentation;

            // Gives the fail-open manager a back-reference to this instance; the manager itself is
            // not kept in a field.
            failOpenManager.Client = this;
        }

        /// <summary>
        /// The setup counts as valid as soon as a non-empty NetworkKey exists in the registry.
        /// </summary>
        public bool IsValidSetup => _windowsRegistry.GetKeyValue("NetworkKey", false).IsNotEmpty();

        /// <summary>
        /// True only when ClientId is a GUID and Registered holds a value other than NotRegistered.
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                if (!IsClientValid)
                {
                    return false;
                }
                string isRegistered = _windowsRegistry.GetKeyValue("Registered", false);

                if (isRegistered.IsEmpty() || isRegistered == ClientRegistrationState.NotRegistered)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// True only when ClientId is a GUID but Registered is empty or NotRegistered. With an
        /// invalid ClientId, both this and IsRegistered are false, which leads the registrator to a
        /// full registration.
        /// </summary>
        public bool IsReactivationNeeded
        {
            get
            {
                if (!IsClientValid)
                {
                    return false;
                }
                string isRegistered = _windowsRegistry.GetKeyValue("Registered", false);
            
                if (isRegistered.IsNotEmpty() && isRegistered != ClientRegistrationState.NotRegistered)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsClientValid
        {
            get
            {
                string clientId = _windowsRegistry.GetKeyValue("ClientId", false);
                // Both checks must pass. An empty string and a non-GUID value such as "abc" both
                // give false.
                return clientId.IsNotEmpty() && Guid.TryParse(clientId, out _);
            }
        }

        public string ClientId => _windowsRegistry.GetKeyValue("ClientId", false);

        public async Task<ValidateClientResponse> ValidateRegistrationAsync()
        {
            var clientId = _windowsRegistry.GetKeyValue("ClientId", false);
            return await _apiAgent.ValidateClientAsync(clientId);
        }

        public async Task<RegisterClientResponse> RegisterAsync(string machineId)
        {
            var networkKey = _windowsRegistry.GetKeyValue("NetworkKey", false);
            var tags = _windowsRegistry.GetKeyValue("Tags", false);
            var osCaption = _managementInstrumentation.GetOsCaption();
            return await _apiAgent.RegisterClientAsync(machineId, networkKey, tags, osCaption);
        }

        public async Task<ReactivateClientResponse> ReactivateAsync()
        {
            var networkKey = _windowsRegistry.GetKeyValue("NetworkKey", false);
            var clientId = _windowsRegistry.GetKeyValue("ClientId", false);
            return await _apiAgent.ReactivateClientAsync(networkKey, clientId);
        }

        public async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync()
        {
            string clientId = _windowsRegistry.GetKeyValue("ClientId", false);
            return await _apiAgent.GetAutoUpdateCheckAsync(clientId);
        }

        /// <summary>
        /// Returns null when there is no update to apply, an empty string on any failure, and the
        /// temp .msi path once the checksum matches.
        /// </summary>
        public async Task<string> DownloadAndVerifyUpdateFileAsync(AutoUpdateCheckResponse updateInfo)
        {
            if (updateInfo == null || !updateInfo.IsUpdateRequired)
            {
                return null;
            }

            string result = string.Empty;

            try
            {
                // A fresh GUID file name keeps concurrent or repeated downloads from colliding in
                // the temp folder.
                string filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.msi");

                // The checksum file sits beside the payload: a URL ending in /a.msi is checked
                // against /a.msi.sha256sum.asc.
                string checksumFileUrl = updateInfo.Url + ".sha256sum.asc";
                var checksumFilePath = filePath + ".sha256sum.asc";

                if (!await DownloadChecksumFile(checksumFileUrl, checksumFilePath))
                {
                    return result;
                }

                var pgpMessage = await _pgpEncryptor.VerifyFileAndGetMessage(checksumFilePath);

                // The signed checksum file is removed from temp once read; the diagnostics path
                // keeps it.
                if (await _fileManager.ExistsAsync(checksumFilePath))
                {
                    await _fileManager.DeleteFileAsync(checksumFilePath);
                }

                if (pgpMessage.IsEmpty())
                {
                    _logger.Info("Invalid PGP signed message on file '" + checksumFilePath + "'");
                    return result;
                }

                if (!await DownloadFile(updateInfo.Url, filePath))
                {
                    return result;
                }

                // The expected hash is the first space-separated token of the signed message, so a
                // message like "<hash>  a.msi" yields "<hash>".
                var isFileDownloadVerified = await VerifyChecksum(filePath, pgpMessage.Trim().Split(' ').First());
                result = isFileDownloadVerified ? filePath : result;
            }
            catch (Exception e)
            {
                _logger.Error("Error while downloading and verifying update file", e);
            }

            return result;
        }

        public async Task<string> DownloadAndVerifyDiagnosticsFileAsync(string url, string fileName)
        {
            string result = string.Empty;

            try
            {
                // fileName is used as given, so the temp and destination files share the same
                // name.
                string filePath = Path.Combine(Path.GetTempPath(), fileName);

                result = await DownloadAndVerifyFileAsync(url, filePath);

                // The verified temp file is copied into the application folder and then removed
                // from temp. The returned path is the copy's.
                if (result.IsNotEmpty())
                {
                    var workingPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    string destFilePath = Path.Combine(workingPath, fileName);
                    
                    await _fileManager.CopyAsync(result, destFilePath);

                    if (await _fileManager.ExistsAsync(result))
                    {
                        await _fileManager.DeleteFileAsync(result);
                    }

                    result = destFilePath;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while downloading and verifying diagnostics file", e);
            }

            return result;
        }

        /// <summary>
        /// Runs the same checksum, signature, download and hash chain as the update path. It
        /// returns filePath on success and an empty string at the first failed step.
        /// </summary>
        private async Task<string> DownloadAndVerifyFileAsync(string url, string filePath)
        {
            string result = string.Empty;

            string checksumFileUrl = url + ".sha256sum.asc";
            var checksumFilePath = filePath + ".sha256sum.asc";

            if (!await DownloadChecksumFile(checksumFileUrl, checksumFilePath))
            {
                return result;
            }

            var pgpMessage = await _pgpEncryptor.VerifyFileAndGetMessage(checksumFilePath);

            if (pgpMessage.IsEmpty())
            {
                _logger.Info("Invalid PGP signed message on file '" + checksumFilePath + "'");
                return result;
            }

            if (!await DownloadFile(url, filePath))
            {
                return result;
            }

            var isFileDownloadVerified = await VerifyChecksum(filePath, pgpMessage.Trim().Split(' ').First());
            return isFileDownloadVerified ? filePath : result;
        }

        private async Task<bool> DownloadChecksumFile(string fileUrl, string filePath)
        {
            _logger.Info($"Downloading checksum file from '{fileUrl}' ...");
            // The result of DownloadAsync is not inspected; success is judged afterwards by
            // whether the file exists.
            await _fileManager.DownloadAsync(fileUrl, filePath);
            _logger.Info($"Checksum file downloaded at '{filePath}'");

            if (!await _fileManager.ExistsAsync(filePath))
            {
                _logger.Info($"Can not access checksum file at '{filePath}'");
                return false;
            }

            return true;
        }

        private async Task<bool> DownloadFile(string fileUrl, string filePath)
        {
            _logger.Info($"Downloading file '{filePath}' from '{fileUrl}' ...");
            // As with the checksum file, only the file's existence afterwards decides success.
            await _fileManager.DownloadAsync(fileUrl, filePath);
            _logger.Info($"File downloaded at '{filePath}'");

            if (!await _fileManager.ExistsAsync(filePath))
            {
                _logger.Info($"Can not access downloaded file at '{filePath}'");
                return false;
            }

            return true;
        }

        private async Task<bool> VerifyChecksum(string filePath, string pgpMessage)
        {
            _logger.Info($"Verifying file '{filePath}' SHA256 checksum ...");

            string fileHashChecksum = await _fileManager.ChecksumAsync(filePath);
            // The caller already passes a single token, so trimming and splitting again leaves it
            // unchanged.
            string originalHashChecksum = pgpMessage.Trim().Split(' ').First();

            // This is an exact, case-sensitive string comparison, so ChecksumAsync must produce
            // the hash in the same text form as the signed file.
            bool downloadIsOk = fileHashChecksum == originalHashChecksum;

            if (downloadIsOk)
            {
                _logger.Info("File SHA256 checksum OK");
            }
            else
            {
                _logger.Info($"File SHA256 checksum error, expected: {originalHashChecksum}, obtained: {fileHashChecksum}");
            }

            return downloadIsOk;
        }


        /// <summary>
        /// Returns the server's GDPR flag when the sync succeeds, or null when there is no response
        /// or the server reports failure.
        /// </summary>
        public async Task<bool?> SendApiBootSync(bool gdpr, string machineId)
        {
            string clientId = _windowsRegistry.GetKeyValue("ClientId", false);
            var hostname = _windowsRegistry.GetKeyValue("Hostname", false);
            var reportingLegacyVpn = GetReportingLegacyVpnValue();
            var osCaption = _managementInstrumentation.GetOsCaption();

            var response = await _apiAgent.SendApiBootSyncAsync(clientId, hostname, gdpr, reportingLegacyVpn, machineId, osCaption);

            if (response == null || !response.Success)
            {
                return null;
            }

            if (response.LegacyVPN.IsNotEmpty())
            {
                // Stores the server's legacy VPN value, which GetReportingLegacyVpnValue reads on
                // the next boot sync.
                _windowsRegistry.SetKeyValue("IgnoreVpnInterfacesServerValue", response.LegacyVPN);
            }

            return response.Gdpr;
        }

        private bool GetReportingLegacyVpnValue()
        {
            // The server-provided value is the fallback. A non-empty local IgnoreVpnInterfaces
            // value takes precedence.
            var reportingLegacyVpnServer = _windowsRegistry.GetKeyValue("IgnoreVpnInterfacesServerValue", false).TryTo<bool>();
            var reportingLegacyVpnWeb = _windowsRegistry.GetKeyValue("IgnoreVpnInterfaces", false);

            if (reportingLegacyVpnWeb.IsNotEmpty())
            {
                return reportingLegacyVpnWeb.TryTo<bool>();
            }

            return reportingLegacyVpnServer;
        }

        public async Task<int?> SendApiLoginSync(Win32UserAccount userInfo)
        {
            string clientId = _windowsRegistry.GetKeyValue("ClientId", false);

            // A null userInfo skips the API call entirely, so response stays null and the method
            // returns null.
            SyncResponse response = userInfo != null ? await _apiAgent.SendApiLoginSyncAsync(clientId, userInfo) : null;

            if (userInfo == null)
            {
                _logger.Info("Unable to send login sync data to API because no user info");
            }

            // UserId is returned only when the sync succeeded.
            return response == null || !response.Success ? null : response.UserId;
        }
    }
}
