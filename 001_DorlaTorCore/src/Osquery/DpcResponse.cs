/*
 * Newtonsoft.Json models for a Dpc request and the report built from it. DpcResponse wraps a
 * status and a DpcData whose bundles hold queries, and each query carries expected results and
 * optional PEM parameters. TotalDpcResult, DpcDataResult and the DpcResult* classes form the
 * outgoing report. Several enum values are kept as raw strings and converted on each read by
 * parsing them as a quoted JSON string, with parse errors swallowed so that a missing or unknown
 * value gives the enum's default. JsonIgnore members such as Succeed, BundleIndex, Failed and
 * ErrorDescription are state set by callers after deserialization and are never written to JSON.
 */
using Newtonsoft.Json;
using Zenrora.Core.WebApi.Device;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Core.Osquery
{
    public class DpcResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("data")]
        public DpcData? Data { get; set; }
    }

    public class DpcData
    {
        [JsonProperty("runAt")]
        public DpcRunAt? RunAt { get; set; }

        [JsonProperty("profileId")]
        public string? ProfileId { get; set; }

        [JsonProperty("bundles")]
        public DpcBundle[]? Bundles { get; set; }
    }

    public class DpcBundle
    {
        [JsonProperty("compare_mode")]
        public string? CompareMode { get; set; }

        [JsonProperty("queries")]
        public DpcQuery[]? Queries { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        /// <summary>
        /// Not read from JSON; callers set it after evaluating the bundle's queries.
        /// </summary>
        [JsonIgnore]
        public bool Succeed { get; set; }

        [JsonIgnore]
        public int BundleIndex { get; set; }
    }

    public class DpcRunAt
    {
        [JsonProperty("type")]
        public string? TypeStr { get; set; }

        /// <summary>
        /// Wraps TypeStr in quotes and deserializes it as a nullable DpcRunAtType. The error
        /// handler marks every failure as handled, so an unrecognized string yields null, and the
        /// ?? then turns that into default. A null TypeStr also ends at default. The string is
        /// parsed again on every read.
        /// </summary>
        [JsonIgnore]
        public DpcRunAtType Type => JsonConvert.DeserializeObject<DpcRunAtType?>("\"" + TypeStr + "\"",
            new JsonSerializerSettings
            {
                Error = new EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs>((sender, args) =>
                {
                    args.ErrorContext.Handled = true;
                })
            }) ?? default;

        [JsonProperty("interval")]
        public int Interval { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcQuery
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("compare_mode")]
        public string? CompareModeString { get; set; }

        /// <summary>
        /// Parsed from CompareModeString in the same way as DpcRunAt.Type, so an unknown mode gives
        /// the enum default, and Succeed compares that fallback against AllOf.
        /// </summary>
        [JsonIgnore]
        public CompareMode CompareMode => JsonConvert.DeserializeObject<CompareMode?>("\"" + CompareModeString + "\"",
                new JsonSerializerSettings()
                {
                    Error = new EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs>((sender, args) =>
                    {
                        args.ErrorContext.Handled = true;
                    })
                }
            ) ?? default;

        /// <summary>
        /// Left out of serialized output when null.
        /// </summary>
        [JsonProperty("execution", NullValueHandling = NullValueHandling.Ignore)]
        public string? Execution { get; set; }

        [JsonProperty("executing_environment")]
        public string? ExecEnvironment { get; set; }

        [JsonProperty("query")]
        public string? Query { get; set; }

        [JsonProperty("expected")]
        public DpcExpected? Expected { get; set; }

        [JsonIgnore]
        public int BundleIndex { get; set; }


        /// <summary>
        /// For any mode other than AllOf, the query passes when fewer entries failed than there are
        /// expected results, or when both are empty. For example, 3 expected and 2 failed passes,
        /// while 3 expected and 3 failed does not. Under AllOf it passes only when Failed is empty.
        /// Failed, Expected and Expected.Results must all be set before this is read, because they
        /// are dereferenced without null checks.
        /// </summary>
        [JsonIgnore]
        public bool Succeed =>
            CompareMode != CompareMode.AllOf
                ? Failed!.Count < Expected!.Results!.Length || (Failed.Count == 0 && Expected.Results.Length == 0)
                : Failed!.Any() != true;

        /// <summary>
        /// Filled in after the query runs and read by Succeed; it is not part of the JSON.
        /// </summary>
        [JsonIgnore]
        public List<string>? Failed { get; set; }

        [JsonProperty("parameters", NullValueHandling = NullValueHandling.Ignore)]
        public PemParameters? Parameters { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcExpected
    {
        [JsonProperty("results")]
        public DpcExpectedResult[]? Results { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class PemParameters
    {
        [JsonProperty("rootCA")]
        public string? RootCA { get; set; }

        [JsonProperty("checkPrivateKey")] 
        public bool CheckPrivateKey { get; set; }

        [JsonProperty("expiration")]
        public string? Expiration { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcExpectedResult
    {
        [JsonProperty("operator")]
        public string? OperatorString { get; set; }
        /// <summary>
        /// Converted from OperatorString in the same tolerant way, so an unknown operator falls
        /// back to default.
        /// </summary>
        [JsonIgnore]
        public DpcOperator Operator => JsonConvert.DeserializeObject<DpcOperator?>("\"" + OperatorString + "\"",
                new JsonSerializerSettings
                {
                    Error = new EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs>((sender, args) =>
                    {
                        args.ErrorContext.Handled = true;
                    })
                }
            ) ?? default;

        [JsonProperty("value")]
        public string? Value { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class TotalDpcResult
    {
        [JsonProperty("compliant")]
        public bool compliant { get; set; }

        [JsonProperty("failureReason")]
        public List<string>? failureReason { get; set; }

        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public DpcDataResult? Data { get; set; }

        /// <summary>
        /// Requires Data to be set, because the call goes through it directly; when the result
        /// field was absent this throws.
        /// </summary>
        public bool IsEmpty()
        {
            return Data!.IsEmpty();
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcDataResult
    {
        [JsonProperty("profileId")]
        public string? ProfileId { get; set; }

        [JsonProperty("totalResult")]
        public bool TotalResult { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public DpcResultDataBundles? Data { get; set; }

        /// <summary>
        /// True when there is no data, no bundles array, or an empty bundles array.
        /// </summary>
        public bool IsEmpty()
        {
            return Data == null || Data.Bundles == null || Data.Bundles.Any() != true;
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcResultDataBundles
    {
        [JsonProperty("bundles")]
        public DpcResultBundle[]? Bundles { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcResultBundle
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("queries")]
        public DpcResultQuery[]? Queries { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcResultQuery
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }

        [JsonProperty("payload")]
        public DpcResultQueryPayload? Payload { get; set; }

        /// <summary>
        /// Kept only in memory and never serialized.
        /// </summary>
        [JsonIgnore]
        public string? ErrorDescription { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DpcResultQueryPayload
    {
        [JsonProperty("failed")]
        public string[]? Failed { get; set; }
    }

    /// <summary>
    /// Holds a single enabled flag read from JSON.
    /// </summary>
    public class DPCState
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
