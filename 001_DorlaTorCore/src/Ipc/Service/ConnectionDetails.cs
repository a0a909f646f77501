/*
 * Data shapes for reporting connection state: a live measurement snapshot with optional resource,
 * packet and latency figures, and a details record that nests posture and internet access info.
 * Nullable members let a value be absent instead of defaulting to zero.
 */
using System;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Service
{
    public class LiveMeasurementDto
    {
        public LiveMeasurementStatus Status { get; set; }
        public double? AppCpuPercent { get; set; }
        public long? AppMemoryBytes { get; set; }
        public long? SaseSentPacketsSinceBoot { get; set; }
        public long? SaseReceivedPacketsSinceBoot { get; set; }
        /// <summary>
        /// Each average has its own sample time, so base and tunnel readings may come from
        /// different moments.
        /// </summary>
        public double? BaseAvgMs { get; set; }
        public DateTime? BaseSampledAtUtc { get; set; }
        public double? TunnelAvgMs { get; set; }
        public DateTime? TunnelSampledAtUtc { get; set; }
    }

    public class ConnectionDetails
    {
        public DateTime? SessionExpiryUtc { get; set; }
        public string TrustedNetworkName { get; set; }
        public string ConnectedSsid { get; set; }
        public int? TunnelMtu { get; set; }
        /// <summary>
        /// Posture, certificate status and internet access are reference-typed members, so any of
        /// them may be null.
        /// </summary>
        public DpcStatusInfo Posture { get; set; }
        public SwgCertificateStatus SwgCertificateStatus { get; set; }
        public InternetAccessInfo InternetAccess { get; set; }
        public DateTime? VersionInstalledAt { get; set; }
        public ProtocolType? ActiveProtocol { get; set; }
    }

    public class DpcStatusInfo
    {
        public SecurityCheckStatus State { get; set; }
        public DateTime? LastCheckUtc { get; set; }
        public string PostureFailureReason { get; set; }
    }

    public class InternetAccessInfo
    {
        /// <summary>
        /// Two separate flags, so an entry can be enabled and in error at once.
        /// </summary>
        public bool Enabled { get; set; }
        public bool IsError { get; set; }
        public DateTime? PolicyReceivedAtUtc { get; set; }
    }
}
