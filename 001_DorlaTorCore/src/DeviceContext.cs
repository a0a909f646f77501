/*
 * Abstract base for a device context: it stores the application name, version strings and SDP
 * certificates, while subclasses supply the session and the per-tenant certificate and token
 * checks.
 */
using DorlaTor.Core.Sdp;

namespace DorlaTor.Core;

public abstract class DeviceContext : IDeviceContext
{
    public string AppName { get; set; }
    public string AppVersion { get; set; }
    public string FireflyVersion { get; set; }
    public SdpCertificates Certificates { get; set; }
    public abstract Session SdpSession { get; set; }

    public abstract CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);

    public abstract CertificateUpdateResult CheckAndLoadCertificates(string tenantId);

    public abstract void CheckAndRefreshTokensIfExpired();
}
