/*
 * Keeps two X509 certificates in one shared instance: one imported from a base64 PFX embedded in
 * the code, and one from a base64 string the caller passes. Callers get the instance through
 * Instance(), run the matching load or create method, then read the certificate through its
 * getter, which returns null until that method succeeds.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using NLog;
using System.Security.Cryptography;

namespace DrareDor.SubSpace
{
    public class CertificateManager
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private X509Certificate2 _subspaceCertificate = null;
        private static CertificateManager _certificateManager;
        private X509Certificate2 _appCertificate = null;

        public X509Certificate2 GetSubspaceCertificate()
        {
            return _subspaceCertificate;
        }
        
        public X509Certificate2 GetAppCertificate()
        {
            return _appCertificate;
        }

        private void SetCertificate(X509Certificate2 certificate)
        {
            _subspaceCertificate = certificate;
        }

        protected CertificateManager()
        {
            // Avoid creation of this class 
        }

        public static CertificateManager Instance()
        {
            if (_certificateManager == null)
                _certificateManager = new CertificateManager();
            return _certificateManager;
        }

        public bool LoadSubspaceCertificate()
        {
            var buff = Convert.FromBase64String("<SUBSPACE_CERTIFICATE_PFX_BASE64>");
            // The PFX is opened with a single-space password, and its key is kept in the machine
            // key set.
            var certificate = new X509Certificate2(buff, " ", X509KeyStorageFlags.MachineKeySet);
            SetCertificate(certificate);
            // A bad string or a failed import throws here instead of returning false.
            return true;
        }

        public bool CreateAppCertificate(string certificate)
        {
            bool bStatus = false;
            try {
                var buff = Convert.FromBase64String(certificate);
                _appCertificate = new X509Certificate2(buff, " ", X509KeyStorageFlags.MachineKeySet);
                bStatus = true;
            }
            catch (Exception e)
            {
                // Invalid base64 or an unreadable PFX is logged and returns false, leaving any
                // earlier app certificate in place.
                string sLogMessage = "Exception in CreateAppCertificate " + e.Message;
                _logger.Error(sLogMessage);
            }
            return bStatus;
        }


        // Destructor
        ~CertificateManager()
        {
            _subspaceCertificate?.Dispose();
            _appCertificate?.Dispose();
        }
    }
}
