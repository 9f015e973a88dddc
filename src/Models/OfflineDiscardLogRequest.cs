/*
 * Describes one discarded offline document for logging. The top level identifies the user, object
 * and device, and the document by kind, labels, number, operation type and outbox id. It also
 * carries timestamps, the last error with its summary and suggestion, the partner and the raw
 * payload JSON. Document lines nest as OfflineDiscardLineDto items, and the cascaded_settlements
 * list holds OfflineDiscardCascadedDto items, each with its own outbox id, kind, payload and
 * error.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>Тяло за POST /api/application_log/offline-discard-log (Desktop при „Изхвърли“).</summary>
    public class OfflineDiscardLogRequest
    {
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("user_name")]
        public string? UserName { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("object_name")]
        public string? ObjectName { get; set; }
        /// <summary>
        /// DeviceId is a string, unlike the numeric user and object ids.
        /// </summary>
        [JsonProperty("device_id")]
        public string? DeviceId { get; set; }
        [JsonProperty("device_name")]
        public string? DeviceName { get; set; }
        [JsonProperty("kind")]
        public string? Kind { get; set; }
        [JsonProperty("kind_label")]
        public string? KindLabel { get; set; }
        [JsonProperty("document_label")]
        public string? DocumentLabel { get; set; }
        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }
        /// <summary>
        /// A long, wider than the int document number, and the same type each cascaded entry uses
        /// for its OutboxId.
        /// </summary>
        [JsonProperty("outbox_id")]
        public long OutboxId { get; set; }
        /// <summary>
        /// Both timestamps are strings; the _utc suffix is only in the key name, and nothing here
        /// converts or validates the value.
        /// </summary>
        [JsonProperty("created_at_utc")]
        public string? CreatedAtUtc { get; set; }
        [JsonProperty("discarded_at_utc")]
        public string? DiscardedAtUtc { get; set; }
        [JsonProperty("last_error")]
        public string? LastError { get; set; }
        [JsonProperty("error_summary")]
        public string? ErrorSummary { get; set; }
        [JsonProperty("error_suggestion")]
        public string? ErrorSuggestion { get; set; }
        /// <summary>
        /// Nullable, so a document without a partner can leave partner_id null instead of 0.
        /// </summary>
        [JsonProperty("partner_id")]
        public int? PartnerId { get; set; }
        [JsonProperty("partner_name")]
        public string? PartnerName { get; set; }
        /// <summary>
        /// The payload is a JSON string inside the JSON body, so it is escaped again on
        /// serialization rather than nested as an object.
        /// </summary>
        [JsonProperty("payload_json")]
        public string? PayloadJson { get; set; }
        /// <summary>
        /// Lines and CascadedSettlements start empty, so both keys appear as arrays even when
        /// nothing is added.
        /// </summary>
        [JsonProperty("lines")]
        public List<OfflineDiscardLineDto> Lines { get; set; } = new();
        [JsonProperty("cascaded_settlements")]
        public List<OfflineDiscardCascadedDto> CascadedSettlements { get; set; } = new();
    }

    public class OfflineDiscardLineDto
    {
        [JsonProperty("good_id")]
        public int GoodId { get; set; }
        [JsonProperty("good_name")]
        public string? GoodName { get; set; }
        [JsonProperty("barcode")]
        public string? Barcode { get; set; }
        [JsonProperty("catalog")]
        public string? Catalog { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        /// <summary>
        /// Prices and discount are nullable, unlike Quantity, so a line can leave them null instead
        /// of sending 0.
        /// </summary>
        [JsonProperty("price_in")]
        public double? PriceIn { get; set; }
        [JsonProperty("price_out")]
        public double? PriceOut { get; set; }
        [JsonProperty("discount")]
        public double? Discount { get; set; }
        /// <summary>
        /// Unlike the batch line types, Lot has no "NA" default and stays null unless set.
        /// </summary>
        [JsonProperty("lot")]
        public string? Lot { get; set; }
        [JsonProperty("lot_id")]
        public int? LotId { get; set; }
        [JsonProperty("lot_end_date")]
        public string? LotEndDate { get; set; }
        [JsonProperty("lot_serial_no")]
        public string? LotSerialNo { get; set; }
        [JsonProperty("note")]
        public string? Note { get; set; }
    }

    public class OfflineDiscardCascadedDto
    {
        [JsonProperty("outbox_id")]
        public long OutboxId { get; set; }
        [JsonProperty("kind")]
        public string? Kind { get; set; }
        /// <summary>
        /// Holds the cascaded document's payload, again as JSON text in a plain string.
        /// </summary>
        [JsonProperty("payload_json")]
        public string? PayloadJson { get; set; }
        [JsonProperty("last_error")]
        public string? LastError { get; set; }
    }
}
