using System;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// POST api/mobileapp/usr/fiscal-allocate-unp.
    /// Call before registering the sale on the ECR so the bon carries the reserved counter.
    /// </summary>
    public class FiscalAllocateUnpResponse
    {
        /// <summary>
        /// The server reserves this counter, so each call uses up a number; call it once for each
        /// sale.
        /// </summary>
        [JsonProperty("unp_counter")]
        public long UnpCounter { get; set; }

        /// <summary>
        /// The formatted UNP string that the fiscal bon carries.
        /// </summary>
        [JsonProperty("unp")]
        public string Unp { get; set; } = string.Empty;

        [JsonProperty("unp_description")]
        public string UnpDescription { get; set; } = string.Empty;

        [JsonProperty("ecr_id")]
        public string EcrId { get; set; } = string.Empty;

        [JsonProperty("user_code")]
        public string UserCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// GET /fiscal-unp-counter — read-only diagnostic; does NOT reserve a counter.
    /// </summary>
    public class FiscalUnpCounterState
    {
        /// <summary>
        /// Read only: MaxCounter is the last one used and NextCounter is what the next allocation
        /// would give.
        /// </summary>
        [JsonProperty("max_counter")]
        public long MaxCounter { get; set; }

        [JsonProperty("next_counter")]
        public long NextCounter { get; set; }

        [JsonProperty("user_code")]
        public string UserCode { get; set; } = string.Empty;

        [JsonProperty("ecr_id")]
        public string EcrId { get; set; } = string.Empty;
    }

    /// <summary>POST api/mobileapp/usr/record-ecr-receipt.</summary>
    public class RecordEcrReceiptRequest
    {
        /// <summary>
        /// Records a receipt printed on the ECR against a sale document.
        /// </summary>
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        /// <summary>Returned by fiscal-allocate-unp.</summary>
        [JsonProperty("unp_counter")]
        public long UnpCounter { get; set; }

        /// <summary>
        /// Pass the counter and description exactly as fiscal-allocate-unp returned them.
        /// </summary>
        [JsonProperty("unp_description")]
        public string UnpDescription { get; set; } = string.Empty;

        [JsonProperty("ecr_id")]
        public string EcrId { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 1 when left unset.
        /// </summary>
        [JsonProperty("receipt_type")]
        public int ReceiptType { get; set; } = 1;

        /// <summary>
        /// Receipt id and date come from the ECR after the receipt prints.
        /// </summary>
        [JsonProperty("receipt_id")]
        public long ReceiptId { get; set; }

        [JsonProperty("receipt_date")]
        public DateTime? ReceiptDate { get; set; }

        [JsonProperty("total")]
        public double Total { get; set; }
    }

    public class RecordEcrReceiptResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; } = true;
    }

    /// <summary>
    /// GET api/mobileapp/usr/fiscal-source-receipt — the interim receipt row for a fiscal sale.
    /// </summary>
    public class FiscalSourceReceiptResponse
    {
        /// <summary>
        /// Lets a later fiscal receipt reuse the interim receipt's UNP, user and ECR.
        /// </summary>
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("unp")]
        public string Unp { get; set; } = string.Empty;

        /// <summary>Interim receipt id; 0 if none.</summary>
        [JsonProperty("receipt_id")]
        public long ReceiptId { get; set; }

        /// <summary>Interim receipt timestamp; null if none.</summary>
        [JsonProperty("receipt_date")]
        public DateTime? ReceiptDate { get; set; }

        /// <summary>Interim receipt total.</summary>
        [JsonProperty("total")]
        public double Total { get; set; }

        /// <summary>User code who executed the original sale.</summary>
        [JsonProperty("sale_user_code")]
        public string SaleUserCode { get; set; } = string.Empty;

        /// <summary>ECR id the interim receipt was printed on — empty when none.</summary>
        [JsonProperty("ecr_id")]
        public string EcrId { get; set; } = string.Empty;
    }
}
