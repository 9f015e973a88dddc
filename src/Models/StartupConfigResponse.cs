/*
 * JSON shape of the device startup configuration, mapped to snake_case keys with Newtonsoft
 * attributes. Both list properties start as empty lists, so a key absent from the JSON leaves an
 * empty list rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>Стартова конфигурация на устройството: обект, разрешени обекти и SQL репликация.</summary>
    public class StartupConfigResponse
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("object_name")]
        public string? ObjectName { get; set; }
        [JsonProperty("device_object_ids")]
        public List<int> DeviceObjectIds { get; set; } = new();
        [JsonProperty("sql_replication_enabled")]
        public bool SqlReplicationEnabled { get; set; }
        [JsonProperty("replication_maps")]
        public List<ReplicationObjectMapEntry> ReplicationMaps { get; set; } = new();
    }

    /// <summary>Обект → групи партньори на неговия репликационен възел.</summary>
    public class ReplicationObjectMapEntry
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("partner_group_ids")]
        public List<int> PartnerGroupIds { get; set; } = new();
    }
}
