/*
 * Data model for one trusted web server entry, mapped by Newtonsoft.Json to camel-case keys such
 * as "webServer" and "bypassCertificate"; it holds a name, an address, a certificate and enable
 * flags, with no logic.
 */
using System;

namespace DorlaTor.Core
{
    [Serializable]
    public class TrustedWebServer
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public String Name { get; set; }
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool IsEnabled { get; set; }
        [Newtonsoft.Json.JsonProperty("webServer")]
        public String WebServer { get; set; }
        [Newtonsoft.Json.JsonProperty("certificate")]
        public String Certificate { get; set; }
        [Newtonsoft.Json.JsonProperty("bypassCertificate")]
        public bool BypassCertificate { get; set; }
        [Newtonsoft.Json.JsonProperty("swgEnabled")]
        public bool SwgEnabled { get; set; }
    }
}
