using Newtonsoft.Json;
using System;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;

namespace DorlaTor.Core.Sdp.Models
{
    /* Sdp/Models/Messages/ChannelCreation.json
{
  "title": "Channel Creation",
  "type": "object",
  "id": "ChannelOpenRequest",
  "allOf": [
    {
      "$ref": "MessageModel.json"
    }
  ],
  "properties": {
    "tcpToken": {
      "type": "string"
    },
    "gatewayId": {
      "type": "string"
    },
    "appName" : {
      "id" : "agentName",
      "type" : "string"
    },
    "appVersion": {
      "id" : "trnagentver",
      "type" : "string"
    },
    "osVersion": {
      "type": "string"
    },
    "deviceToken": {
      "type": "string"
    },
    "useApplicationKeepalive": {
        "type" : "boolean"
    },
    "supportDPC": {
        "type" : "boolean"
    },
    "supportSWG": {
        "type" : "boolean"
    },
    "supportST": {
        "type" : "boolean"
    },
    "agentModules": {
        "$ref": "AgentModules.json"
    },
    "agentInChina": {
        "type" : "boolean"
    }
  },
  "required": [
    "tcpToken",
    "gatewayId"
  ]
}*/

    public class ChannelOpenRequest : Patterns.MessageModel
    {
        /// <summary>
        /// tcpToken and gatewayId are the only fields the schema marks required.
        /// </summary>
        [JsonProperty("tcpToken")]
        public string TcpToken { get; set; }
        [JsonProperty("gatewayId")]
        public string GatewayId { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }
        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }
        [JsonProperty("deviceToken")]
        public string DeviceToken { get; set; }

        /// <summary>
        /// Booleans are always serialized, so false is sent even when never set.
        /// </summary>
        [JsonProperty("useApplicationKeepalive")]
        public bool UseApplicationKeepalive { get; set; }

        [JsonProperty("supportDPC")]
        public bool SupportDPC { get; set; }

        [JsonProperty("supportSWG")]
        public bool SupportSWG { get; set; }

        [JsonProperty("supportST")]
        public bool SupportST { get; set; }

        [JsonProperty("agentModules")]
        public AgentModules AgentModules { get; set; }

        /// <summary>
        /// Nullable so that an unset value is left out of the JSON instead of going out as false.
        /// </summary>
        [JsonProperty("agentInChina", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AgentInChina { get; set; }
}


    /// <summary>
    /// Only the firefly module is modelled here, and it is left out of the payload when null.
    /// </summary>
    public class AgentModules
    {
        [JsonProperty("firefly")]
        public FireflyModule Firefly { get; set; }
    }

    public class FireflyModule
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
