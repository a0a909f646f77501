using DorlaTor.Core.Sdp;

namespace DorlaTor.Core;

/// <summary>
/// Contains the certificate update action checked by
/// <see cref="IDeviceContext.CheckAndGenerateCertificates(string)"/>.
/// </summary>
public enum CertificateUpdateResult
{
    /// <summary>
    /// Returned after missing or expired certificates were regenerated.
    /// </summary>
    OutdatedOrMissing,
    /// <summary>
    /// Returned when the existing certificates remain valid.
    /// </summary>
    StillValid,
    /// <summary>
    /// Returned when certificates were already loaded during initialization.
    /// </summary>
    JustRefreshed
}

/// <summary>
/// Defines the interface for device context operations in the DorlaTor system.
/// </summary>
public interface IDeviceContext
{

    /// <summary>
    /// Gets or sets the application name.
    /// </summary>
    string AppName { get; set; }

    /// <summary>
    /// Gets or sets the application version.
    /// </summary>
    string AppVersion { get; set; }

    /// <summary>
    /// Gets or sets the tunnel OS version.
    /// </summary>
    string FireflyVersion { get; set; }

    /// <summary>
    /// Gets or sets the SDP certificates.
    /// </summary>
    SdpCertificates Certificates { get; set; }

    /// <summary>
    /// Gets or sets the SDP session.
    /// </summary>
    Session SdpSession { get; set; }

    /// <summary>
    /// Checks if certificates need generation.
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <returns><see cref="CertificateUpdateResult.OutdatedOrMissing"/> when certificates
    /// were missing/expired and new ones were generated,
    /// <see cref="CertificateUpdateResult.StillValid"/> when existing ones remain valid,
    /// or <see cref="CertificateUpdateResult.JustRefreshed"/> when certificates were already loaded during initialization.</returns>
    CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);

    /// <summary>
    /// Checks if certificates can be loaded from disk.
    /// </summary>
    /// <param name="tenantId">The tenant identifier.</param>
    /// <returns>The resulting <see cref="CertificateUpdateResult"/>.</returns>
    CertificateUpdateResult CheckAndLoadCertificates(string tenantId);

    /// <summary>
    /// Checks if access or refresh tokens are expired and refreshes them if they are.
    /// </summary>
    void CheckAndRefreshTokensIfExpired();
}
