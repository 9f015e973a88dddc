/*
 * Carries one counter record keyed by operation type and object id, holding the max_acct and
 * next_acct integers; nothing here keeps the two consistent with each other.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class OfflineAcctCounterDto
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("max_acct")]
        public int MaxAcct { get; set; }
        [JsonProperty("next_acct")]
        public int NextAcct { get; set; }
    }
}
