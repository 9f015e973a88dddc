/*
 * Models a draft document sent as JSON. The header holds kind, form id, partner, object, operator,
 * an optional destination object and a note, plus a list of TelbebexDraftLineDto rows. Each row
 * identifies a good by id, code, barcodes and catalog texts. It also carries name, measure,
 * quantities, original and current prices, discount, fixed price, currency, VAT fields and lot
 * details. Several row fields start at non-zero defaults, so an untouched row serializes with
 * those values instead of zeros.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class TelbebexDraftRequest
    {
        [JsonProperty("kind")]
        public string Kind { get; set; } = string.Empty;
        /// <summary>
        /// FormId is a long, while the other ids are int.
        /// </summary>
        [JsonProperty("form_id")]
        public long FormId { get; set; }
        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }
        /// <summary>
        /// Nullable, so a draft without a destination object can leave it null instead of 0.
        /// </summary>
        [JsonProperty("dest_object_id")]
        public int? DestObjectId { get; set; }
        [JsonProperty("note")]
        public string? Note { get; set; }
        [JsonProperty("lines")]
        public List<TelbebexDraftLineDto> Lines { get; set; } = new();
    }

    public class TelbebexDraftLineDto
    {
        [JsonProperty("row_number")]
        public int RowNumber { get; set; }
        [JsonProperty("sort_index")]
        public int SortIndex { get; set; }
        [JsonProperty("good_id")]
        public int GoodId { get; set; }
        [JsonProperty("code")]
        public string? Code { get; set; }
        [JsonProperty("barcode1")]
        public string? Barcode1 { get; set; }
        [JsonProperty("barcode2")]
        public string? Barcode2 { get; set; }
        [JsonProperty("catalog1")]
        public string? Catalog1 { get; set; }
        [JsonProperty("catalog2")]
        public string? Catalog2 { get; set; }
        [JsonProperty("catalog3")]
        public string? Catalog3 { get; set; }
        /// <summary>
        /// OriginalName and Name are kept side by side, as are the original and current prices
        /// below, so both values reach the JSON.
        /// </summary>
        [JsonProperty("original_name")]
        public string? OriginalName { get; set; }
        [JsonProperty("name")]
        public string? Name { get; set; }
        [JsonProperty("measure")]
        public string? Measure { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        /// <summary>
        /// Defaults to 1, so a row that never sets a ratio sends 1 rather than 0.
        /// </summary>
        [JsonProperty("item_ratio")]
        public double ItemRatio { get; set; } = 1;
        /// <summary>
        /// Not computed from Quantity and ItemRatio here; for example, Quantity 2 with ItemRatio 6
        /// still sends whatever StoreQuantity was assigned, or 0 if none was.
        /// </summary>
        [JsonProperty("store_quantity")]
        public double StoreQuantity { get; set; }
        [JsonProperty("original_price_in")]
        public double OriginalPriceIn { get; set; }
        [JsonProperty("price_in")]
        public double PriceIn { get; set; }
        [JsonProperty("original_price_out")]
        public double OriginalPriceOut { get; set; }
        [JsonProperty("price_out")]
        public double PriceOut { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        /// <summary>
        /// IsFixedPrice and FixedPrice are independent, and FixedPrice is sent even when the flag
        /// is false.
        /// </summary>
        [JsonProperty("is_fixed_price")]
        public bool IsFixedPrice { get; set; }
        [JsonProperty("fixed_price")]
        public double FixedPrice { get; set; }
        [JsonProperty("good_type")]
        public int GoodType { get; set; }
        /// <summary>
        /// CurrencyRate, VatFlag and CurrencyId default to 1 and Currency defaults to "EUR", so
        /// untouched rows send those values.
        /// </summary>
        [JsonProperty("currency_rate")]
        public double CurrencyRate { get; set; } = 1;
        [JsonProperty("vat_value")]
        public double VatValue { get; set; }
        [JsonProperty("vat_flag")]
        public int VatFlag { get; set; } = 1;
        [JsonProperty("operation_id")]
        public int OperationId { get; set; }
        /// <summary>
        /// LotGoodId is nullable, while LotId below is a non-null int defaulting to 1, so every row
        /// sends a lot_id.
        /// </summary>
        [JsonProperty("lot_good_id")]
        public int? LotGoodId { get; set; }
        [JsonProperty("currency_id")]
        public int CurrencyId { get; set; } = 1;
        [JsonProperty("currency")]
        public string Currency { get; set; } = "EUR";
        [JsonProperty("serial_no")]
        public string? SerialNo { get; set; }
        [JsonProperty("end_date")]
        public string? EndDate { get; set; }
        [JsonProperty("production_date")]
        public string? ProductionDate { get; set; }
        [JsonProperty("location")]
        public string? Location { get; set; }
        [JsonProperty("note")]
        public string? Note { get; set; }
        /// <summary>
        /// Defaults to "NA" and, unlike the batch lines' Lot, is declared non-nullable.
        /// </summary>
        [JsonProperty("lot_name")]
        public string LotName { get; set; } = "NA";
        [JsonProperty("lot_id")]
        public int LotId { get; set; } = 1;
    }
}
