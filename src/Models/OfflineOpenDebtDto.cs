/*
 * Describes one open debt: the partner, the source document by operation type and number, the open
 * amount, and date and end_date as strings.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class OfflineOpenDebtDto
    {
        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }
        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }
        [JsonProperty("open_amount")]
        public double OpenAmount { get; set; }
        /// <summary>
        /// The dates are plain strings, so callers must parse them before comparing.
        /// </summary>
        [JsonProperty("date")]
        public string? Date { get; set; }
        [JsonProperty("end_date")]
        public string? EndDate { get; set; }
    }
}
