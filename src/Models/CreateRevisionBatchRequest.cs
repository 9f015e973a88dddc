/*
 * Defines the body of one revision batch: object, operator, user, note, date, an
 * auto_settlement_cash flag and a list of RevisionBatchLineDto lines. Each line identifies a good
 * and its lot details and storage location, carries in and out prices, and pairs the system
 * quantity with the counted quantity.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>Тяло за POST …/revision-batches — едно ревизионно действие (инвентаризация).</summary>
    public class CreateRevisionBatchRequest
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("note")]
        public string? Note { get; set; }
        [JsonProperty("date")]
        public string? Date { get; set; }
        [JsonProperty("auto_settlement_cash")]
        public bool AutoSettlementCash { get; set; }
        [JsonProperty("lines")]
        public List<RevisionBatchLineDto> Lines { get; set; } = new();
    }

    public class RevisionBatchLineDto
    {
        [JsonProperty("good_id")]
        public int GoodId { get; set; }
        [JsonProperty("lot_id")]
        public int? LotId { get; set; }
        /// <summary>
        /// Defaults to "NA", like the production batch lines.
        /// </summary>
        [JsonProperty("lot")]
        public string? Lot { get; set; } = "NA";
        [JsonProperty("lot_end_date")]
        public string? LotEndDate { get; set; }
        [JsonProperty("lot_serial_no")]
        public string? LotSerialNo { get; set; }
        [JsonProperty("lot_production_date")]
        public string? LotProductionDate { get; set; }
        [JsonProperty("storage_location")]
        public string? StorageLocation { get; set; }
        [JsonProperty("price_in")]
        public double PriceIn { get; set; }
        [JsonProperty("price_out")]
        public double PriceOut { get; set; }
        /// <summary>
        /// SystemQty and CountedQty are sent side by side, and this class computes no difference
        /// between them. For example, values of 10 and 8 go out as they are, with no -2 field.
        /// </summary>
        [JsonProperty("system_qty")]
        public double SystemQty { get; set; }
        [JsonProperty("counted_qty")]
        public double CountedQty { get; set; }
    }
}
