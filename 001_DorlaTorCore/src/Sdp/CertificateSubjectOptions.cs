/*
 * Holds the subject fields of a device certificate request, filled in one step by Create.
 */
using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Used when we create a Certificate request for SDP. 
    /// </summary>
    public struct CertificateSubjectOptions
    {
        public string Country { get; set; }
        public string Locale { get; set; }
        public string LocalhostName { get; set; }
        public string TenantId { get; set; }
        public string CommonName { get; set; }
        public string Platform { get; set; }


        /// <summary>
        /// Locale takes the timeZone argument, LocalhostName is read from the machine name at call
        /// time, and Platform is fixed to "windows"; the other arguments are copied unchanged.
        /// </summary>
        public static CertificateSubjectOptions Create(string tenantId, string commonName, string countryCode, string timeZone)
        {
            return new CertificateSubjectOptions
            {
                Country = countryCode,
                Locale = timeZone,
                LocalhostName = System.Environment.MachineName,
                TenantId = tenantId,
                CommonName = commonName,
                Platform = "windows"
            };
        }
    }
}
