using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>Тяло за POST sync-log и sync-partial-log (касиер + обект + изградени периоди от каса).</summary>
    public class MobileSyncLogRequest
    {
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
        [JsonProperty("object_name")]
        public string? ObjectName { get; set; }
        [JsonProperty("device_name")]
        public string? DeviceName { get; set; }
        /// <summary>
        /// Amount settled over the period the log covers.
        /// </summary>
        [JsonProperty("settled_amount")]
        public double SettledAmount { get; set; }
        /// <summary>
        /// Lowest and highest invoice numbers issued, as strings, so leading zeros and prefixes are
        /// kept.
        /// </summary>
        [JsonProperty("issued_invoice_min")]
        public string? IssuedInvoiceMin { get; set; }
        [JsonProperty("issued_invoice_max")]
        public string? IssuedInvoiceMax { get; set; }
        /// <summary>
        /// Count of invoices the server has received.
        /// </summary>
        [JsonProperty("received_invoice_count")]
        public int ReceivedInvoiceCount { get; set; }
        /// <summary>sync-log: винаги "full" (единственият режим). sync-partial-log: "partial".</summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "full";
        /// <summary>Само за sync-partial-log. Празно при sync-log — гаранция, че серверът пази старите периоди.</summary>
        [JsonProperty("acct_ranges")]
        public List<MobileSyncAcctRangeDto> AcctRanges { get; set; } = new();
    }

    /// <summary>
    /// One range of document numbers; both ends are inclusive by name only, the server decides.
    /// </summary>
    public class MobileSyncAcctRangeDto
    {
        /// <summary>
        /// Which document series the range belongs to.
        /// </summary>
        [JsonProperty("kind")]
        public string? Kind { get; set; }
        [JsonProperty("min_acct")]
        public int MinAcct { get; set; }
        [JsonProperty("max_acct")]
        public int MaxAcct { get; set; }
    }
}
