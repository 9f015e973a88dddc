/*
 * Writes goods, partners, partner favourites, payments, fiscal receipt records, invoices, credit
 * notes and stock operations straight into the ERP's SQL Server tables through Dapper. Each public
 * method opens its own connection. Methods that check before writing or touch several rows do so
 * in one transaction, and take UPDLOCK, HOLDLOCK on the rows they read, so concurrent callers on
 * the same numbering or debts wait instead of racing; a failed check throws before commit, so
 * nothing is written. Operation batches write operation rows, Store balances and a Payments debt
 * row (Mode -1), and SettlePartnerPaymentsAsync later reads those debt rows and adds payment rows
 * (Mode 1) against them. Invoices, delivery receipts and credit notes attach a documents row to
 * existing operation documents, refuse documents that already carry a number, and draw their own
 * numbers from one shared sequence.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    /// <summary>Writes into the ERP that the offline backup restore replays.</summary>
    public partial class TelbebexDbService
    {
        /// <summary>Partner favourite goods of the mobile app; the ERP has no table of its own for them.</summary>
        private const string FavoritesTableSql = """
            IF OBJECT_ID(N'[dbo].[PartnersFavoriteGoods]', N'U') IS NULL
                CREATE TABLE [dbo].[PartnersFavoriteGoods] (
                    [ID] int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
                    [PartnerID] int NOT NULL,
                    [GoodID] int NOT NULL,
                    [ObjectID] int NOT NULL,
                    [UserID] int NOT NULL,
                    [OperatorID] int NOT NULL,
                    [UserRealTime] datetime NOT NULL DEFAULT GETDATE());
            """;

        // Invoices, debit and credit notes share one numbering; delivery (OperType 1) documents carry
        // the supplier's own numbers and stay out of it.
        private const string OwnInvoiceNumbersFilter = "[DocumentType] IN (0, 1, 2, 109) AND [OperType] NOT IN (1, 101)";

        /// <summary>
        /// Rejects a blank name before opening a connection. Other text fields are trimmed and a
        /// null becomes empty text, but the description is stored untrimmed. Type and TaxGroup are
        /// written as given. The result is a dynamic row whose id property holds the new Goods ID.
        /// </summary>
        public async Task<dynamic> CreateGoodAsync(CreateGoodRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                throw new InvalidOperationException("Липсва име на стоката.");

            await using var conn = await OpenAsync();
            // SCOPE_IDENTITY instead of OUTPUT: replicated tables carry triggers, which OUTPUT without INTO refuses.
            return await conn.QuerySingleAsync(
                """
                INSERT INTO [Goods] ([Code], [Name], [BarCode1], [Catalog1], [Description], [Measure1], [GroupID], [Type], [TaxGroup], [Deleted])
                VALUES (@code, @name, @barcode, @catalog, @description, @measure, @groupId, @type, @taxGroup, 0);
                SELECT CAST(SCOPE_IDENTITY() AS int) AS id;
                """,
                new
                {
                    code = request.Code?.Trim() ?? "",
                    name = request.Name.Trim(),
                    barcode = request.Barcode1?.Trim() ?? "",
                    catalog = request.Catalog1?.Trim() ?? "",
                    description = request.Description ?? "",
                    measure = request.Measure?.Trim() ?? "",
                    // No group chosen (0) goes to the ERP's default group 1.
                    groupId = request.GroupId > 0 ? request.GroupId : 1,
                    type = request.Type,
                    taxGroup = request.TaxGroupId
                });
        }

        /// <summary>
        /// Follows the same pattern as CreateGoodAsync. A blank company name throws, the trimmed
        /// name fills both Company and Company2, a missing discount becomes 0, and the result row
        /// carries the new Partners ID as id.
        /// </summary>
        public async Task<dynamic> CreatePartnerAsync(CreatePartnerRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Company))
                throw new InvalidOperationException("Липсва име на партньора.");

            await using var conn = await OpenAsync();
            return await conn.QuerySingleAsync(
                """
                INSERT INTO [Partners] ([Code], [Company], [Company2], [MOL], [City], [Address], [Phone], [eMail], [Discount], [CardNumber], [TaxNo], [Bulstat], [GroupID], [UserID], [Deleted])
                VALUES (@code, @company, @company, @mol, @city, @address, @phone, @email, @discount, @card, @taxNo, @bulstat, @groupId, @userId, 0);
                SELECT CAST(SCOPE_IDENTITY() AS int) AS id;
                """,
                new
                {
                    code = request.Code?.Trim() ?? "",
                    company = request.Company.Trim(),
                    mol = request.Mol?.Trim() ?? "",
                    city = request.City?.Trim() ?? "",
                    address = request.Address?.Trim() ?? "",
                    phone = request.Phone?.Trim() ?? "",
                    email = request.Email?.Trim() ?? "",
                    discount = request.Discount ?? 0,
                    card = request.CardNumber?.Trim() ?? "",
                    taxNo = request.TaxNo?.Trim() ?? "",
                    bulstat = request.Bulstat?.Trim() ?? "",
                    // -1 (no group chosen) goes to the ERP's default group 1.
                    groupId = request.GroupId > 0 ? request.GroupId : 1,
                    userId = request.UserId
                });
        }

        /// <summary>
        /// Runs the create-if-missing table statement on every call, so the first favourite ever
        /// added creates the table. The IF NOT EXISTS guard keys on partner and good only. Adding
        /// the same good again, even under another object, user or operator, writes nothing and
        /// keeps the first row's values.
        /// </summary>
        public async Task AddPartnerFavoriteAsync(int partnerId, int goodId, int objectId, int userId, int operatorId)
        {
            await using var conn = await OpenAsync();
            await conn.ExecuteAsync(FavoritesTableSql);
            await conn.ExecuteAsync(
                """
                IF NOT EXISTS (SELECT 1 FROM [PartnersFavoriteGoods] WHERE [PartnerID] = @partnerId AND [GoodID] = @goodId)
                    INSERT INTO [PartnersFavoriteGoods] ([PartnerID], [GoodID], [ObjectID], [UserID], [OperatorID])
                    VALUES (@partnerId, @goodId, @objectId, @userId, @operatorId);
                """,
                new { partnerId, goodId, objectId, userId, operatorId });
        }

        /// <summary>
        /// The OBJECT_ID guard lets a removal run before any favourite was ever added, without
        /// failing on a missing table. Removing a pair that is not there deletes nothing and raises
        /// no error.
        /// </summary>
        public async Task RemovePartnerFavoriteAsync(int partnerId, int goodId)
        {
            await using var conn = await OpenAsync();
            await conn.ExecuteAsync(
                """
                IF OBJECT_ID(N'[dbo].[PartnersFavoriteGoods]', N'U') IS NOT NULL
                    DELETE FROM [PartnersFavoriteGoods] WHERE [PartnerID] = @partnerId AND [GoodID] = @goodId;
                """,
                new { partnerId, goodId });
        }

        /// <summary>
        /// Spreads the amount over the partner's open documents: the listed ones in their order (up to
        /// each one's amount), else the oldest open sale-side debts of the object. A document's open
        /// amount is its debt row (Mode -1) less its payments (Mode &gt; 0).
        /// </summary>
        public async Task<SettlePaymentsResponse> SettlePartnerPaymentsAsync(SettlePaymentsRequest request)
        {
            if (request.PartnerId <= 0)
                throw new InvalidOperationException("Липсва партньор за разплащането.");
            // Amounts are rounded to cents first, so 12.3456 becomes 12.35, and anything that
            // rounds to 0 is rejected below.
            var amount = Math.Round(request.Amount, 2);
            if (amount <= 0)
                throw new InvalidOperationException("Сумата за разплащане трябва да е положителна.");

            // With explicit documents the lookup below spans all objects (objectId 0), because the
            // caller names the documents. Otherwise it is limited to the request's object when
            // that object is positive.
            var explicitDocs = request.Documents is { Count: > 0 };
            // Only the day of the settlement date is kept; a request with no date settles on
            // today.
            var date = (request.Date ?? DateTime.Now).Date;

            await using var conn = await OpenAsync();
            // The transaction keeps the open-amount read and the payment inserts together. The
            // UPDLOCK, HOLDLOCK hints hold the partner's Payments rows until commit, so two
            // settlements for the same partner cannot both spend the same open amount.
            await using var tx = conn.BeginTransaction();
            // Returns one row per document (OperType, Acct) that has at least one debt row.
            // OpenAmount is the debt rows less the payment rows, so a debt of 100 with payments of
            // 30 and 20 leaves 50 open. Sign comes from the debt rows, and the order puts the
            // oldest debt first, with ties broken by Acct.
            var open = (await conn.QueryAsync<OpenDocument>(
                """
                SELECT p.[OperType] AS OperType, p.[Acct] AS Acct,
                       CAST(SUM(CASE WHEN p.[Mode] = -1 THEN p.[Qtty] ELSE 0 END)
                          - SUM(CASE WHEN p.[Mode] > 0 THEN p.[Qtty] ELSE 0 END) AS float) AS OpenAmount,
                       CAST(MAX(CASE WHEN p.[Mode] = -1 THEN p.[Sign] END) AS int) AS Sign
                FROM [Payments] p WITH (UPDLOCK, HOLDLOCK)
                WHERE p.[PartnerID] = @partnerId
                  AND (@objectId <= 0 OR p.[ObjectID] = @objectId)
                GROUP BY p.[OperType], p.[Acct]
                HAVING SUM(CASE WHEN p.[Mode] = -1 THEN 1 ELSE 0 END) > 0
                ORDER BY MIN(CASE WHEN p.[Mode] = -1 THEN p.[Date] END), p.[Acct]
                """,
                new { partnerId = request.PartnerId, objectId = explicitDocs ? 0 : request.ObjectId },
                tx)).ToList();

            // Explicit documents keep the request's order and each one's wanted amount; a
            // requested document missing from the open list is dropped without error. Otherwise
            // every open document with a positive Sign that is not purchase-side is taken, oldest
            // first, with no cap (wanted is null).
            var targets = explicitDocs
                ? request.Documents
                    .Select(d => (Doc: open.FirstOrDefault(o => o.OperType == d.OperationType && o.Acct == d.DocumentNumber), Wanted: d.Amount))
                    .Where(t => t.Doc != null)
                    .ToList()
                : open
                    .Where(o => o.Sign > 0 && !IsPurchaseSide(o.OperType))
                    .Select(o => (Doc: (OpenDocument?)o, Wanted: (double?)null))
                    .ToList();

            var response = new SettlePaymentsResponse { RequestedAmount = amount };
            var remaining = amount;
            foreach (var (doc, wanted) in targets)
            {
                // Each part is the smallest of what is left to pay, the document's open amount and
                // the wanted cap. Paying 100 over documents open for 60 and 70 gives 60, then 40,
                // then stops; with a wanted 30 on the first document it gives 30, then 70. Fully
                // paid or overpaid documents, and a wanted 0, give a part of 0 or less and are
                // skipped.
                var part = Math.Round(Math.Min(Math.Min(remaining, doc!.OpenAmount), wanted ?? double.MaxValue), 2);
                if (part <= 0)
                    continue;

                // Each payment row is Mode 1 and copies the debt row's Sign. The settlement date
                // is used for both Date and EndDate. ObjectID is the request's object, even when
                // the document was found across all objects.
                await conn.ExecuteAsync(
                    """
                    INSERT INTO [Payments] ([OperType], [Acct], [PartnerID], [ObjectID], [UserID], [Qtty], [Mode], [Sign], [Date], [EndDate], [Type], [TransactionNumber], [UserRealTime])
                    VALUES (@operType, @acct, @partnerId, @objectId, @userId, @part, 1, @sign, @date, @date, @type, @transaction, GETDATE());
                    """,
                    new
                    {
                        operType = doc.OperType,
                        acct = doc.Acct,
                        partnerId = request.PartnerId,
                        objectId = request.ObjectId,
                        userId = request.UserId,
                        part,
                        sign = doc.Sign,
                        date,
                        type = request.PaymentType,
                        transaction = request.TransactionNumber ?? ""
                    },
                    tx);

                // The response lists each document actually paid and the amount, in the order they
                // were paid.
                response.Settled.Add(new SettledPaymentItem { OperationType = doc.OperType, DocumentNumber = doc.Acct, Amount = part });
                // Rounding after every step keeps the running remainder at whole cents, so it can
                // reach exactly 0 and end the loop.
                remaining = Math.Round(remaining - part, 2);
                if (remaining <= 0)
                    break;
            }

            await tx.CommitAsync();
            // When the open documents cannot absorb the whole amount, RemainingAmount reports the
            // unused part; no row is written for it.
            response.SettledAmount = Math.Round(amount - remaining, 2);
            response.RemainingAmount = remaining;
            return response;
        }

        /// <summary>
        /// Rejects a missing document number. The receipt is keyed by operation type, document,
        /// receipt id and device id, so repeating the call writes nothing more. The UNP text goes
        /// into Description and a missing receipt date becomes now. The response is the same
        /// whether or not a row was written.
        /// </summary>
        public async Task<RecordEcrReceiptResponse> RecordEcrReceiptAsync(RecordEcrReceiptRequest request)
        {
            if (request.DocumentNumber <= 0)
                throw new InvalidOperationException("Липсва номер на документа за фискалния бон.");

            await using var conn = await OpenAsync();
            // The same receipt of the same device is written once.
            await conn.ExecuteAsync(
                """
                IF NOT EXISTS (SELECT 1 FROM [ECRReceipts]
                               WHERE [OperType] = @operType AND [Acct] = @acct AND [ReceiptID] = @receiptId AND [ECRID] = @ecrId)
                    INSERT INTO [ECRReceipts] ([OperType], [Acct], [ReceiptID], [ReceiptDate], [ReceiptType], [ECRID], [Description], [Total])
                    VALUES (@operType, @acct, @receiptId, @receiptDate, @receiptType, @ecrId, @unp, @total);
                """,
                new
                {
                    operType = request.OperationType,
                    acct = request.DocumentNumber,
                    receiptId = request.ReceiptId,
                    receiptDate = request.ReceiptDate ?? DateTime.Now,
                    receiptType = request.ReceiptType,
                    ecrId = request.EcrId ?? "",
                    unp = request.UnpDescription ?? "",
                    total = request.Total
                });
            return new RecordEcrReceiptResponse();
        }

        /// <summary>
        /// Registers a supplier's invoice against one or more deliveries. It checks first and
        /// writes afterwards, all inside one transaction.
        /// </summary>
        public async Task<CreateDeliveryInvoiceReceiptResponse> CreateDeliveryInvoiceReceiptAsync(CreateDeliveryInvoiceReceiptRequest request)
        {
            // The supplier's number is trimmed here and compared trimmed in the query, so ' 123 '
            // and '123' count as the same invoice.
            var number = request.InvoiceNumber?.Trim() ?? "";
            if (number.Length == 0)
                throw new InvalidOperationException("Липсва номер на фактурата на доставчика.");
            if (request.Deliveries is not { Count: > 0 })
                throw new InvalidOperationException("Няма избрани доставки за фактурата.");

            await using var conn = await OpenAsync();
            await using var tx = conn.BeginTransaction();
            var op = _ops.BracketedTableName();
            // Counts documents rows of types 1 and 101 that already hold this invoice number and
            // whose operation rows are type 1 for the same partner, so the same number from
            // another supplier is allowed. The lock hints make a parallel registration of the same
            // number wait until commit.
            var registered = await conn.ExecuteScalarAsync<int>(
                $"""
                SELECT COUNT(*)
                FROM [documents] d WITH (UPDLOCK, HOLDLOCK)
                WHERE LTRIM(RTRIM(d.[InvoiceNumber])) = @number
                  AND d.[OperType] IN (1, 101)
                  AND EXISTS (SELECT 1 FROM {op} o
                              WHERE o.{OperationsTableColumns.Bracket(_ops.Acct)} = d.[Acct]
                                AND o.{OperationsTableColumns.Bracket(_ops.OperationType)} = 1
                                AND o.{OperationsTableColumns.Bracket(_ops.PartnerId)} = @partnerId)
                """,
                new { number, partnerId = request.PartnerId },
                tx);
            if (registered > 0)
                throw new InvalidOperationException($"Фактура № {number} от този доставчик вече е регистрирана.");

            // Every delivery is validated before any row is written. If one delivery is missing or
            // already holds an invoice, the method throws and the uncommitted transaction writes
            // none of them.
            foreach (var delivery in request.Deliveries)
            {
                await EnsureOperationDocumentAsync(conn, tx, delivery, "Доставка");
                var existing = await ExistingInvoiceNumberAsync(conn, tx, delivery);
                if (existing != null)
                    throw new InvalidOperationException($"Доставка №{delivery.DocumentNumber} вече е регистрирана с фактура № {existing}.");
            }

            var date = (request.InvoiceDate ?? DateTime.Now).Date;
            // Each delivery gets its own documents row with DocumentType 0 and the supplier's
            // number, with no recipient and no external reference.
            foreach (var delivery in request.Deliveries)
                await InsertDocumentAsync(conn, tx, delivery, number, date, 0, request.PaymentType, null, null, null);

            await tx.CommitAsync();
            return new CreateDeliveryInvoiceReceiptResponse { InvoiceNumber = number, Deliveries = request.Deliveries };
        }

        /// <summary>
        /// Invoices several sales under one new own number. It validates every sale, resolves the
        /// number, optionally takes the payment type from the first sale's last payment, then
        /// writes one documents row per sale.
        /// </summary>
        public async Task<CreateInvoiceResponse> CreateInvoiceAsync(CreateInvoiceRequest request)
        {
            if (request.Sales is not { Count: > 0 })
                throw new InvalidOperationException("Няма избрани продажби за фактуриране.");

            await using var conn = await OpenAsync();
            await using var tx = conn.BeginTransaction();
            foreach (var sale in request.Sales)
            {
                await EnsureOperationDocumentAsync(conn, tx, sale, "Продажба");
                var existing = await ExistingInvoiceNumberAsync(conn, tx, sale);
                if (existing != null)
                    throw new InvalidOperationException($"Продажба №{sale.DocumentNumber} вече е фактурирана (фактура № {existing}).");
            }

            // The number is resolved after the sale checks, so a failed check never takes up a
            // number. The locks taken in ResolveInvoiceNumberAsync hold until commit.
            var number = await ResolveInvoiceNumberAsync(conn, tx, request.RequestedInvoiceNumber, request.AllowInvoiceNumberGap);
            var paymentType = request.PaymentType;
            // Only the first sale's payments are consulted. If that sale has no payment (Mode >
            // 0), the request's payment type stays.
            if (request.UseSettlementPaymentType)
                paymentType = await SettlementPaymentTypeAsync(conn, tx, request.Sales[0].DocumentNumber, request.Sales[0].OperationType) ?? paymentType;

            var date = (request.InvoiceDate ?? DateTime.Now).Date;
            foreach (var sale in request.Sales)
                await InsertDocumentAsync(conn, tx, sale, number, date, 0, paymentType, request.Recipient, null, null);

            await tx.CommitAsync();
            return new CreateInvoiceResponse { InvoiceNumber = number, Sales = request.Sales };
        }

        /// <summary>
        /// Issues a credit note (DocumentType 2) on one operation document. Its number comes from
        /// the same sequence as invoices, and it points back at the invoice of the source sale.
        /// </summary>
        public async Task<CreateCreditNoteResponse> CreateCreditNoteAsync(CreateCreditNoteRequest request)
        {
            // A missing CreditNote becomes an empty reference, whose document number then fails
            // the check below.
            var note = request.CreditNote ?? new InvoiceSaleRef();
            if (note.DocumentNumber <= 0)
                throw new InvalidOperationException("Липсва документ за кредитното известие.");

            await using var conn = await OpenAsync();
            await using var tx = conn.BeginTransaction();
            await EnsureOperationDocumentAsync(conn, tx, note, "Документ");
            var existing = await ExistingInvoiceNumberAsync(conn, tx, note);
            if (existing != null)
                throw new InvalidOperationException($"Документ №{note.DocumentNumber} вече има издаден документ № {existing}.");

            // The credit note refers to the invoice of its source sale; when the request does not
            // name it, it is read from that sale.
            var relatedNumber = request.RelatedInvoiceNumber?.Trim() ?? "";
            var relatedDate = request.RelatedInvoiceDate;
            if (relatedNumber.Length == 0 && request.SourceSaleDocumentNumber > 0)
            {
                // Takes the latest non-blank invoice number among documents of types 2, 16, 102
                // and 116 with DocumentType 0 or 109. When none exists, the default tuple leaves
                // the number empty and the date as it was.
                var source = await conn.QueryFirstOrDefaultAsync<(string Number, DateTime? Date)>(
                    """
                    SELECT TOP 1 LTRIM(RTRIM([InvoiceNumber])), [InvoiceDate]
                    FROM [documents]
                    WHERE [Acct] = @acct AND [OperType] IN (2, 16, 102, 116) AND [DocumentType] IN (0, 109)
                      AND NULLIF(LTRIM(RTRIM([InvoiceNumber])), N'') IS NOT NULL
                    ORDER BY [InvoiceDate] DESC, [ID] DESC
                    """,
                    new { acct = request.SourceSaleDocumentNumber },
                    tx);
                relatedNumber = source.Number ?? "";
                // A date given in the request wins over the one read from the source sale.
                relatedDate ??= source.Date;
            }

            var number = await ResolveInvoiceNumberAsync(conn, tx, request.RequestedCreditNoteNumber, request.AllowCreditNoteNumberGap);
            var paymentType = request.PaymentType;
            // The payment type is looked up on the source sale under operation types 2 and 16
            // only, and only when a source sale is named.
            if (request.UseSettlementPaymentType && request.SourceSaleDocumentNumber > 0)
                paymentType = await SettlementPaymentTypeAsync(conn, tx, request.SourceSaleDocumentNumber, 2, 16) ?? paymentType;

            var date = (request.CreditNoteDate ?? DateTime.Now).Date;
            await InsertDocumentAsync(conn, tx, note, number, date, 2, paymentType, request.Recipient, relatedNumber, relatedDate);

            await tx.CommitAsync();
            return new CreateCreditNoteResponse
            {
                CreditNoteNumber = number,
                RelatedInvoiceNumber = relatedNumber,
                RelatedInvoiceDate = relatedDate
            };
        }

        /// <summary>
        /// Writes the lines as one document under one number (Acct): the first line's RequestedAcct
        /// when given, else the next free number of its operation type. Each line moves the stock of
        /// its good and lot; a document with a partner gets its debt row (Payments, Mode -1).
        /// </summary>
        public async Task<CreateOperationsBatchResult> CreateOperationsBatchAsync(List<CreateOperationLineDto> lines)
        {
            if (lines is not { Count: > 0 })
                throw new InvalidOperationException("Няма редове за запис.");

            // Only goods, quantities, prices, discount and lot vary per line. Operation type,
            // object, partner, user and the requested number all come from the first line.
            var head = lines[0];
            var op = _ops.BracketedTableName();
            string C(string name) => OperationsTableColumns.Bracket(name);

            await using var conn = await OpenAsync();
            await using var tx = conn.BeginTransaction();

            // A requested number must be unused for its operation type. Otherwise the next number
            // is the highest existing one plus 1, or 1 for the first document of the type. The
            // range locks stop a parallel batch of the same type from taking the same number
            // before commit.
            var acct = head.RequestedAcct ?? 0;
            if (acct > 0)
            {
                var taken = await conn.ExecuteScalarAsync<int>(
                    $"SELECT COUNT(*) FROM {op} WITH (UPDLOCK, HOLDLOCK) WHERE {C(_ops.OperationType)} = @type AND {C(_ops.Acct)} = @acct",
                    new { type = head.OperationType, acct },
                    tx);
                if (taken > 0)
                    throw new InvalidOperationException($"Документ с requested_acct {acct} вече съществува.");
            }
            else
            {
                acct = await conn.ExecuteScalarAsync<int>(
                    $"SELECT ISNULL(MAX({C(_ops.Acct)}), 0) + 1 FROM {op} WITH (UPDLOCK, HOLDLOCK) WHERE {C(_ops.OperationType)} = @type",
                    new { type = head.OperationType },
                    tx);
            }

            // The VAT group is matched by ID or by code, as the reports match it.
            var vatRates = (await conn.QueryAsync<(int Id, double Rate)>(
                    $"""
                    SELECT g.[ID], CAST(ISNULL(vat.[VATValue], 0) AS float)
                    FROM [Goods] g
                    {FastWebReportsHost.GoodJoins}
                    WHERE g.[ID] IN @ids
                    """,
                    new { ids = lines.Select(l => l.GoodId).Distinct().ToList() },
                    tx))
                .ToDictionary(r => r.Id, r => r.Rate);
            // Every good in the batch must have been found; the first unknown ID aborts the whole
            // batch before anything is written.
            var missing = lines.FirstOrDefault(l => !vatRates.ContainsKey(l.GoodId));
            if (missing != null)
                throw new InvalidOperationException($"Стока с ID {missing.GoodId} не съществува.");

            // The same setting the reports read: Value -1 means the prices include VAT.
            var pricesIncludeVat = await conn.ExecuteScalarAsync<int?>(
                "SELECT TOP 1 CASE WHEN [Value] = -1 THEN 1 ELSE 0 END FROM [Configuration] WHERE [Key] = N'configkey20'",
                transaction: tx) == 1;

            // Returns the VAT part of a price. With VAT-inclusive prices it extracts the tax: 120
            // at rate 20 gives 120*20/120 = 20. Otherwise it adds the tax on top: 100 at rate 20
            // gives 20. When the configuration row is absent, prices count as VAT-exclusive.
            double Vat(double price, double rate) =>
                pricesIncludeVat ? price * rate / (100 + rate) : price * rate / 100;

            // The stock sign and purchase side depend only on the head's type, so they are the
            // same for every line.
            var sign = StockSign(head.OperationType);
            var purchase = IsPurchaseSide(head.OperationType);
            // The document date is today without the time; the row's time of entry goes separately
            // through GETDATE().
            var date = DateTime.Now.Date;
            var rows = new List<object>();
            var total = 0d;
            // Worked line for an outgoing type (sign -1) with VAT-exclusive prices, rate 20, qtty
            // 2 and price out 10. vatOut is 2, the row's delta is -2, and the total grows by 2*10
            // + 2*2 = 24. With VAT-inclusive prices, only 2*10 is added.
            foreach (var line in lines)
            {
                var rate = vatRates[line.GoodId];
                var vatIn = Vat(line.PriceIn, rate);
                var vatOut = Vat(line.PriceOut, rate);
                // A positive LotId is used as given. Otherwise the lot is looked up, or created,
                // from the line's lot details inside the same transaction.
                var lotId = line.LotId is > 0 ? line.LotId.Value : await FindOrCreateLotAsync(conn, tx, line);
                rows.Add(new
                {
                    type = head.OperationType,
                    acct,
                    date,
                    objectId = head.ObjectId,
                    partnerId = head.PartnerId ?? 0,
                    userId = head.UserId,
                    goodId = line.GoodId,
                    qtty = line.Qtty,
                    sign,
                    priceIn = line.PriceIn,
                    priceOut = line.PriceOut,
                    vatIn,
                    vatOut,
                    discount = line.Discount,
                    lot = string.IsNullOrWhiteSpace(line.Lot) ? "NA" : line.Lot.Trim(),
                    lotId,
                    delta = sign * line.Qtty
                });
                // The document's value, as the reports count it: purchase prices for deliveries.
                total += line.Qtty * (purchase ? line.PriceIn : line.PriceOut)
                         + (pricesIncludeVat ? 0 : line.Qtty * (purchase ? vatIn : vatOut));
            }

            // Dapper runs this statement once per element of rows. Each run writes the operation
            // row and, for a moving type, adds delta to the Store balance of that object, good and
            // lot. If no balance row exists, it creates one priced at the line's purchase price. A
            // type with sign 0 leaves Store untouched. OperatorId and UserId both get the head's
            // user, currency and rate are 1, and SrcDocId is 0.
            await conn.ExecuteAsync(
                $"""
                INSERT INTO {op} ({C(_ops.OperationType)}, {C(_ops.Acct)}, {C(_ops.Date)}, {C(_ops.ObjectId)}, {C(_ops.PartnerId)},
                    {C(_ops.OperatorId)}, {C(_ops.UserId)}, {C(_ops.Note)}, {C(_ops.GoodId)}, {C(_ops.Qtty)}, {C(_ops.Sign)},
                    {C(_ops.PriceIn)}, {C(_ops.PriceOut)}, {C(_ops.VatIn)}, {C(_ops.VatOut)}, {C(_ops.Discount)},
                    {C(_ops.CurrencyId)}, {C(_ops.CurrencyRate)}, {C(_ops.Lot)}, {C(_ops.LotId)}, {C(_ops.SrcDocId)}, {C(_ops.UserRealTime)})
                VALUES (@type, @acct, @date, @objectId, @partnerId,
                    @userId, @userId, N'', @goodId, @qtty, @sign,
                    @priceIn, @priceOut, @vatIn, @vatOut, @discount,
                    1, 1, @lot, @lotId, 0, GETDATE());
                IF @sign <> 0
                BEGIN
                    UPDATE [Store] SET [Qtty] = [Qtty] + @delta
                    WHERE [ObjectID] = @objectId AND [GoodID] = @goodId AND [LotID] = @lotId;
                    IF @@ROWCOUNT = 0
                        INSERT INTO [Store] ([ObjectID], [GoodID], [LotID], [Qtty], [Price])
                        VALUES (@objectId, @goodId, @lotId, @delta, @priceIn);
                END
                """,
                rows,
                tx);

            // Only documents with a partner get a debt row. Its amount is the batch total rounded
            // to cents and its Sign comes from MoneySign; SettlePartnerPaymentsAsync later reads
            // this row as the document's open amount and direction. A partner with no PaymentDays
            // value gets a due date equal to the document date.
            if ((head.PartnerId ?? 0) > 0)
            {
                // Due date: the document date plus the partner's payment days.
                await conn.ExecuteAsync(
                    """
                    INSERT INTO [Payments] ([OperType], [Acct], [PartnerID], [ObjectID], [UserID], [Qtty], [Mode], [Sign], [Date], [EndDate], [Type], [TransactionNumber], [UserRealTime])
                    VALUES (@type, @acct, @partnerId, @objectId, @userId, @total, -1, @sign, @date,
                        DATEADD(day, ISNULL((SELECT [PaymentDays] FROM [Partners] WHERE [ID] = @partnerId), 0), @date),
                        1, N'', GETDATE());
                    """,
                    new
                    {
                        type = head.OperationType,
                        acct,
                        partnerId = head.PartnerId,
                        objectId = head.ObjectId,
                        userId = head.UserId,
                        total = Math.Round(total, 2),
                        sign = MoneySign(head.OperationType),
                        date
                    },
                    tx);
            }

            // The caller gets back the document number only; the IDs of the written rows are not
            // returned.
            await tx.CommitAsync();
            return new CreateOperationsBatchResult { AccountingDocNum = acct };
        }

        /// <summary>Stock direction of an operation type: goods in (+1), out (-1) or no movement (0).</summary>
        private static int StockSign(int operType) => operType switch
        {
            1 or 27 or 34 or 35 => 1,
            2 or 16 or 26 => -1,
            _ => 0
        };

        /// <summary>Money direction of a document, as the reports sum it.</summary>
        private static int MoneySign(int operType) => operType is 27 or 34 or 38 or 39 ? -1 : 1;

        /// <summary>Types valued at purchase prices, as the reports value them.</summary>
        private static bool IsPurchaseSide(int operType) => operType is 1 or 37 or 38 or 39;

        /// <summary>
        /// A line with no lot id goes to lot 1 (no lot) unless it carries lot details; those find
        /// their Lots row or create it.
        /// </summary>
        private static async Task<int> FindOrCreateLotAsync(SqlConnection conn, SqlTransaction tx, CreateOperationLineDto line)
        {
            // A blank serial, no end date and no parseable production date together mean the line
            // has no lot details. A production date in an unknown format counts as none.
            var serial = line.LotSerialNo?.Trim() ?? "";
            var made = ParseLotDate(line.LotProductionDate);
            if (serial.Length == 0 && line.LotEndDate == null && made == null)
                return 1;

            // ISNULL maps a missing serial to empty text and missing dates to one fixed date on
            // both sides, so absent values match each other; plain NULL = NULL is never true in
            // SQL. The oldest matching lot wins. A new Lots row is created, and its ID returned,
            // only when none matches.
            return await conn.ExecuteScalarAsync<int>(
                """
                DECLARE @id int = (SELECT TOP 1 [ID] FROM [Lots]
                                   WHERE ISNULL([SerialNo], N'') = @serial
                                     AND ISNULL([EndDate], '19000101') = ISNULL(@endDate, '19000101')
                                     AND ISNULL([ProductionDate], '19000101') = ISNULL(@made, '19000101')
                                   ORDER BY [ID]);
                IF @id IS NULL
                BEGIN
                    INSERT INTO [Lots] ([SerialNo], [EndDate], [ProductionDate]) VALUES (@serial, @endDate, @made);
                    SET @id = CAST(SCOPE_IDENTITY() AS int);
                END
                SELECT @id;
                """,
                new { serial, endDate = line.LotEndDate, made },
                tx);
        }

        /// <summary>
        /// Accepts only yyyy-MM-dd or dd.MM.yyyy after trimming; null, blank or any other text
        /// gives null.
        /// </summary>
        private static DateTime? ParseLotDate(string? value) =>
            DateTime.TryParseExact(value?.Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date : null;

        /// <summary>
        /// Throws when the operation table has no row with the document's type and number. The
        /// label names the kind of document in the message.
        /// </summary>
        private async Task EnsureOperationDocumentAsync(SqlConnection conn, SqlTransaction tx, InvoiceSaleRef doc, string label)
        {
            var found = await conn.ExecuteScalarAsync<int>(
                $"""
                SELECT COUNT(*) FROM {_ops.BracketedTableName()}
                WHERE {OperationsTableColumns.Bracket(_ops.OperationType)} = @type AND {OperationsTableColumns.Bracket(_ops.Acct)} = @acct
                """,
                new { type = doc.OperationType, acct = doc.DocumentNumber },
                tx);
            if (found == 0)
                throw new InvalidOperationException($"{label} №{doc.DocumentNumber} (вид {doc.OperationType}) липсва в Telbebex.");
        }

        /// <summary>The number of the invoice or note already issued on the operation document, or null.</summary>
        private static Task<string?> ExistingInvoiceNumberAsync(SqlConnection conn, SqlTransaction tx, InvoiceSaleRef doc) =>
            conn.ExecuteScalarAsync<string?>(
                """
                SELECT TOP 1 LTRIM(RTRIM([InvoiceNumber]))
                FROM [documents] WITH (UPDLOCK, HOLDLOCK)
                WHERE [Acct] = @acct AND [OperType] IN (@type, @type + 100)
                  AND NULLIF(LTRIM(RTRIM([InvoiceNumber])), N'') IS NOT NULL
                """,
                new { acct = doc.DocumentNumber, type = doc.OperationType },
                tx);

        /// <summary>
        /// The requested number when it is free (and, without allowGap, leaves no gap after the last
        /// one), else the next number, ten digits wide.
        /// </summary>
        private static async Task<string> ResolveInvoiceNumberAsync(SqlConnection conn, SqlTransaction tx, string? requested, bool allowGap)
        {
            // last is the highest own number that reads as an integer. TRY_CAST ignores
            // non-numeric numbers, and no own documents gives 0. The lock hints hold the numbering
            // range until the caller commits.
            var last = await conn.ExecuteScalarAsync<long?>(
                $"SELECT MAX(TRY_CAST([InvoiceNumber] AS bigint)) FROM [documents] WITH (UPDLOCK, HOLDLOCK) WHERE {OwnInvoiceNumbersFilter}",
                transaction: tx) ?? 0;
            // With no request, the next number is padded to ten digits: a last number of 41 gives
            // 0000000042.
            if (string.IsNullOrWhiteSpace(requested))
                return (last + 1).ToString("D10", CultureInfo.InvariantCulture);

            var text = requested.Trim();
            // NumberStyles.None admits digits only, so signs, inner spaces and separators are
            // rejected, and zero fails the positive check.
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
                throw new InvalidOperationException($"Невалиден номер на документ: {text}.");
            var taken = await conn.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM [documents] WHERE TRY_CAST([InvoiceNumber] AS bigint) = @number AND {OwnInvoiceNumbersFilter}",
                new { number },
                tx);
            if (taken > 0)
                throw new InvalidOperationException($"Номер {text} е зает от друг документ.");
            // With last 41, a request for 42 is accepted, and 45 throws unless gaps are allowed. A
            // free number below the last, such as 30, is accepted either way. The requested text
            // is returned as typed, without padding.
            if (number > last + 1 && !allowGap)
                throw new InvalidOperationException($"Номер {text} оставя празнина след последния № {last}.");
            return text;
        }

        /// <summary>The payment type of the document's last payment (Mode &gt; 0), or null.</summary>
        private static Task<int?> SettlementPaymentTypeAsync(SqlConnection conn, SqlTransaction tx, int acct, params int[] operTypes) =>
            conn.ExecuteScalarAsync<int?>(
                "SELECT TOP 1 [Type] FROM [Payments] WHERE [Acct] = @acct AND [OperType] IN @operTypes AND [Mode] > 0 ORDER BY [ID] DESC",
                new { acct, operTypes },
                tx);

        /// <summary>
        /// Both InvoiceDate and TaxDate get the given date. A null recipient or external number
        /// becomes empty text, while a null external date stays null.
        /// </summary>
        private static Task InsertDocumentAsync(SqlConnection conn, SqlTransaction tx, InvoiceSaleRef doc, string number, DateTime date,
            int documentType, int paymentType, string? recipient, string? externalNumber, DateTime? externalDate) =>
            conn.ExecuteAsync(
                """
                INSERT INTO [documents] ([Acct], [OperType], [InvoiceNumber], [InvoiceDate], [TaxDate], [DocumentType], [PaymentType],
                    [Recipient], [ExternalInvoiceNumber], [ExternalInvoiceDate])
                VALUES (@acct, @operType, @number, @date, @date, @documentType, @paymentType,
                    @recipient, @externalNumber, @externalDate);
                """,
                new
                {
                    acct = doc.DocumentNumber,
                    operType = doc.OperationType,
                    number,
                    date,
                    documentType,
                    paymentType,
                    recipient = recipient ?? "",
                    externalNumber = externalNumber ?? "",
                    externalDate
                },
                tx);

        /// <summary>
        /// Holds one document's result from the open-amount query in SettlePartnerPaymentsAsync;
        /// Dapper fills the properties by column alias.
        /// </summary>
        private sealed class OpenDocument
        {
            public int OperType { get; set; }
            public int Acct { get; set; }
            /// <summary>
            /// The debt less the payments; it is zero or negative once the document is paid or
            /// overpaid.
            /// </summary>
            public double OpenAmount { get; set; }
            /// <summary>
            /// The highest Sign among the document's debt rows. The automatic selection takes only
            /// documents where it is positive.
            /// </summary>
            public int Sign { get; set; }
        }
    }

    /// <summary>The document number (Acct) that a batch of operation lines was written under.</summary>
    public class CreateOperationsBatchResult
    {
        /// <summary>
        /// The Acct shared by every operation row of the batch: either the requested number or the
        /// next free number of its type.
        /// </summary>
        public int AccountingDocNum { get; set; }
    }
}
