using Newtonsoft.Json;
namespace DorlaTor.Core.EventReporter;
/// <summary>
/// Outer envelope of the payload; Data carries one or more events, each written with the short
/// field names in SnowplowDataItem.
/// </summary>
class SnowplowData
{
	[JsonProperty("schema")]
	public string? Schema { get; set; }
	[JsonProperty("data")]
	public SnowplowDataItem[]? Data { get; set; }
}

/// <summary>
/// The JsonProperty names are the short keys the tracker expects; renaming a C# property is
/// harmless, but changing a key changes the payload.
/// </summary>
class SnowplowDataItem
{
	/// <summary>
	/// Tracker namespace
	/// </summary>
	[JsonProperty("tna")]
	public string? Namespace { get; set; }
	/// <summary>
	/// App Id
	/// </summary>
	[JsonProperty("aid")]
	public string? AppId { get; set; }
	/// <summary>
	/// Platform
	/// </summary>
	[JsonProperty("p")]
	public string? Platform { get; set; }
	/// <summary>
	/// Date, time or timestamp in the client's local timezone
	/// </summary>
	[JsonProperty("dtm")]
	public string? Dtm { get; set; }
	/// <summary>
	/// Timezone of the device
	/// </summary>
	[JsonProperty("tz")]
	public string? TimeZone { get; set; }
	/// <summary>
	/// Event type
	/// </summary>
	[JsonProperty("e")]
	public string? Event { get; set; }
	/// <summary>
	/// Unique identifier for event
	/// </summary>
	[JsonProperty("eid")]
	public string? Eid { get; set; }
	/// <summary>
	/// Tracker version
	/// </summary>
	[JsonProperty("tv")]
	public string? Version { get; set; }
	/// <summary>
	/// User id
	/// </summary>
	[JsonProperty("uid")]
	public string? UserId { get; set; }
	/// <summary>
	/// Session id
	/// </summary>
	[JsonProperty("sid")]
	public string? SessionId { get; set; }
	/// <summary>
	/// Session index
	/// </summary>
	[JsonProperty("vid")]
	public string? SessionIndex { get; set; }
	/// <summary>
	/// Custom data
	/// </summary>
	[JsonProperty("ue_px")]
	public string? OurData { get; set; }
	/// <summary>
	/// Context data
	/// </summary>
	[JsonProperty("cx")]
	public string? Context { get; set; }
}

class SnowplowUnstructedEventData
{
	[JsonProperty("schema")]
	public string? Schema { get; set; }
	[JsonProperty("data")]
	public SnowplowUnstructedEventDataItem? Data { get; set; }
}
/// <summary>
/// Same shape as SnowplowUnstructedEventData, except that Data is an array so several context
/// entries can go under one schema.
/// </summary>
class SnowplowUContextsData
{
	[JsonProperty("schema")]
	public string? Schema { get; set; }
	[JsonProperty("data")]
	public SnowplowUnstructedEventDataItem[]? Data { get; set; }
}

/// <summary>
/// Data is serialized as a free-form JSON object, so the values must be types Newtonsoft.Json can
/// write.
/// </summary>
class SnowplowUnstructedEventDataItem
{
	[JsonProperty("schema")]
	public string? Schema { get; set; }
	[JsonProperty("data")]
	public Dictionary<string, object>? Data { get; set; }
}
