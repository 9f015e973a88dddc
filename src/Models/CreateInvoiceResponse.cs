/*
 * Holds the reply to invoice creation: an ok flag, the assigned invoice number and the covered
 * sale documents as InvoiceSaleRef items.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class CreateInvoiceResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; } = true;
        [JsonProperty("invoice_number")]
        public string InvoiceNumber { get; set; } = string.Empty;
        [JsonProperty("sales")]
        public List<InvoiceSaleRef> Sales { get; set; } = new();
    }
}
