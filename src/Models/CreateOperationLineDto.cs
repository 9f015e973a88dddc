/*
 * Maps the snake_case JSON keys a device posts onto typed properties through Newtonsoft.Json
 * attributes, so a property can be renamed without changing the wire format, while editing a
 * JsonProperty string changes the key devices must send.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// One line of an operation document that a device posts; the lines of one document share one
    /// document number (Acct), the first line's RequestedAcct when the device asks for one.
    /// </summary>
    public class CreateOperationLineDto
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        /// <summary>
        /// Nullable, so a missing or null partner_id stays null instead of reading as 0.
        /// </summary>
        [JsonProperty("partner_id")]
        public int? PartnerId { get; set; }
        [JsonProperty("good_id")]
        public int GoodId { get; set; }
        [JsonProperty("qtty")]
        public double Qtty { get; set; }
        [JsonProperty("price_in")]
        public double PriceIn { get; set; }
        [JsonProperty("price_out")]
        public double PriceOut { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        /// <summary>
        /// The lot id and the lot text fields below are optional and default to null.
        /// </summary>
        [JsonProperty("lot_id")]
        public int? LotId { get; set; }
        [JsonProperty("lot")]
        public string? Lot { get; set; }
        /// <summary>
        /// Read through FlexibleLotEndDateJsonConverter rather than default date handling, whereas
        /// lot_production_date below stays a plain string with no date parsing.
        /// </summary>
        [JsonProperty("lot_end_date")]
        [JsonConverter(typeof(FlexibleLotEndDateJsonConverter))]
        public DateTime? LotEndDate { get; set; }
        [JsonProperty("lot_serial_no")]
        public string? LotSerialNo { get; set; }
        [JsonProperty("lot_production_date")]
        public string? LotProductionDate { get; set; }
        /// <summary>
        /// Null when the device does not ask for a document number.
        /// </summary>
        [JsonProperty("requested_acct")]
        public int? RequestedAcct { get; set; }
        [JsonProperty("client_op_id")]
        public string? ClientOpId { get; set; }
        [JsonProperty("electronic_delivery")]
        public bool? ElectronicDelivery { get; set; }
    }
}
