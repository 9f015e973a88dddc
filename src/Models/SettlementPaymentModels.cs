/*
 * Models a payment settled against a partner's documents. The request carries a total amount, a
 * payment type and an optional split across documents. The response reports the requested, settled
 * and remaining amounts, together with the amount actually applied to each document.
 * PaymentTypeResponse lists the selectable payment types, and SettlementPaymentReportResponse is
 * one row of the settlement report. Documents are identified by operation type and document number
 * throughout.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// Request body for POST api/mobileapp/usr/settle-payments.
    /// </summary>
    public class SettlePaymentsRequest
    {
        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("amount")]
        public double Amount { get; set; }

        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("transaction_number")]
        public string? TransactionNumber { get; set; }

        /// <summary>
        /// Defaults to 1 when the caller does not set it. Documents starts empty, so a request can
        /// name no documents at all.
        /// </summary>
        [JsonProperty("payment_type")]
        public int PaymentType { get; set; } = 1;

        [JsonProperty("documents")]
        public List<SettleDocumentRequest> Documents { get; set; } = new();
    }

    /// <summary>
    /// Optional per-document requested distribution.
    /// </summary>
    public class SettleDocumentRequest
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        /// <summary>
        /// This is nullable, unlike the amount in SettledPaymentItem, so a document can be listed
        /// without a requested amount.
        /// </summary>
        [JsonProperty("amount")]
        public double? Amount { get; set; }
    }

    /// <summary>
    /// PaymentMethod is an int code that report rows also carry, alongside the payment type id and
    /// name.
    /// </summary>
    public class PaymentTypeResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("payment_method")]
        public int PaymentMethod { get; set; }
    }

    public class SettledPaymentItem
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("amount")]
        public double Amount { get; set; }
    }

    /// <summary>
    /// POST api/mobileapp/usr/settle-payments response.
    /// </summary>
    public class SettlePaymentsResponse
    {
        /// <summary>
        /// Ok starts as true, so a response body without an ok key reads as success.
        /// </summary>
        [JsonProperty("ok")]
        public bool Ok { get; set; } = true;

        /// <summary>
        /// The three totals are taken as received, and this class computes none of them.
        /// </summary>
        [JsonProperty("requested_amount")]
        public double RequestedAmount { get; set; }

        [JsonProperty("settled_amount")]
        public double SettledAmount { get; set; }

        [JsonProperty("remaining_amount")]
        public double RemainingAmount { get; set; }

        /// <summary>Per-document actual settled amounts.</summary>
        [JsonProperty("settled")]
        public List<SettledPaymentItem> Settled { get; set; } = new();
    }

    /// <summary>
    /// One row in the settlement payment report.
    /// </summary>
    public class SettlementPaymentReportResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        [JsonProperty("partner_id")]
        public int PartnerId { get; set; }

        [JsonProperty("partner_name")]
        public string PartnerName { get; set; } = string.Empty;

        [JsonProperty("amount")]
        public double Amount { get; set; }

        /// <summary>
        /// Each report row carries the payment type's id, name and method together, so it can be
        /// shown without a separate lookup.
        /// </summary>
        [JsonProperty("payment_type_id")]
        public int PaymentTypeId { get; set; }

        [JsonProperty("payment_type_name")]
        public string PaymentTypeName { get; set; } = string.Empty;

        [JsonProperty("payment_method")]
        public int PaymentMethod { get; set; }

        [JsonProperty("user_real_time")]
        public DateTime? UserRealTime { get; set; }
    }
}
