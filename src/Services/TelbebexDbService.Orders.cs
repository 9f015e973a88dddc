/*
 * Builds the SQL behind the order auto-print over the operations table, whose table and column
 * names come from the _ops mapping. It covers the highest order line ID used as a baseline, the
 * list of new unmarked order numbers, one order's header and lines, and the update that marks an
 * order. An order is the set of lines with operation type 7 that share an Acct. A line counts as
 * unmarked while its SrcDocID is 0 or NULL, and marking writes -1, which removes it from the
 * new-order query. Names are bracketed through OperationsTableColumns.Bracket, and values travel
 * as Dapper parameters.
 */
using Dapper;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    /// <summary>Order reads and marks for the order auto-print (документ 7 — Направена поръчка).</summary>
    public partial class TelbebexDbService
    {
        private const int OrderPrintOperType = 7;

        /// <summary>SrcDocID of an order whose lines were printed / e-mailed; unhandled orders keep 0 (or NULL).</summary>
        public const int OrderHandledSrcDocId = -1;

        /// <summary>Highest Operations ID among the order lines (0 when there are none).</summary>
        public async Task<long> GetLastOrderOperationIdAsync()
        {
            await using var conn = await OpenAsync();
            // ISNULL turns the MAX of no rows into 0, and the cast to bigint lets the read as long
            // work whatever the ID column's type.
            var sql = $@"SELECT ISNULL(MAX(CAST(o.{OperationsTableColumns.Bracket(_ops.Id)} AS bigint)), 0)
FROM {_ops.BracketedTableName()} o
WHERE o.{OperationsTableColumns.Bracket(_ops.OperationType)} = @OperType";
            return await conn.ExecuteScalarAsync<long>(sql, new { OperType = OrderPrintOperType });
        }

        /// <summary>
        /// Document numbers of the orders with lines after <paramref name="afterOperationId"/> that are not marked yet,
        /// of the given objects and partner group codes (an empty list does not filter).
        /// </summary>
        public async Task<List<long>> GetNewOrderAcctsAsync(long afterOperationId, IReadOnlyCollection<int> objectIds,
            IReadOnlyCollection<string> partnerGroupCodes, string? sortBy, bool descending)
        {
            var id = OperationsTableColumns.Bracket(_ops.Id);
            var acct = OperationsTableColumns.Bracket(_ops.Acct);
            // "acct" sorts by order number, "date" by the earliest line date, and any other value
            // by the first line ID. Only these fixed fragments ever reach the SQL text.
            var order = (sortBy ?? "").Trim().ToLowerInvariant() switch
            {
                "acct" => $"o.{acct}",
                "date" => $"MIN(o.{OperationsTableColumns.Bracket(_ops.Date)})",
                _ => $"MIN(o.{id})"
            };
            // Any single line that matches the conditions lists its Acct. GROUP BY returns each
            // order once even when it has several new lines. The partner group join uses the
            // absolute value of GroupID, so a negative GroupID matches the group with the positive
            // ID.
            var sql = $@"SELECT CAST(o.{acct} AS bigint)
FROM {_ops.BracketedTableName()} o
LEFT JOIN [Partners] p ON p.[ID] = o.{OperationsTableColumns.Bracket(_ops.PartnerId)}
LEFT JOIN [PartnersGroups] pg ON pg.[ID] = ABS(p.[GroupID])
WHERE o.{OperationsTableColumns.Bracket(_ops.OperationType)} = @OperType
  AND o.{id} > @AfterId
  AND ISNULL(o.{OperationsTableColumns.Bracket(_ops.SrcDocId)}, 0) = 0
  {(objectIds.Count > 0 ? $"AND o.{OperationsTableColumns.Bracket(_ops.ObjectId)} IN @ObjectIds" : "")}
  {(partnerGroupCodes.Count > 0 ? "AND pg.[Code] IN @GroupCodes" : "")}
GROUP BY o.{acct}
ORDER BY {order} {(descending ? "DESC" : "ASC")}";
            await using var conn = await OpenAsync();
            // Dapper expands the list parameters used with IN into one parameter per element. An
            // empty list leaves its condition out entirely rather than matching nothing.
            var rows = await conn.QueryAsync<long>(sql, new
            {
                OperType = OrderPrintOperType,
                AfterId = afterOperationId,
                ObjectIds = objectIds,
                GroupCodes = partnerGroupCodes
            });
            return rows.ToList();
        }

        /// <summary>The order's header and lines for printing, or null when the document has no lines.</summary>
        public async Task<OrderForPrint?> GetOrderForPrintAsync(long acct)
        {
            // The header comes from the order's first line by ID. SupplierCompany is the trimmed
            // company of the Registration row flagged default through ErpTrue, or empty when there
            // is none.
            var ops = _ops.BracketedTableName();
            var id = OperationsTableColumns.Bracket(_ops.Id);
            var where = $"WHERE o.{OperationsTableColumns.Bracket(_ops.OperationType)} = @OperType AND o.{OperationsTableColumns.Bracket(_ops.Acct)} = @Acct";
            // When the configuration row's Value is -1, prices include VAT and VatOut is
            // subtracted, so PriceOut 12 with VatOut 2 gives 10. If that row is missing, the join
            // yields NULL, the CASE falls to ELSE, and PriceOut is used as is. Lines are numbered
            // from 1 in ID order.
            var sql = $@"SELECT TOP (1)
    CAST(o.{OperationsTableColumns.Bracket(_ops.Acct)} AS bigint) AS Acct,
    o.{OperationsTableColumns.Bracket(_ops.Date)} AS [Date],
    o.{OperationsTableColumns.Bracket(_ops.UserRealTime)} AS EnteredAt,
    ISNULL(obj.[Name], N'') AS ObjectName,
    ISNULL(p.[Company], N'') AS PartnerName,
    ISNULL(p.[eMail], N'') AS PartnerEmail,
    ISNULL(usr.[Name], N'') AS OrderedBy,
    ISNULL(o.{OperationsTableColumns.Bracket(_ops.Note)}, N'') AS Note,
    ISNULL((SELECT TOP (1) LTRIM(RTRIM(r.[Company])) FROM [Registration] r WHERE r.[IsDefault] = @IsDefault), N'') AS SupplierCompany
FROM {ops} o
LEFT JOIN [Objects] obj ON obj.[ID] = o.{OperationsTableColumns.Bracket(_ops.ObjectId)}
LEFT JOIN [Partners] p ON p.[ID] = o.{OperationsTableColumns.Bracket(_ops.PartnerId)}
LEFT JOIN [Users] usr ON usr.[ID] = o.{OperationsTableColumns.Bracket(_ops.UserId)}
{where}
ORDER BY o.{id};

SELECT
    CAST(ROW_NUMBER() OVER (ORDER BY o.{id}) AS int) AS [Index],
    ISNULL(g.[Code], N'') AS Code,
    ISNULL(g.[Name], N'') AS Name,
    ISNULL(g.[Measure1], N'') AS Measure,
    CAST(o.{OperationsTableColumns.Bracket(_ops.Qtty)} AS float) AS Quantity,
    CAST(CASE WHEN cfg.[PricesIncludeVat] = 1 THEN o.{OperationsTableColumns.Bracket(_ops.PriceOut)} - o.{OperationsTableColumns.Bracket(_ops.VatOut)} ELSE o.{OperationsTableColumns.Bracket(_ops.PriceOut)} END AS float) AS UnitPriceExVat,
    CAST(ISNULL(vat.[VATValue], 0) AS float) AS VatRatePercent
FROM {ops} o
LEFT JOIN [Goods] g ON g.[ID] = o.{OperationsTableColumns.Bracket(_ops.GoodId)}
{FastWebReportsHost.GoodJoins}
LEFT JOIN (
    SELECT TOP 1 CASE WHEN [Value] = -1 THEN 1 ELSE 0 END AS [PricesIncludeVat]
    FROM [Configuration]
    WHERE [Key] = N'configkey20'
) cfg ON 1 = 1
{where}
ORDER BY o.{id};";
            await using var conn = await OpenAsync();
            // Both queries go to the server in one batch and are read back as two result sets in
            // order.
            using var grid = await conn.QueryMultipleAsync(sql, new { OperType = OrderPrintOperType, Acct = acct, IsDefault = ErpTrue });
            var order = await grid.ReadFirstOrDefaultAsync<OrderForPrint>();
            // With no header row, it returns null without reading the line set.
            if (order == null)
                return null;
            // Columns map to InvoiceLine properties by their aliases.
            order.Lines = (await grid.ReadAsync<InvoiceHtmlTemplateHelper.InvoiceLine>()).ToList();
            return order;
        }

        /// <summary>Marks the order's unmarked lines as handled (SrcDocID); returns the number of lines marked.</summary>
        public async Task<int> MarkOrderHandledAsync(long acct)
        {
            var srcDoc = OperationsTableColumns.Bracket(_ops.SrcDocId);
            // Only unmarked lines are updated, so calling it again returns 0 and already marked
            // lines are left as they are.
            var sql = $@"UPDATE {_ops.BracketedTableName()}
SET {srcDoc} = @Handled
WHERE {OperationsTableColumns.Bracket(_ops.OperationType)} = @OperType AND {OperationsTableColumns.Bracket(_ops.Acct)} = @Acct AND ISNULL({srcDoc}, 0) = 0";
            await using var conn = await OpenAsync();
            return await conn.ExecuteAsync(sql, new { Handled = OrderHandledSrcDocId, OperType = OrderPrintOperType, Acct = acct });
        }
    }

    /// <summary>Header of an order (документ 7) with its lines, as the auto-print fills the template.</summary>
    public class OrderForPrint
    {
        public long Acct { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Nullable so that a NULL entry time maps without error, and WriteLog then leaves
        /// entered_at empty.
        /// </summary>
        public DateTime? EnteredAt { get; set; }
        public string ObjectName { get; set; } = "";
        public string PartnerName { get; set; } = "";
        /// <summary>
        /// Defaults to an empty string, matching the query's ISNULL, so callers can trim without a
        /// null check.
        /// </summary>
        public string PartnerEmail { get; set; } = "";
        public string OrderedBy { get; set; } = "";
        public string Note { get; set; } = "";
        public string SupplierCompany { get; set; } = "";
        /// <summary>
        /// Filled after the header is read, and stays an empty list when nothing is assigned.
        /// </summary>
        public List<InvoiceHtmlTemplateHelper.InvoiceLine> Lines { get; set; } = new();
    }
}
