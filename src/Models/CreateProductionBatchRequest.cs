/*
 * Defines the body of a production batch. It has header fields for object, operator, user, note,
 * date and mode, plus two lists of ProductionBatchLineDto, raw_lines and product_lines. Both lists
 * share one line shape with good id, quantity, in and out prices, lot details and a storage
 * location. Both start empty, so a side left unset serializes as an empty array.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>Тяло за POST …/production-batches — една производствена партида (списание + оприходяване).</summary>
    public class CreateProductionBatchRequest
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("note")]
        public string? Note { get; set; }
        /// <summary>
        /// Date and Mode are plain strings; this class does not check their format or allowed
        /// values.
        /// </summary>
        [JsonProperty("date")]
        public string? Date { get; set; }
        [JsonProperty("mode")]
        public string? Mode { get; set; }
        [JsonProperty("raw_lines")]
        public List<ProductionBatchLineDto> RawLines { get; set; } = new();
        [JsonProperty("product_lines")]
        public List<ProductionBatchLineDto> ProductLines { get; set; } = new();
    }

    public class ProductionBatchLineDto
    {
        [JsonProperty("good_id")]
        public int GoodId { get; set; }
        [JsonProperty("qtty")]
        public double Qtty { get; set; }
        [JsonProperty("price_in")]
        public double PriceIn { get; set; }
        [JsonProperty("price_out")]
        public double PriceOut { get; set; }
        [JsonProperty("lot_id")]
        public int? LotId { get; set; }
        [JsonProperty("lot")]
        public string? Lot { get; set; } = "NA";
        /// <summary>
        /// The lot dates are strings, so they reach the JSON exactly as the caller formatted them.
        /// </summary>
        [JsonProperty("lot_end_date")]
        public string? LotEndDate { get; set; }
        [JsonProperty("lot_serial_no")]
        public string? LotSerialNo { get; set; }
        [JsonProperty("lot_production_date")]
        public string? LotProductionDate { get; set; }
        [JsonProperty("storage_location")]
        public string? StorageLocation { get; set; }
    }
}
