/*
 * Carries two server responses. The first is the stock report for one object, with a total value
 * and rows giving a good's quantity, unit price and stock value. The second is a transfer request
 * suggestion between a work object and a source object, over analysis and cover periods counted in
 * whole days, with lines per good. Both classes only hold values read from the response and
 * compute nothing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// GET api/mobileapp/usr/stock-report.
    /// </summary>
    public class StockReportResponse
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("total_value")]
        public double TotalValue { get; set; }

        /// <summary>
        /// Rows starts empty, so a response without a rows key gives an empty list rather than
        /// null.
        /// </summary>
        [JsonProperty("rows")]
        public List<StockReportRowResponse> Rows { get; set; } = new();
    }

    public class StockReportRowResponse
    {
        [JsonProperty("good_id")]
        public int GoodId { get; set; }

        [JsonProperty("code")]
        public string? Code { get; set; }

        [JsonProperty("barcode1")]
        public string? Barcode1 { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("measure1")]
        public string? Measure1 { get; set; }

        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        [JsonProperty("unit_price")]
        public double UnitPrice { get; set; }

        [JsonProperty("stock_value")]
        public double StockValue { get; set; }
    }

    /// <summary>POST api/mobileapp/usr/transfer-requests/suggest</summary>
    public class TransferRequestSuggestResponse
    {
        [JsonProperty("work_object_id")]
        public int WorkObjectId { get; set; }

        [JsonProperty("source_object_id")]
        public int SourceObjectId { get; set; }

        [JsonProperty("analysis_days")]
        public int AnalysisDays { get; set; }

        [JsonProperty("cover_days")]
        public int CoverDays { get; set; }

        [JsonProperty("lines")]
        public List<TransferRequestSuggestLineResponse> Lines { get; set; } = new();
    }

    public class TransferRequestSuggestLineResponse
    {
        /// <summary>
        /// Each line is keyed by good id. Its text fields are nullable and may arrive as null.
        /// </summary>
        [JsonProperty("good_id")]
        public int GoodId { get; set; }

        [JsonProperty("code")]
        public string? Code { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("measure1")]
        public string? Measure1 { get; set; }

        /// <summary>
        /// The sales figures, the current, source and target quantities and the suggested quantity
        /// are all received values. Their relation to one another is not computed here.
        /// </summary>
        [JsonProperty("total_sold")]
        public double TotalSold { get; set; }

        [JsonProperty("days_with_sales")]
        public int DaysWithSales { get; set; }

        [JsonProperty("daily_rate")]
        public double DailyRate { get; set; }

        [JsonProperty("current_qty")]
        public double CurrentQty { get; set; }

        [JsonProperty("source_qty")]
        public double SourceQty { get; set; }

        [JsonProperty("target_qty")]
        public double TargetQty { get; set; }

        [JsonProperty("suggested_qty")]
        public double SuggestedQty { get; set; }
    }
}
