using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    /// <summary>Writes into the ERP that the offline backup restore replays.</summary>
    public partial class TelbebexDbService
    {
        // ── SKELETON: bodies below are filled by the offline backup restore issue ──
        public Task<dynamic> CreateGoodAsync(CreateGoodRequest request) => throw new NotImplementedException();
        public Task<dynamic> CreatePartnerAsync(CreatePartnerRequest request) => throw new NotImplementedException();
        public Task AddPartnerFavoriteAsync(int partnerId, int goodId, int objectId, int userId, int operatorId) => throw new NotImplementedException();
        public Task RemovePartnerFavoriteAsync(int partnerId, int goodId) => throw new NotImplementedException();
        public Task<SettlePaymentsResponse> SettlePartnerPaymentsAsync(SettlePaymentsRequest request) => throw new NotImplementedException();
        public Task<RecordEcrReceiptResponse> RecordEcrReceiptAsync(RecordEcrReceiptRequest request) => throw new NotImplementedException();
        public Task<CreateDeliveryInvoiceReceiptResponse> CreateDeliveryInvoiceReceiptAsync(CreateDeliveryInvoiceReceiptRequest request) => throw new NotImplementedException();
        public Task<CreateInvoiceResponse> CreateInvoiceAsync(CreateInvoiceRequest request) => throw new NotImplementedException();
        public Task<CreateCreditNoteResponse> CreateCreditNoteAsync(CreateCreditNoteRequest request) => throw new NotImplementedException();
        public Task<CreateOperationsBatchResult> CreateOperationsBatchAsync(List<CreateOperationLineDto> lines) => throw new NotImplementedException();
    }

    /// <summary>The document number (Acct) that a batch of operation lines was written under.</summary>
    public class CreateOperationsBatchResult
    {
        public int AccountingDocNum { get; set; }
    }
}
