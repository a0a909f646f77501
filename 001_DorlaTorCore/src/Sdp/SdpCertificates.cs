using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorlaTor.Core.Sdp
{
    public class SdpCertificates
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One SslTool instance is shared by every SdpCertificates instance.
        /// </summary>
        private static readonly SslTool _sslTool = new SslTool();
        private readonly ConfigurationManager _configurationManager;

        public SdpCertificates(string workingDirectory, ConfigurationManager configurationManager)
        {
            // Creates the directory if it is missing and does nothing if it exists. It must exist
            // before the protection checks below touch files in it.
            Directory.CreateDirectory(workingDirectory);

            WorkingDirectory = workingDirectory;

            _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));

            // Runs before any read of the private key or P12 through StringProtection.
            StringProtection.EnsureProtectedText(PrivateKeyFilePath);
            StringProtection.EnsureProtectedBytes(ClientP12FilePath);
        }

        /// <summary>
        /// Path to the Working Directory
        /// </summary>
        private string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets the private key file path.
        /// </summary>
        /// <value>
        /// The private key file path.
        /// </value>
        public string PrivateKeyFilePath => Path.Combine(WorkingDirectory, "PrivateKey.txt");

        /// <summary>
        /// Gets the root file CRT path.
        /// </summary>
        /// <value>
        /// The root file CRT path.
        /// </value>
        public string RootCrtFilePath => Path.Combine(WorkingDirectory, "Root.crt");

        /// <summary>
        /// Gets the client file CRT path.
        /// </summary>
        /// <value>
        /// The client file CRT path.
        /// </value>
        public string ClientCrtFilePath => Path.Combine(WorkingDirectory, "Client.crt");

        /// <summary>
        /// Gets the client P12 file path.
        /// </summary>
        /// <value>
        /// The client P12 file path.
        /// </value>
        private string ClientP12FilePath => Path.Combine(WorkingDirectory, "Client.pfx");

        /// <summary>
        /// Gets or sets the collection of root X509 certificates from the CRT file.
        /// </summary>
        private X509Certificate2Collection RootCertificates { get; set; }

        /// <summary>
        /// Gets or sets the collection containing the client X509 certificate and its corresponding private key.
        /// </summary>
        public X509Certificate2Collection ClientCertificates { get; set; }

        /// <summary>
        /// Gets the root certificate thumbprints.
        /// </summary>
        public IReadOnlyCollection<string> RootThumbprints { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Gets the client P12 file pass.
        /// </summary>
        /// <value>
        /// The client P12 file pass.
        /// </value>
        private string ClientP12FilePass { get; } = "<client-p12-password>";

        /// <summary>
        /// Formats the certificate.
        /// </summary>
        /// <param name="certBytes">The cert bytes.</param>
        /// <returns>Formatted Certificate including Footers.</returns>
        private string FormatCertificate(byte[] certBytes)
        {
            var base64Cert = Convert.ToBase64String(certBytes);
            var sb = new StringBuilder();

            // PEM body in 64-character lines. A 1000-byte certificate gives 1336 Base64
            // characters: 20 full lines plus one of 56.
            for (var i = 0; i < base64Cert.Length; i += 64)
                sb.AppendLine(base64Cert.Substring(i, Math.Min(64, base64Cert.Length - i)));

            // AppendLine already ended the last body line, so the footer follows directly.
            return $"-----BEGIN CERTIFICATE-----\r\n{sb}-----END CERTIFICATE-----";
        }

        /// <summary>
        /// Exports the client certificate.
        /// </summary>
        /// <returns>Unencrypted Client Certificate as a string.</returns>
        public string ExportClientCertificate()
        {
            return File.ReadAllText(ClientCrtFilePath);
        }

        /// <summary>
        /// Exports the root certificate.
        /// </summary>
        /// <returns>Unencrypted Root Certificate as a string.</returns>
        public string ExportRootCertificate()
        {
            return File.ReadAllText(RootCrtFilePath);
        }

        /// <summary>
        /// Exports the client private key.
        /// </summary>
        /// <returns>Unencrypted Client Private Key as a string.</returns>
        public string ExportPrivateKey()
        {
            return StringProtection.ReadAllText(PrivateKeyFilePath);
        }

        /// <summary>
        /// Sends the request to register the certificate based on the CSR.
        /// </summary>
        /// <param name="certSubjOpts">The certificate subject options.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="reportYarkonEvent">The action used to report Yarkon event failure, if there's one.</param>
        /// <returns>The device Id</returns>
        public string GenerateAndLoadCertificates(CertificateSubjectOptions certSubjOpts, string accessToken, Action<ReportingEvent> reportYarkonEvent, ActivationData activationData = null, bool tenantTokenBased = false)
        {
            DeviceCertificateInfo deviceCertInfo = null;
            try
            {
                reportYarkonEvent(ReportingEvent.BuildRegisterEvent("device|register", tenantTokenBased));
                // Runs before the CSR is built. It deletes every file in the working directory,
                // including the private key, P12 and Root.crt, and clears ClientCertificates. If a
                // later step fails, CertificateExists stays false.
                CleanCertFolder();
                var requestData = _sslTool.CreateCertificateRequest(PrivateKeyFilePath, certSubjOpts);
                deviceCertInfo = RegisterCertificate(requestData, accessToken, activationData);

                var userId = deviceCertInfo.Device?.UserId;
                // The identity's user id is changed only when the response carries a non-empty
                // one.
                if (!string.IsNullOrEmpty(userId))
                {
                    var type = tenantTokenBased ? "tenant registration" : "device registration";
                    _logger.Info("phase[3/3 of identity] - setting user id - " + type + ": " + userId);
                    _configurationManager.Identity.setUserId(userId);
                }

                // A bad Base64 string throws FormatException here. A string that decodes but is
                // not a certificate fails in the parse below, before anything is written to
                // Client.crt.
                byte[] certBytes = Convert.FromBase64String(deviceCertInfo.Certification.Base64_ClientCertificate);
                try
                {
                    // Create an X509Certificate2 object from the bytes
                    var certificate = new X509Certificate2(certBytes);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("The provided string is not a valid Base64-encoded certificate.", e);
                }

                // Write the certificate bytes to a file
                File.WriteAllBytes(ClientCrtFilePath, certBytes);

                // Must follow the Client.crt write, because the export is given that path.
                // LoadDeviceCertificates then reads the P12 produced here.
                _sslTool.Export(PrivateKeyFilePath, ClientP12FilePath, ClientCrtFilePath, ClientP12FilePass);

                // Root.crt is written before the store add. LoadDeviceCertificates therefore takes
                // the file branch even when the LocalMachine Root store rejects the certificate,
                // which only logs a warning and returns false.
                AddCertToRootCertStore(deviceCertInfo.Certification.Base64_RootCertificate);
                LoadDeviceCertificates();

                reportYarkonEvent(ReportingEvent.BuildRegisterEvent("device|register_success", tenantTokenBased));
            }
            catch (Exception ex)
            {
                // Every step from the first event onward reports a failure event and then rethrows
                // the original exception unchanged.
                reportYarkonEvent(ReportingEvent.BuildRegisterEvent("device|register_failed", tenantTokenBased).WithException(ex));
                throw;
            }

            // Null when the response carries no Device.
            return deviceCertInfo.Device?.DeviceId;
        }

        private DeviceCertificateInfo RegisterCertificate(string csr, string accessToken, ActivationData activationData)
        {
            // With activation data, registration goes through the tenant-info endpoint. Otherwise
            // only the token and CSR are sent.
            if (activationData != null)
            {
                return WebApi.NewSmbWebApiClient().RegisterDeviceCertificateWithTenantInfo(accessToken, activationData, csr);
            }

            return WebApi.NewSmbWebApiClient().RegisterDeviceCertificate(accessToken, csr);
        }

        /// <summary>
        /// Loads the device certificates.
        /// </summary>
        public void LoadDeviceCertificates()
        {
            // With no Client.crt the method returns without touching ClientCertificates or the
            // roots, so earlier values stay in place.
            if (!File.Exists(ClientCrtFilePath))
                return;

            // The check above is on Client.crt, but this reads the P12. Both are written together
            // by the registration and rotation paths.
            ClientCertificates = new X509Certificate2Collection(new X509Certificate2(StringProtection.ReadAllBytes(ClientP12FilePath), ClientP12FilePass));

            // Without Root.crt, roots are looked up by the client certificate's issuer name. This
            // X509Store constructor opens the My store, not Root. With validOnly set, only
            // certificates that pass chain validation are kept, so the result may be empty.
            if (!File.Exists(RootCrtFilePath))
            {
                var cert = new X509Certificate2(StringProtection.ReadAllBytes(ClientP12FilePath), ClientP12FilePass);
                string issuerName = cert.IssuerName.Name;
                var store = new X509Store(StoreLocation.LocalMachine);

                try
                {
                    store.Open(OpenFlags.ReadOnly);

                    X509Certificate2Collection certsFromStore = store.Certificates;
                    SetRootCertificates(certsFromStore.Find(X509FindType.FindBySubjectDistinguishedName, issuerName, validOnly: true));
                }
                finally
                {
                    store.Close();
                }
            }
            else
            {
                SetRootCertificates(new X509Certificate2Collection(new X509Certificate2(RootCrtFilePath)));
            }
        }

        internal void SetRootCertificates(X509Certificate2Collection roots)
        {
            RootCertificates = roots;
            // RootThumbprints is never null: a null collection yields an empty array.
            RootThumbprints = roots == null
                ? Array.Empty<string>()
                : roots.OfType<X509Certificate2>()
                       .Select(c => c.Thumbprint)
                       .ToArray();
        }

        /// <summary>
        /// Cleans the Cert folder.
        /// </summary>
        public void CleanCertFolder()
        {
            ClientCertificates = null;
            // Only top-level files are removed; subdirectories and their contents remain.
            string[] files = Directory.GetFiles(WorkingDirectory);

            foreach (string f in files)
                File.Delete(f);
        }

        /// <summary>
        /// Added CRT file to Computer Root Certificate Store
        /// </summary>
        /// <param name="certBase64String">CERT(CRT) file as Base64</param>
        /// <returns>If Added or not</returns>
        private bool AddCertToRootCertStore(string certBase64String)
        {
            byte[] bytes = Convert.FromBase64String(certBase64String);
            File.WriteAllBytes(RootCrtFilePath, bytes);

            try
            {
                X509Certificate2 certificate = new X509Certificate2(RootCrtFilePath);

                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    return true;
                }
            }
            catch (Exception exception)
            {
                LogManager.GetCurrentClassLogger().Warn(exception, "Adding cert to store failed");
                return false;
            }
        }

        /// <summary>
        /// Determines whether this instance has client certificate.
        /// </summary>
        /// <returns></returns>
        public bool CertificateExists()
        {
            return File.Exists(ClientCrtFilePath);
        }

        /// <summary>
        /// Rotate validity of the requested expiring certificate by using the device's private key
        /// </summary>
        public virtual CertificateUpdateResult RotateCertificate(CertificateSubjectOptions certSubjOpts, string deviceId, out string rotatedDeviceId)
        {
            // Set first so the early return leaves the out value null.
            rotatedDeviceId = null;
            // Get the saved client certificate
            var savedClientCertBase64 = Convert.ToBase64String(File.ReadAllBytes(ClientCrtFilePath));

            // Unlike registration, the folder is not cleaned, and the existing private key path is
            // passed.
            var certificateRequest = _sslTool.CreateCertificateRequest(PrivateKeyFilePath, certSubjOpts);

            var newCertificate = SendRotateCertificateRequest(certificateRequest, savedClientCertBase64, certSubjOpts, deviceId);
            // A null response, including a failure to create the client, leaves every file
            // unchanged.
            if (newCertificate?.Certification == null)
            {
                LogManager.GetCurrentClassLogger().Error("Certificate rotation returned no certification data");
                return CertificateUpdateResult.OutdatedOrMissing;
            }
            byte[] certBytes = Convert.FromBase64String(newCertificate.Certification.Base64_ClientCertificate);

            // Write the certificate bytes to a file
            File.WriteAllBytes(ClientCrtFilePath, certBytes);

            _sslTool.Export(PrivateKeyFilePath, ClientP12FilePath, ClientCrtFilePath, ClientP12FilePass);

            AddCertToRootCertStore(newCertificate.Certification.Base64_RootCertificate);
            LoadDeviceCertificates();

            // May be null even on success when the response has no Device.
            rotatedDeviceId = newCertificate.Device?.DeviceId;

            // Successfully refreshed certificates
            return CertificateUpdateResult.JustRefreshed;
        }

        protected virtual DeviceCertificateInfo SendRotateCertificateRequest(string certificateRequest, string savedClientCertBase64, CertificateSubjectOptions certSubjOpts, string deviceId)
        {
            SmbWebApiClient _smbWebApiClient;
            try
            {
                // Only a failure to create the client is caught. Exceptions from the rotation call
                // itself reach the caller.
                _smbWebApiClient = WebApi.NewSmbWebApiClient();
            }
            catch
            {
                LogManager.GetCurrentClassLogger().Error("Cannot create WebApi.NewSmbWebApiClient");
                return null;
            }
            return _smbWebApiClient.RotateCertificate(certificateRequest, savedClientCertBase64, certSubjOpts.TenantId, deviceId, PrivateKeyFilePath);
        }
    }
}
