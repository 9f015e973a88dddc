/*
 * Describes the bodies of a price rule preview. Each PriceRulePreviewRequest holds one document
 * line with its good, partner, object, prices, quantity and descriptive fields. It can be sent
 * alone, inside a batch list, or inside a live preview wrapper tagged with an app string. A
 * single-line response reports the initial and final price and discount, an optional final
 * quantity and note, messages and the applied rules. The batch response wraps a list of such
 * results together with a stop message, goods to add and the ids of matched global add-good rules.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class PriceRulePreviewRequest
    {
        /// <summary>
        /// Every key is bound explicitly, so the snake_case strings, not the property names, define
        /// the wire format.
        /// </summary>
        [JsonProperty("operation_type")]    public int     OperationType  { get; set; }
        [JsonProperty("good_id")]           public int     GoodId         { get; set; }
        [JsonProperty("partner_id")]        public int     PartnerId      { get; set; }
        [JsonProperty("partner_group")]     public string? PartnerGroup   { get; set; }
        [JsonProperty("object_group")]      public string? ObjectGroup    { get; set; }
        [JsonProperty("object_id")]         public int     ObjectId       { get; set; }
        [JsonProperty("date")]              public DateTime? Date         { get; set; }
        [JsonProperty("price")]             public double  Price          { get; set; }

        /// <summary>
        /// The purchase price and ten sale price levels travel as separate numbers rather than as
        /// an array. An unset level is sent as 0, not null.
        /// </summary>
        [JsonProperty("good_price_in")]     public double  GoodPriceIn    { get; set; }
        [JsonProperty("good_price_out_1")]  public double  GoodPriceOut1  { get; set; }
        [JsonProperty("good_price_out_2")]  public double  GoodPriceOut2  { get; set; }
        [JsonProperty("good_price_out_3")]  public double  GoodPriceOut3  { get; set; }
        [JsonProperty("good_price_out_4")]  public double  GoodPriceOut4  { get; set; }
        [JsonProperty("good_price_out_5")]  public double  GoodPriceOut5  { get; set; }
        [JsonProperty("good_price_out_6")]  public double  GoodPriceOut6  { get; set; }
        [JsonProperty("good_price_out_7")]  public double  GoodPriceOut7  { get; set; }
        [JsonProperty("good_price_out_8")]  public double  GoodPriceOut8  { get; set; }
        [JsonProperty("good_price_out_9")]  public double  GoodPriceOut9  { get; set; }
        [JsonProperty("good_price_out_10")] public double  GoodPriceOut10 { get; set; }
        [JsonProperty("discount")]          public double  Discount       { get; set; }
        [JsonProperty("qtty")]              public double  Qtty           { get; set; }

        [JsonProperty("goods_group_code")]  public string? GoodsGroupCode { get; set; }
        [JsonProperty("user_id")]           public int UserId             { get; set; }

        [JsonProperty("user_group")]         public string? UserGroup        { get; set; }

        [JsonProperty("good_barcode1")]      public string? GoodBarcode1     { get; set; }
        [JsonProperty("good_barcode2")]      public string? GoodBarcode2     { get; set; }
        [JsonProperty("good_barcode3")]      public string? GoodBarcode3     { get; set; }
        [JsonProperty("good_catalog1")]      public string? GoodCatalog1     { get; set; }
        [JsonProperty("good_catalog2")]      public string? GoodCatalog2     { get; set; }
        [JsonProperty("good_catalog3")]      public string? GoodCatalog3     { get; set; }
        [JsonProperty("good_name")]          public string? GoodName         { get; set; }

        /// <summary>
        /// This value is read and written through FlexibleLotEndDateJsonConverter instead of
        /// Newtonsoft's default date handling, so the accepted formats are whatever that converter
        /// allows.
        /// </summary>
        [JsonProperty("lot_end_date")]
        [JsonConverter(typeof(FlexibleLotEndDateJsonConverter))]
        public DateTime? LotEndDate { get; set; }

        [JsonProperty("note")]               public string? Note             { get; set; }
    }

    /// <summary>
    /// No property carries JsonProperty, so under default settings each one is matched by its C#
    /// name.
    /// </summary>
    public class PriceRuleMatch
    {
        public int    Id       { get; set; }
        public string Name     { get; set; } = string.Empty;
        public string Effect   { get; set; } = string.Empty;
        public int    Priority { get; set; }
        public double Value    { get; set; }
    }

    public class PriceRulePreviewBatchRequest
    {
        [JsonProperty("requests")] public List<PriceRulePreviewRequest> Requests { get; set; } = new();
    }

    /// <summary>
    /// Carries the same request list as the batch form, plus an App string that starts empty rather
    /// than null.
    /// </summary>
    public class PriceRuleLivePreviewRequest
    {
        [JsonProperty("app")]      public string App                          { get; set; } = "";
        [JsonProperty("requests")] public List<PriceRulePreviewRequest> Requests { get; set; } = new();
    }

    public class PriceRulePreviewResponse
    {
        /// <summary>
        /// These four values use their C# names as JSON keys, unlike the snake_case keys below.
        /// FinalQtty is nullable, so a response with no quantity change can be told apart from a
        /// quantity of 0.
        /// </summary>
        public double InitialPrice   { get; set; }
        public double InitialDiscount{ get; set; }
        public double FinalPrice     { get; set; }
        public double FinalDiscount  { get; set; }

        [JsonProperty("final_qtty")]
        public double? FinalQtty { get; set; }

        [JsonProperty("final_note")]
        public string? FinalNote { get; set; }

        [JsonProperty("stop_message")]
        public string? StopMessage { get; set; }

        [JsonProperty("messages")]
        public List<string> Messages { get; set; } = new();

        public List<PriceRuleMatch> AppliedRules { get; set; } = new();
    }

    /// <summary>
    /// This StopMessage applies to the whole batch and is separate from any stop message in the
    /// individual Results.
    /// </summary>
    public class PriceRuleBatchPreviewResponse
    {
        [JsonProperty("stop_message")]
        public string? StopMessage { get; set; }

        [JsonProperty("results")]
        public List<PriceRulePreviewResponse> Results { get; set; } = new();

        [JsonProperty("messages")]
        public List<string> Messages { get; set; } = new();

        [JsonProperty("added_goods")]
        public List<PriceRuleAddedGood> AddedGoods { get; set; } = new();

        // Ids of rules that fired AddGlobalGood.
        [JsonProperty("matched_add_global_good_rules")]
        public List<int> MatchedAddGlobalGoodRules { get; set; } = new();
    }

    // Extra goods that global AddGoodToDocument rules want to add to the document.
    public class PriceRuleAddedGood
    {
        [JsonProperty("good_id")]    public int    GoodId   { get; set; }
        [JsonProperty("qtty")]       public double Qtty     { get; set; }
        [JsonProperty("price_out")]  public double PriceOut { get; set; }
    }
}
