using System.Collections.Generic;
using System;
using NLog;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core.Security
{
    public static class LogDataSecurity
    {
        static private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matching on these names is left to StripJsonProperties; their casing is mixed, so this
        /// list alone does not say whether matching is case-sensitive.
        /// </summary>
        private static readonly List<string> ProhibitedProperties = new List<string>()
        {
            "VpnPassword",
            "VpnUserName",
            "OpenVpnConfigFileContent",
            "UserName",
            "Password",
            "ProtectedSessionSecretPassword",
            "ProtectedSessionSecretUserName",
            "FirstName",
            "LastName",
            "UserFirstName",
            "UserLastName",
            "FullName",
            "Email",
            "apiKeys",
            "apiKey",
            "accessToken",
            "refreshToken",
            "tcpToken",
            "masterToken",
            "token",
            "idToken",
            "azureToken",
            "accessKey",
            "secretKey",
            "privateKey",
            "SessionSecretUserName",
            "SessionSecretPassword",
            "SdpSession",
            "ProtectedSdpSession",
            "PresharedKey",
            // IP intelligence result (dto.IpStatus): the device's current egress IP and ASN are operational
            // data that must never leave the service in log/telemetry output.
            "clientPublicIp",
            // Posture failure message (dto.IpStatus): failed check messages can name the detected country/ISP
            // and the matched denylist entries, which are local-configuration reconnaissance.
            "PostureFailureReason",
            // Trusted-network identifiers (dto.TrustedNetworksData): the device's wired NIC MAC address and a
            // resolved wired network's private IP identify that network and the device on it; neither can leave
            // the service in log/telemetry output.
            "TrustedNetworkName",
            "ConnectedSsid",
            "SSID",
            "TrustedWiredNetworks"
        };

        /// <summary>
        /// Strips the prohibited property values from any serialized JSON payload before it is logged. A
        /// payload that cannot be processed returns <c>null</c> rather than re-emitting the raw text.
        /// </summary>
        public static string RemoveSensitiveData(this string jsonText)
        {
            if (jsonText == null)
            {
                return null;
            }
            // Any failure, including malformed JSON, returns null so the raw text is never logged.
            try
            {
                return jsonText.StripJsonProperties(ProhibitedProperties);
            }
            catch (Exception e)
            {
                _logger.Error(e, "StripJsonProperties failed");
                return null;
            }
        }
    }
}
