/*
 * Holds the reply to issuing an invoice for deliveries: an ok flag, the invoice number and the
 * delivery documents it covers as InvoiceSaleRef items.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class CreateDeliveryInvoiceReceiptResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; } = true;
        [JsonProperty("invoice_number")]
        public string InvoiceNumber { get; set; } = string.Empty;
        [JsonProperty("deliveries")]
        public List<InvoiceSaleRef> Deliveries { get; set; } = new();
    }
}
