/*
 * Holds the process's two X.509 certificates in one lazily created instance. The subspace
 * certificate comes from an embedded base64 PFX. The app certificate is either loaded from a
 * base64 PFX string or generated as a self-signed RSA certificate. CreateAppCertificate returns
 * the new certificate exported as base64 PFX, which App saves in the config and later passes back
 * into LoadAppCertificate. Every import and export here uses the same single-space password, so a
 * string produced by CreateAppCertificate can be read by LoadAppCertificate and
 * HasCertificateExpired.
 */
using NLog;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DrareDor.Config
{
    public class CertificateManager
    {
        #region Public Methods

        public X509Certificate2? GetSubspaceCertificate()
        {
            return _subspaceCertificate;
        }

        public X509Certificate2? GetAppCertificate()
        {
            return _appCertificate;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// set the subspace certificate
        /// </summary>
        /// <param name="certificate"></param>
        private void SetCertificate(X509Certificate2? certificate)
        {
            _subspaceCertificate = certificate;
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~CertificateManager()
        {
            // Runs only when the instance is collected; the static reference held by Instance
            // keeps the shared object alive for the life of the process.
            _subspaceCertificate?.Dispose();
            _appCertificate?.Dispose();
        }

        #endregion Private Methods

        private X509Certificate2? _subspaceCertificate;
        private X509Certificate2? _appCertificate;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private static CertificateManager? _certificateManager;
        private readonly string _subjectName = "CN=SubspaceLauncherApp";

        /// <summary>
        /// Protected, so instances come from Instance or from a subclass.
        /// </summary>
        protected CertificateManager()
        {
        }

        /// <summary>
        /// Creates the instance on first call and returns the same object afterwards.
        /// App.Initialize and InstallHelper.CreateAppCertificate therefore reach one object, and a
        /// certificate created through one is visible through the other.
        /// </summary>
        public static CertificateManager Instance()
        {
            if (_certificateManager == null)
            {
                _certificateManager = new CertificateManager();
            }

            return _certificateManager;
        }

        /// <summary>
        /// Load the subspace certificate
        /// </summary>
        /// <returns></returns>
        public bool LoadSubspaceCertificate()
        {
            // Has no try, so a failed import throws to the caller; once the import succeeds the
            // method returns true.
            var certificate = new X509Certificate2(Convert.FromBase64String("<SUBSPACE_CERTIFICATE_PFX_BASE64>"), " ");
            SetCertificate(certificate);
            return true;
        }

        /// <summary>
        /// Load app certificate and check if it is valid, return false if not.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public bool LoadAppCertificate(string certificate)
        {
            try
            {
                // MachineKeySet keeps the private key in the machine key store rather than the
                // user profile.
                var cert = new X509Certificate2(Convert.FromBase64String(certificate), " ", X509KeyStorageFlags.MachineKeySet);
                // Expiry is compared with local time. An expired certificate is disposed and not
                // stored, which leaves any earlier app certificate in place.
                if (cert == null || cert.NotAfter <= DateTime.Now)
                {
                    var message = $"LoadAppCertificate certificate is null or has expired {cert?.NotAfter}";
                    _logger.Warn(message);
                    cert?.Dispose();
                    return false;
                }
                var info = $"LoadAppCertificate certificate is available and valid";
                _logger.Info(info);
                _appCertificate = cert;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in LoadAppCertificate");
                return false;
            }
        }

        /// <summary>
        /// Create self signed cert
        /// </summary>
        /// <returns></returns>
        private X509Certificate2? CreateSelfSignedCertificate()
        {
            try
            {
                // Generates a 2048-bit RSA key, signed with SHA-256 and PKCS#1 v1.5 padding.
                var rsa = RSA.Create(2048);

                var req = new CertificateRequest(
                    _subjectName,
                     rsa,
                     HashAlgorithmName.SHA256,
                     RSASignaturePadding.Pkcs1);

                var notBefore = DateTimeOffset.Now;
                var notAfter = DateTimeOffset.Now;
               
                // Validity starts now and ends two years later. After that point
                // HasCertificateExpired reports true and App generates a replacement.
                return req.CreateSelfSigned(notBefore, notAfter.AddYears(2));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in CreateSelfSignedCertificate");
                return null;
            }
        }

        /// <summary>
        /// Create app certificate
        /// </summary>
        public string CreateAppCertificate()
        {
            var encodedCertificate = string.Empty;
            // Overwrites the stored app certificate even when creation fails; it then becomes null
            // and an empty string is returned.
            _appCertificate = CreateSelfSignedCertificate();
            if (_appCertificate != null)
            {
                // The PFX export includes the private key under the single-space password that
                // LoadAppCertificate uses to read it back.
                encodedCertificate = Convert.ToBase64String(_appCertificate.Export(X509ContentType.Pfx, " "));
                _logger.Trace($"Created app certificate");
            }
            return encodedCertificate;
        }

        /// <summary>
        /// Check if the certificate has expired
        /// </summary>
        /// <returns></returns>
        public static bool HasCertificateExpired(string certificate)
        {
            // Unlike LoadAppCertificate this has no try, so malformed base64 or PFX data throws to
            // the caller.
            var cert = new X509Certificate2(Convert.FromBase64String(certificate), " ");
            if (cert == null || cert.NotAfter <= DateTime.Now)
            {
                return true;
            }
            return false;
        }
    }
}
