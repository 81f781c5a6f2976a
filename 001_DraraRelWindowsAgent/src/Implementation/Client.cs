/*
 * Keeps the agent's registration state in the Windows registry and drives the cloud API calls that
 * depend on it. IsRegistered and IsReactivationNeeded read the stored client Id and registered
 * marker to choose between registering, reactivating or doing nothing, and the Set methods write
 * those values back after an API answer. Validation, registration and reactivation block on the
 * async Api calls, while the boot and login syncs run fire-and-forget and change shared agent
 * state only on a successful reply. Updates flow from GetAutoUpdateCheckAsync into
 * DownloadAndVerifyUpdateFile, which hands back a local MSI path only when the installer's SHA256
 * matches the signed checksum.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using log4net;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Api;

namespace DraraRel.WindowsAgent.Implementation
{
    internal class Client
    {
        // Private fields
        private static readonly ILog Logger;

        // Constructor
        static Client()
        {
            // Initialize logger
            try
            {
                // If the logger cannot be obtained, the static constructor throws, so every later
                // use of Client fails with a TypeInitializationException.
                Logger = LogManager.GetLogger(typeof(Client));
            }
            catch (Exception) { throw new Exception("Cannot initialize logger"); }
        }

        /// <summary>
        /// Setup counts as valid only when a network key is stored, since registration and
        /// reactivation both send it.
        /// </summary>
        public bool IsValidSetup()
        {
            return !string.IsNullOrEmpty(WindowsRegistry.NetworkKey);
        }

        /// <summary>
        /// Both conditions must hold: the Id parses as a GUID and the marker is neither empty nor
        /// "0". For example, a valid Id with marker "1" gives true, and the same Id with marker "0"
        /// gives false.
        /// </summary>
        public bool IsRegistered()
        {
            // Get current client Id and registration status
            string id = WindowsRegistry.ClientId;
            string registered = WindowsRegistry.Registered;

            // If no last Id or registered marker, not registered
            if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out Guid _))
            {
                return false;
            }

            if (string.IsNullOrEmpty(registered) || registered == "0")
            {
                return false;
            }

            // Otherwise it is registered
            return true;
        }

        /// <summary>
        /// Covers a known client that has lost its registered marker. It returns true only for a
        /// parseable GUID Id whose marker is empty or "0", as left by SetClientAsUnregistered.
        /// Without a valid Id it returns false, so reactivation is never requested without an Id to
        /// send.
        /// </summary>
        public bool IsReactivationNeeded()
        {
            // Get current client Id and registration status
            string id = WindowsRegistry.ClientId;
            string registered = WindowsRegistry.Registered;

            // If no last Id or registered marker not valid, invalid -> reactivation needed
            if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out Guid _))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(registered) && registered != "0")
            {
                return false;
            }

            // Otherwise reactivation is needed
            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the request finishes. Exceptions from the task surface
        /// wrapped in an AggregateException.
        /// </summary>
        public IsValidClientResponse IsValidRegistration()
        {
            // Is client registered into API account
            return Utils.Api.IsValidClientAsync(WindowsRegistry.ClientId).Result;
        }

        /// <summary>
        /// Blocks on the register call. HTTP 400, 404 and 422 return a failed response carrying
        /// errors, while any other web failure is thrown to the caller.
        /// </summary>
        public RegisterClientResponse StartRegistration()
        {
            // Make API registration request
            return Utils.Api.RegisterClientAsync(WindowsRegistry.NetworkKey, WindowsRegistry.Hostname, WindowsRegistry.Tags).Result;
        }

        /// <summary>
        /// Blocks on the reactivate call, sending the stored network key together with the existing
        /// client Id.
        /// </summary>
        public ReactivateClientResponse StartReactivation()
        {
            // Make API reactivation request
            return Utils.Api.ReactivateClientAsync(WindowsRegistry.NetworkKey, WindowsRegistry.ClientId).Result;
        }

        public async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync()
        {
            // Make API auto update info request
            return await Utils.Api.GetAutoUpdateCheckAsync(WindowsRegistry.ClientId, WindowsRegistry.ReleaseChannel);
        }

        /// <summary>
        /// There are three outcomes: null when no update is required, an empty string when any
        /// download or check fails, and the temp MSI path only when the hash matches.
        /// </summary>
        public async Task<string> DownloadAndVerifyUpdateFile(AutoUpdateCheckResponse updateInfo)
        {
            // Verify update info
            if (updateInfo == null || !updateInfo.IsUpdateRequired)
            {
                return null;
            }

            // Path of the verified MSI file, empty if verification fails
            string ret = string.Empty;

            // The blocking downloads and the hashing run on the thread pool. A return inside the
            // lambda only leaves the lambda, so ret stays empty on every early exit.
            await Task.Run(() =>
            {
                // Protect against PGP, download and hash errors
                try
                {
                    // Build destination path for MSI files and local paths for remote resources
                    string destinationMsiPath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".msi";
                    // The signature URL and its local path are the MSI URL and MSI path with the
                    // same suffix appended. Both files therefore share one fresh GUID name in the
                    // temp folder.
                    string remoteSignatureUrl = $"{updateInfo.Url}.sha256sum.asc";
                    string destinationSignaturePath = $"{destinationMsiPath}.sha256sum.asc";

                    // Download MSI signature file with PGP signed message
                    using (var webClient = new WebClient() { Encoding = Encoding.UTF8 })
                    {
                        Logger.Info($"Downloading checksum file '{remoteSignatureUrl}' ...");
                        webClient.DownloadFile(new Uri(remoteSignatureUrl), destinationSignaturePath);
                        Logger.Info($"Checksum file downloaded at '{destinationSignaturePath}'");
                    }

                    // Verify PGP signed message with SHA256 checksum
                    if (!File.Exists(destinationSignaturePath))
                    {
                        Logger.Info($"Can not access checksum file at '{destinationSignaturePath}'");
                        return;
                    }
                    // The signed message is verified before the installer is fetched. An empty
                    // result is treated as failed verification, and the MSI is then never
                    // downloaded.
                    string messageText = Pgp.VerifyFileAndGetMessage(destinationSignaturePath);
                    if (string.IsNullOrEmpty(messageText))
                    {
                        Logger.Info($"Invalid PGP signed message on file '{destinationSignaturePath}'");
                        return;
                    }

                    // Download MSI update file
                    using (var webClient = new WebClient() { Encoding = Encoding.UTF8 })
                    {
                        Logger.Info($"Downloading MSI update file '{updateInfo.Url}' ...");
                        webClient.DownloadFile(new Uri(updateInfo.Url), destinationMsiPath);
                        Logger.Info($"MSI update file downloaded at '{destinationMsiPath}'");
                    }

                    // Calculate MSI update file hash and verify with data in signed message
                    if (!File.Exists(destinationMsiPath))
                    {
                        Logger.Info($"Can not access MSI file at '{destinationMsiPath}'");
                        return;
                    }

                    Logger.Info($"Verifying MSI update file SHA256 checksum ...");
                    string msiHashComupted = string.Empty;

                    using (FileStream fs = new FileStream(destinationMsiPath, FileMode.Open))
                    using (BufferedStream bs = new BufferedStream(fs))
                    using (SHA256Managed sha256 = new SHA256Managed())
                    {
                        byte[] hash = sha256.ComputeHash(bs);
                        StringBuilder sb = new StringBuilder(2 * hash.Length);

                        foreach (byte b in hash)
                        {
                            // Each byte becomes two uppercase hex digits, and the whole string is
                            // lowercased afterwards, giving 64 lowercase characters for SHA256.
                            sb.AppendFormat("{0:X2}", b);
                        }
                        msiHashComupted = sb.ToString().ToLowerInvariant();
                    }

                    // The expected hash is the first space-separated token of the trimmed message,
                    // following sha256sum's "hash  filename" layout. The comparison below is exact
                    // and case-sensitive, so only a lowercase signed hash can match.
                    string msiHashFromFile = messageText.Trim().Split(' ')[0];

                    if (msiHashComupted == msiHashFromFile)
                    {
                        Logger.Info($"Update file SHA256 checksum OK");
                        ret = destinationMsiPath;
                    }
                    else
                    {
                        Logger.Info($"Update file SHA256 checksum error, expected: {msiHashFromFile}, obtained: {msiHashComupted}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed download, is logged and swallowed here, so
                    // the caller receives the empty string.
                    Logger.Error("Error while downloading and verifying update file", ex);
                }
            });

            return ret;
        }

        public void SetClientId(string id)
        {
            WindowsRegistry.ClientId = id;
        }

        public void SetClientAsRegistered()
        {
            WindowsRegistry.Registered = "1";
        }

        public void SetClientAsUnregistered()
        {
            WindowsRegistry.Registered = "0";
        }
        public void SetIgnoreVpnInterfaces(string syncValue)
        {
            WindowsRegistry.IgnoreVpnInterfacesServerValue = syncValue;
        }

        public bool GetReportingLegacyVpnValue()
        {
            // A non-empty local setting always wins, even when it does not parse, because TryParse
            // then leaves false. For example, local "True" returns true whatever the server says,
            // while an empty local value falls back to the server value, which also yields false
            // if unparsable.
            _ = bool.TryParse(WindowsRegistry.IgnoreVpnInterfacesServerValue, out bool serverSettingVpn);
            _ = bool.TryParse(WindowsRegistry.IgnoreVpnInterfaces, out bool localSettingVpn);

            if (!string.IsNullOrEmpty(WindowsRegistry.IgnoreVpnInterfaces))
            {
                return localSettingVpn;
            }

            // Fall back to the server preference
            return serverSettingVpn;
        }

        public void SendApiBootSync()
        {
            // The caller returns at once. Exceptions and unsuccessful replies only cause the
            // result to be discarded.
            _ = Task.Run(async () =>
            {
                SyncResponse sync = null;

                // Send data to API
                try
                {
                    // The VPN preference is read inside the task, so it reflects the registry at
                    // send time.
                    sync = await Utils.Api.SendApiBootSyncAsync(WindowsRegistry.ClientId, WindowsRegistry.Hostname, WindowsAgent.Gdpr, GetReportingLegacyVpnValue());
                }
                catch (Exception) { }

                // If it was not a success discard result
                if (sync == null || !sync.Success)
                {
                    return;
                }

                // Set GDPR
                WindowsAgent.Gdpr = sync.Gdpr;
                // The server's VPN preference is stored for GetReportingLegacyVpnValue, which uses
                // it only while no local setting exists. The GDPR flag set just above also gates
                // later login syncs.
                SetIgnoreVpnInterfaces(sync.LegacyVPN);
            });
        }

        /// <summary>
        /// The GDPR check runs on the calling thread before any task starts, so no login data is
        /// sent while the flag is set.
        /// </summary>
        public void SendApiLoginSync(int? pid)
        {
            // Send data to API only if customer did not request GDPR anonymization
            if (WindowsAgent.Gdpr)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                SyncResponse sync = null;

                // Send data to API
                try
                {
                    // The pid is passed on so the Api layer can look up the user who owns that
                    // process.
                    sync = await Utils.Api.SendApiLoginSyncAsync(WindowsRegistry.ClientId, pid);
                }
                catch (Exception) { }

                // If it was not a success discard result
                if (sync == null || !sync.Success)
                {
                    return;
                }

                // Store login user Id
                WindowsAgent.SetUserRemoteId(sync.UserId);
            });
        }
    }
}
