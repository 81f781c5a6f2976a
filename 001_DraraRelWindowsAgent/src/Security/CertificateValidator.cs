/*
 * Decides whether a signed file, such as an installer, can be trusted. Verify reads the
 * Authenticode signer certificate from the file and requires its subject to be in the configured
 * CertificateIssuer. It then validates the certificate chain through X509Certificate2 and finally
 * asks WinVerifyTrust whether the file's content still matches its signature. The checks are
 * joined with && so they run in that order and stop at the first failure; any exception is logged
 * and yields false.
 */
using DraraRel.WindowsAgent.Configurations;
using log4net;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Unity;

namespace DraraRel.WindowsAgent.Security
{
    public class CertificateValidator : ICertificateValidator
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;

        public CertificateValidator([Dependency]ILog logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Action id handed to WinVerifyTrust to select its generic Authenticode verification.
        /// </summary>
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Declared as classes with sequential layout so the fields marshal in exactly this order;
        /// reordering or removing a field breaks the native call. StructSize is filled from
        /// Marshal.SizeOf when an instance is created.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice = 2; // WTD_UI_NONE
            public int RevocationChecks; // WTD_REVOKE_NONE: X509Certificate2.Verify checks revocation
            public int UnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr FileInfo;
            public int StateAction; // WTD_STATEACTION_IGNORE
            public IntPtr StateData;
            public string UrlReference;
            public int ProvFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// LPStruct sends the Guid to native code as a pointer, and passing WinTrustData, a class,
        /// sends a pointer to its marshaled copy.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// Returns true only if the signer subject appears in CertificateIssuer, its chain
        /// validates and the file is the one that was signed (its digest is the signature's). An
        /// unsigned file or any error gives false.
        /// </summary>
        public bool Verify(string filePath)
        {
            var result = false;
            try
            {
                _logger.Info("Verifying installer certificate ...");

                // Throws when the file carries no signature, which the catch below turns into a
                // false result.
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                result = _configuration.CertificateIssuer.Contains(cert.Subject) &&
                    new X509Certificate2(cert).Verify() &&
                    IsFileTrusted(filePath);

                if (result == true)
                {
                    _logger.Info("Installer certificate verified");
                }
                else
                {
                    _logger.Error("Installer certificate invalid");
                }
            }
            catch (Exception error)
            {
                _logger.Error("Failed to verify installer certificate", error);
            }

            return result;
        }

        private static bool IsFileTrusted(string filePath)
        {
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(new WinTrustFileInfo { FilePath = filePath }, fileInfo, false);
                // Only a status of 0 counts as trusted; every other returned value gives false.
                return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, new WinTrustData { FileInfo = fileInfo }) == 0;
            }
            finally
            {
                // DestroyStructure releases the unmanaged copy of FilePath that StructureToPtr
                // made, so it has to run before FreeHGlobal releases the block holding that
                // pointer.
                Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }
}
