/*
 * Wraps the next invoice number as a string, which stays empty when the reply omits it.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class NextInvoiceNumberResponse
    {
        [JsonProperty("invoice_number")]
        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
