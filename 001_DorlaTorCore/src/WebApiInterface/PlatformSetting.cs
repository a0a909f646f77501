/*
 * Wraps one setting from JSON as a typed value plus the boolean read from "enforceClientValue";
 * the debugger view shows both.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiInterface
{
    [DebuggerDisplay("value: {Value}, enforced: {EnforceClientValue}")]
    public class PlatformSetting<TValue>
    {
        [JsonProperty("enforceClientValue")]
        public bool EnforceClientValue { get; set; }

        [JsonProperty("value")]
        public TValue Value { get; set; }
    }
}
