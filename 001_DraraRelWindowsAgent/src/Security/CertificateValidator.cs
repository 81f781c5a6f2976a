using DraraRel.WindowsAgent.Configurations;
using log4net;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Unity;

namespace DraraRel.WindowsAgent.Security
{
    /// <summary>
    /// Checks the Authenticode signer of an update installer before it is run.
    /// </summary>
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
        /// Returns true only if the signer subject appears in CertificateIssuer and its chain
        /// validates. An unsigned file or any error gives false.
        /// </summary>
        public bool Verify(string filePath)
        {
            var result = false;
            try
            {
                _logger.Info("Verifying installer certificate ...");

                // Throws for an unsigned file. The catch below turns that into false.
                var cert = X509Certificate.CreateFromSignedFile(filePath);
                // The subject check runs first, so chain building is skipped for an unknown
                // signer.
                result = _configuration.CertificateIssuer.Contains(cert.Subject) &&
                    new X509Certificate2(cert).Verify();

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
    }
}
