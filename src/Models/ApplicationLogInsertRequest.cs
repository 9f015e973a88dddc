/*
 * Carries one application log entry as JSON with user_id, message and message_source keys.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class ApplicationLogInsertRequest
    {
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("message")]
        public string? Message { get; set; }
        /// <summary>
        /// Defaults to "FastSale", so a caller that never sets a source still sends a non-null
        /// value.
        /// </summary>
        [JsonProperty("message_source")]
        public string MessageSource { get; set; } = "FastSale";
    }
}
