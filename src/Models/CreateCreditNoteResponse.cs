/*
 * Holds the reply to a credit note creation: an ok flag, the assigned credit note number and the
 * related invoice's number and date.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models;

public class CreateCreditNoteResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; } = true;
    [JsonProperty("credit_note_number")]
    public string CreditNoteNumber { get; set; } = string.Empty;
    [JsonProperty("related_invoice_number")]
    public string RelatedInvoiceNumber { get; set; } = string.Empty;
    [JsonProperty("related_invoice_date")]
    public DateTime? RelatedInvoiceDate { get; set; }
}
