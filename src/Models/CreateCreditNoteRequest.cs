/*
 * Describes a credit note to be created, with each property mapped to a snake_case JSON key
 * through Newtonsoft attributes. It names the partner, object, user and operator ids and embeds
 * the credit note as an InvoiceSaleRef. It also ties the note back to a source sale document
 * number and to a related invoice number and date.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models;

public class CreateCreditNoteRequest
{
    [JsonProperty("partner_id")]
    public int PartnerId { get; set; }
    [JsonProperty("object_id")]
    public int ObjectId { get; set; }
    [JsonProperty("user_id")]
    public int UserId { get; set; }
    [JsonProperty("operator_id")]
    public int OperatorId { get; set; }
    [JsonProperty("credit_note")]
    public InvoiceSaleRef CreditNote { get; set; } = new();
    [JsonProperty("payment_type")]
    public int PaymentType { get; set; } = 1;
    [JsonProperty("use_settlement_payment_type")]
    public bool UseSettlementPaymentType { get; set; }
    [JsonProperty("recipient")]
    public string? Recipient { get; set; }
    [JsonProperty("source_sale_document_number")]
    public int SourceSaleDocumentNumber { get; set; }
    [JsonProperty("related_invoice_number")]
    public string RelatedInvoiceNumber { get; set; } = string.Empty;
    [JsonProperty("related_invoice_date")]
    public DateTime? RelatedInvoiceDate { get; set; }
    [JsonProperty("credit_note_date")]
    public DateTime? CreditNoteDate { get; set; }
    [JsonProperty("requested_credit_note_number")]
    public string? RequestedCreditNoteNumber { get; set; }
    /// <summary>
    /// A plain flag in the body; nothing in this class checks it against RequestedCreditNoteNumber.
    /// </summary>
    [JsonProperty("allow_credit_note_number_gap")]
    public bool AllowCreditNoteNumberGap { get; set; }
}
