using Newtonsoft.Json;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;

namespace DorlaTor.Core.Sdp.Models
{
    /*
Sdp/Models/Messages/ChannelVpnConnection.json
{
  "title": "Channel Close",
  "type": "object",
  "id": "ChannelCloseRequest",
  "allOf": [
    {
      "$ref": "MessageModel.json"
    }
  ],
  "properties": { }
}
     
Sdp/Models/Messages/ChannelVpnConnection.json
{
  "title": "Channel Connection",
  "type": "object",
  "id": "ChannelConnection",
  "allOf": [
    {
      "$ref": "MessageModel.json"
    }
  ],
  "properties": {
    "channelState": {
      "type": "object",
      "$ref": "ChannelState.json",
      "required": true     
    },
    "sessionSecret" : {
      "type":  "object",
      "$ref": "SessionSecretPair.json",
      "requried": false
    },
    "state": {
      "type": "integer",
      "required": true,
      "enum": [0, 1, 2]
    },
    "stateReasonCode": {
      "type": "integer",
      "required": false,
      "enum": [0, 1, 2, 3, 4, 5, 6, 9, 10]
    },
    "accountState": {
      "type": "object",
      "$ref": "AccountState.json",
      "required": false     
    },
    "userState": {
      "type": "object",
      "$ref": "UserState.json",
      "required": false     
    }
  }
}
  */


    public class ChannelCloseRequest : Patterns.MessageModel
    {
    }

    /// <summary>
    /// One message type carries open, update and close. State tells which, and stateReasonCode
    /// gives the reason for a close.
    /// </summary>
    public class ChannelConnection : Patterns.MessageModel
    {
        /// <summary>
        /// The numbers go out on the wire as stateReasonCode and match the schema enum. 7 and 8 are
        /// not used.
        /// </summary>
        public enum CloseReasons
        {
            GracefulShutdown = 1,
            UserStateChanged = 2,
            UserDeleted = 3,
            DeviceLoggedOutByManager = 4,
            SessionRevoked = 5,
            ChannelClosedByAgent = 6,
            SocketClosed = 9,
            DevicePostureEnforced = 10
        }

        /// <summary>
        /// Serialized as the integer values 0, 1 and 2 that the schema allows for state.
        /// </summary>
        public enum States
        {
            Close = 0, Open = 1, Update = 2
        }
        [JsonProperty("channelState")]
        public ChannelState ChannelState { get; set; } //connection common

        [JsonProperty("sessionSecret")]
        public SessionSecretPair SessionSecret { get; set; } //connection open

        [JsonProperty("state")]
        public States State { get; set; } //0 close , 1 open , 2 update 

        /// <summary>
        /// A value type, so a missing stateReasonCode reads as 0, which no CloseReasons member
        /// names.
        /// </summary>
        [JsonProperty("stateReasonCode")]
        public CloseReasons CloseReason { get; set; }

        [JsonProperty("accountState")]
        public AccountState AccountState { get; set; }

        [JsonProperty("userState")]
        public UserState UserState { get; set; }
    }

    public class AccountState
    {
        [JsonProperty("planId")]
        public string PlanId { get; set; }
    }
    public class UserState
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }


        [JsonProperty("role")]
        public string Role { get; set; }
    }
}
