/*
 * Holds the recapitulation report as flat count and sum pairs for sales, issued and received
 * invoices, deliveries, storno, credit notes and reclamations. These are followed by the income,
 * expense, cash on hand and stock value totals. All fields are plain numbers, so a key missing
 * from the response reads as 0.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// Response body for GET api/mobileapp/usr/recapitulation-report.
    /// </summary>
    public class RecapitulationReportResponse
    {
        /// <summary>
        /// Each count is followed by its sum. Counts are int and sums are double.
        /// </summary>
        [JsonProperty("sales_count")]
        public int SalesCount { get; set; }

        [JsonProperty("sales_sum")]
        public double SalesSum { get; set; }

        [JsonProperty("invoices_issued_count")]
        public int InvoicesIssuedCount { get; set; }

        [JsonProperty("invoices_issued_sum")]
        public double InvoicesIssuedSum { get; set; }

        [JsonProperty("deliveries_count")]
        public int DeliveriesCount { get; set; }

        [JsonProperty("deliveries_sum")]
        public double DeliveriesSum { get; set; }

        [JsonProperty("invoices_received_count")]
        public int InvoicesReceivedCount { get; set; }

        [JsonProperty("invoices_received_sum")]
        public double InvoicesReceivedSum { get; set; }

        [JsonProperty("storno_count")]
        public int StornoCount { get; set; }

        [JsonProperty("storno_sum")]
        public double StornoSum { get; set; }

        [JsonProperty("credit_notes_count")]
        public int CreditNotesCount { get; set; }

        [JsonProperty("credit_notes_sum")]
        public double CreditNotesSum { get; set; }

        [JsonProperty("reclamation_count")]
        public int ReclamationCount { get; set; }

        [JsonProperty("reclamation_sum")]
        public double ReclamationSum { get; set; }

        /// <summary>
        /// These four totals have no matching count field.
        /// </summary>
        [JsonProperty("income_sum")]
        public double IncomeSum { get; set; }

        [JsonProperty("expense_sum")]
        public double ExpenseSum { get; set; }

        [JsonProperty("cash_on_hand")]
        public double CashOnHand { get; set; }

        [JsonProperty("stock_value")]
        public double StockValue { get; set; }
    }
}
