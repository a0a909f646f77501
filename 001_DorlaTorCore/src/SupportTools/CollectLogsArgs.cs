/*
 * Defines plain data holders for a log-collection request, whose fields map to the JSON names
 * requestId, timeStamp and logsCollection, paired with a collection mode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.SupportTools
{
    public class CollectLogsArgs
    {
        public CollectLogsRequest LogsRequest { get; set; }
        public LogsCollectionMode LogsMode { get; set; }
    }

    public class CollectLogsRequest
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; }
        
        [JsonPropertyName("timeStamp")]
        public string TimeStamp { get; set; }

        [JsonPropertyName("logsCollection")]
        public string LogsCollection { get; set; }
    }
}
