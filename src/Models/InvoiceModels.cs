/*
 * Carries the JSON bodies exchanged with the invoice endpoints: a list of document numbers that
 * own a fiscal bon, rows for sales not yet invoiced, metadata for one sale document, and two
 * request bodies that create an invoice from sales or from deliveries. Each property is bound to a
 * snake_case key through JsonProperty, so renaming a C# property leaves the wire format unchanged,
 * while editing a key string changes it. A sale is identified by the pair of operation type and
 * document number, which InvoiceSaleRef carries inside both create requests. Lists start empty, so
 * an unset list serialises as an empty array rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// GET api/mobileapp/usr/sale-accts-with-fiscal-bon — document numbers owning at least one fiscal bon.
    /// </summary>
    public class SaleAcctsWithFiscalBonResponse
    {
        /// <summary>
        /// Holds only document numbers, without operation types. A response that leaves out the key
        /// keeps the initial empty list rather than null.
        /// </summary>
        [JsonProperty("acct_numbers")]
        public List<int> AcctNumbers { get; set; } = new();
    }

    /// <summary>
    /// One sale row not yet linked to an invoice. The nullable fields stay null when the response
    /// omits them or sends null.
    /// </summary>
    public class UninvoicedSaleResponse
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("doc_date")]
        public DateTime? DocDate { get; set; }

        [JsonProperty("doc_total")]
        public double DocTotal { get; set; }

        [JsonProperty("operator_name")]
        public string? OperatorName { get; set; }

        [JsonProperty("object_name")]
        public string? ObjectName { get; set; }

        [JsonProperty("user_real_time")]
        public DateTime? UserRealTime { get; set; }

        /// <summary>
        /// This is nullable, so a sale with no settlement payment type can be told apart from type
        /// 0.
        /// </summary>
        [JsonProperty("settlement_payment_type")]
        public int? SettlementPaymentType { get; set; }
    }

    /// <summary>
    /// HasInvoice, OpenAmount and HasFiscalBon are plain values, so a missing key reads as false or
    /// 0 rather than as unknown.
    /// </summary>
    public class SaleDocumentMetaResponse
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("has_invoice")]
        public bool HasInvoice { get; set; }

        [JsonProperty("invoice_number")]
        public string? InvoiceNumber { get; set; }

        [JsonProperty("open_amount")]
        public double OpenAmount { get; set; }

        [JsonProperty("related_invoice_number")]
        public string? RelatedInvoiceNumber { get; set; }

        [JsonProperty("related_invoice_date")]
        public DateTime? RelatedInvoiceDate { get; set; }

        [JsonProperty("document_date")]
        public DateTime? DocumentDate { get; set; }

        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }

        [JsonProperty("partner_name")]
        public string? PartnerName { get; set; }

        [JsonProperty("user_real_time")]
        public DateTime? UserRealTime { get; set; }

        [JsonProperty("document_total")]
        public double DocumentTotal { get; set; }

        [JsonProperty("has_fiscal_bon")]
        public bool HasFiscalBon { get; set; }
    }

    /// <summary>
    /// Identifies one source document by its operation type and document number. Both create
    /// requests use it for their lists.
    /// </summary>
    public class InvoiceSaleRef
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }
    }

    /// <summary>
    /// Both booleans default to false, so an invoice number gap and the settlement payment type
    /// stay off unless the caller sets them. Under default serializer settings, an unset
    /// InvoiceDate or RequestedInvoiceNumber is sent as null.
    /// </summary>
    public class CreateInvoiceRequest
    {
        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }

        [JsonProperty("recipient")]
        public string? Recipient { get; set; }

        [JsonProperty("requested_invoice_number")]
        public string? RequestedInvoiceNumber { get; set; }

        [JsonProperty("allow_invoice_number_gap")]
        public bool AllowInvoiceNumberGap { get; set; }

        [JsonProperty("use_settlement_payment_type")]
        public bool UseSettlementPaymentType { get; set; }

        /// <summary>Source sales to link to the invoice.</summary>
        [JsonProperty("sales")]
        public List<InvoiceSaleRef> Sales { get; set; } = new();

        /// <summary>
        /// Defaults to 1.
        /// </summary>
        [JsonProperty("payment_type")]
        public int PaymentType { get; set; } = 1;

        /// <summary>
        /// Invoice date.
        /// </summary>
        [JsonProperty("invoice_date")]
        public DateTime? InvoiceDate { get; set; }
    }

    /// <summary>
    /// Request body for POST api/mobileapp/usr/create-delivery-invoice-receipt.
    /// </summary>
    public class CreateDeliveryInvoiceReceiptRequest
    {
        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("invoice_date")]
        public DateTime? InvoiceDate { get; set; }

        /// <summary>
        /// Same semantics as <see cref="CreateInvoiceRequest.PaymentType"/>.
        /// </summary>
        [JsonProperty("payment_type")]
        public int PaymentType { get; set; } = 1;

        /// <summary>
        /// Unlike CreateInvoiceRequest, the invoice number here is a non-null string that starts
        /// empty. This request has no operator, recipient or gap flags.
        /// </summary>
        [JsonProperty("invoice_number")]
        public string InvoiceNumber { get; set; } = string.Empty;

        /// <summary>
        /// Delivery sales to link to the new invoice.
        /// </summary>
        [JsonProperty("deliveries")]
        public List<InvoiceSaleRef> Deliveries { get; set; } = new();
    }
}
