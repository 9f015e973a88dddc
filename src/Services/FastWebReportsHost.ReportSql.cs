/*
 * Builds the SQL text for every web report kind and handles the work around running and storing
 * reports: reading result rows, formatting values, binding parameters, parsing request inputs and
 * keeping saved report files. SqlFor maps a kind to two queries and a flag. The first query counts
 * matching rows and may return a total; the second fetches at most RowLimit display rows. The flag
 * is true exactly when those queries use the @from/@to date parameters. ReadRows and FormatValue
 * turn executed results into rows keyed by column name. Saved reports sit in a per-user directory
 * as JSON, optionally followed by OriginalMark and a binary tail; LoadReport and SaveReport
 * reverse each other, and ReadSavedReports loads, normalizes and rewrites them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

public sealed partial class FastWebReportsHost
{
    /// <summary>
    /// Resolves a report kind in a fixed order. The "all" kind is used when allowed types are
    /// supplied. Next comes a configured report whose Kind matches ignoring case and has operation
    /// types. Last come the built-in kinds, matched case-sensitively. An unmatched kind throws. The
    /// count query has no row limit, so its count can exceed the number of rows the rows query
    /// returns.
    /// </summary>
    private static (string CountSql, string RowsSql, bool Movement) SqlFor(string kind, int[]? allTypes, ReportSchema schema, bool hideCost)
    {
        // Local helpers capture schema and hideCost, so each branch only names the column family
        // it needs.
        string SchemaSelect(string family) => schema.Select(family, hideCost);
        string AsAmount(string sum) => $"CAST({sum} AS decimal(18, 2))";

        // Each bound is skipped when its first parameter is NULL and compared through its second,
        // so both names of a pair must be bound. The upper bound is the start of the day after
        // @to2, which keeps rows timed late on that day.
        const string opDateFilter = "  AND (@from1 IS NULL OR o.[Date] >= @from2)\n  AND (@to1 IS NULL OR o.[Date] < DATEADD(day, 1, @to2))";
        // Both markers are plain SQL comments, so as returned they add no condition to the query.
        const string objectFilter = "/*pick*/ /*scope*/";

        // A synthetic report carrying allTypes goes through the same operation-lines builder as
        // configured reports. A null or empty allTypes falls through to the lookups below.
        if (string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase) && (allTypes?.Length ?? 0) > 0)
            return OperationLines(new WebReport("all", "Всички позволени", "operations", [], allTypes!),
                                   opDateFilter, objectFilter, schema, hideCost);
        // Configured reports are checked before the built-in kinds, so a configured Kind equal to
        // a built-in name with non-empty OperTypes takes that name over.
        WebReport? custom = Reports.FirstOrDefault(r => string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase));
        if (custom is not null && (custom.OperTypes?.Length ?? 0) > 0)
            return OperationLines(custom, opDateFilter, objectFilter, schema, hideCost);
        // Built-in kinds use ordinal, case-sensitive equality, unlike the two checks above.
        if (kind == "sales")
        {
            // Only OperType 2 lines are kept. A NULL GoodID becomes 0 and is excluded.
            const string where = """
                WHERE o.[OperType] = 2
                  AND ISNULL(o.[GoodID], 0) > 0
                  /*partner*/
                  /*partnerPick*/
                  /*partnerText*/
                  /*goodPick*/
                  /*goodText*/
                    AND (@from1 IS NULL OR o.[Date] >= @from2)
                  AND (@to1 IS NULL OR o.[Date] < DATEADD(day, 1, @to2))
                  /*pick*/ /*scope*/
                """;
            // The count query totals Qtty × PriceOut over the same WHERE clause the rows query
            // uses. Style 104 renders dates as dd.mm.yyyy text.
            return (
                $"""
                SELECT COUNT(*) AS cnt,
                       CAST(SUM(o.[Qtty] * o.[PriceOut]) AS decimal(18, 2)) AS total
                FROM [Operations] o
                {where}
                """,
                $"""
                SELECT TOP ({RowLimit})
                    CONVERT(varchar(10), o.[Date], 104) AS [Дата],
                    obj.[Name] AS [Обект],
                    p.[Company] AS [Партньор],
                    o.[Acct] AS [Документ],
                    g.[Code] AS [Код],
                    g.[Name] AS [Стока],
                    CAST(o.[Qtty] AS decimal(18, 3)) AS [Количество],
                    CAST(o.[PriceOut] AS decimal(18, 2)) AS [Цена],
                    CAST(o.[Qtty] * o.[PriceOut] AS decimal(18, 2)) AS [Сума]{(hideCost ? "" : ",\n                        CAST(o.[PriceIn] AS decimal(18, 2)) AS [src.lineCost],\n                        CAST(g.[PriceIn] AS decimal(18, 2)) AS [src.goodCost]")}{SchemaSelect("lines")}
                FROM [Operations] o
                LEFT JOIN [Goods] g ON g.[ID] = o.[GoodID]
                LEFT JOIN [Objects] obj ON obj.[ID] = o.[ObjectID]
                LEFT JOIN [Partners] p ON p.[ID] = o.[PartnerID]
                {schema.Joins("lines")}
                {where}
                ORDER BY o.[Date], o.[Acct], o.[ID]
                """, true);
        }
        // Produces one row per invoice document by grouping its operation lines. It returns totals
        // without VAT, VAT only and with VAT.
        if (kind == "documents")
        {
            // The base price is PriceIn for types 1, 37, 38 and 39 and PriceOut for the others.
            // When prices include VAT, the net price is price minus VAT and the gross price is the
            // price itself; otherwise VAT is added. For example, price 120 with VAT 20 gives net
            // 100 and gross 120 when the flag is set, and net 120 and gross 140 when it is not.
            const string vatFree = """CASE WHEN ISNULL(cfg.[PricesIncludeVat], 0) = 1 THEN (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[PriceIn] ELSE o.[PriceOut] END) - (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[VATIn] ELSE o.[VATOut] END) ELSE (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[PriceIn] ELSE o.[PriceOut] END) END""";
            const string withVat = """CASE WHEN ISNULL(cfg.[PricesIncludeVat], 0) = 1 THEN (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[PriceIn] ELSE o.[PriceOut] END) ELSE (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[PriceIn] ELSE o.[PriceOut] END) + (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[VATIn] ELSE o.[VATOut] END) END""";
            // Multiplies a line by -1 for the listed types. Under this branch's WHERE clause only
            // 27 and 38 can actually occur.
            const string sign = "CASE WHEN o.[OperType] IN (27, 34, 38, 39) THEN -1.0 ELSE 1.0 END";
            string totalNoVat = $"SUM(({sign}) * o.[Qtty] * ({vatFree}))";
            // Uses the same sign and VAT selection as the two expressions above, written inline.
            string totalVat = "SUM((CASE WHEN o.[OperType] IN (27, 34, 38, 39) THEN -1.0 ELSE 1.0 END) * o.[Qtty] * (CASE WHEN o.[OperType] IN (1, 37, 38, 39) THEN o.[VATIn] ELSE o.[VATOut] END))";
            string totalWithVat = $"SUM(({sign}) * o.[Qtty] * ({withVat}))";
            // Requires a non-blank invoice number; whitespace-only values are removed by the
            // NULLIF of the trimmed text. The date range applies to the document's InvoiceDate,
            // not the operation date.
            const string where = """
                WHERE d.[InvoiceNumber] IS NOT NULL
                  AND NULLIF(LTRIM(RTRIM(d.[InvoiceNumber])), N'') IS NOT NULL
                  AND o.[OperType] IN (1, 2, 16, 26, 27, 37, 38)
                  AND (@from1 IS NULL OR d.[InvoiceDate] >= @from2)
                  AND (@to1 IS NULL OR d.[InvoiceDate] < DATEADD(day, 1, @to2))
                  /*partnerPick*/
                  /*partnerText*/
                  /*goodPick*/
                  /*goodText*/
                  /*pick*/ /*scope*/
                """;
            // Every non-aggregated column of the rows query is listed here, so each distinct
            // document yields one output row.
            const string group = """
                GROUP BY CAST(d.[InvoiceNumber] AS float),
                         d.[ExternalInvoiceNumber],
                         d.[InvoiceDate],
                         ot.[BG],
                         p.[Company2],
                         p.[Bulstat],
                         p.[TaxNo],
                         payt.[Name],
                         obj.[Name],
                         d.[DocumentType]
                """;
            // A document matches an operation on Acct and on either the same OperType or that type
            // plus 100. The cfg derived table yields at most one row and is joined ON 1 = 1 to
            // every line. If the key is absent, cfg columns are NULL, ISNULL turns the flag into
            // 0, and prices are treated as excluding VAT.
            string FromDocuments() => $"""
                FROM [Operations] o
                LEFT JOIN [documents] d
                    ON d.[Acct] = o.[Acct]
                   AND (d.[OperType] = o.[OperType] OR d.[OperType] = o.[OperType] + 100)
                LEFT JOIN [Partners] p ON p.[ID] = o.[PartnerID]
                LEFT JOIN [Objects] obj ON obj.[ID] = o.[ObjectID]
                LEFT JOIN [OperationType] ot ON ot.[ID] = o.[OperType]
                LEFT JOIN [PaymentTypes] payt ON payt.[ID] = d.[PaymentType]
                LEFT JOIN (
                    SELECT TOP 1 CASE WHEN [Value] = -1 THEN 1 ELSE 0 END AS [PricesIncludeVat]
                    FROM [Configuration]
                    WHERE [Key] = N'configkey20'
                ) cfg ON 1 = 1
                """;
            // The FROM clause for the rows query, with the schema's extra joins for the documents
            // family appended after the config join.
            string FromDocumentsWithJoins(string family) => $"""
                FROM [Operations] o
                LEFT JOIN [documents] d
                    ON d.[Acct] = o.[Acct]
                   AND (d.[OperType] = o.[OperType] OR d.[OperType] = o.[OperType] + 100)
                LEFT JOIN [Partners] p ON p.[ID] = o.[PartnerID]
                LEFT JOIN [Objects] obj ON obj.[ID] = o.[ObjectID]
                LEFT JOIN (
                    SELECT TOP 1 CASE WHEN [Value] = -1 THEN 1 ELSE 0 END AS [PricesIncludeVat]
                    FROM [Configuration]
                    WHERE [Key] = N'configkey20'
                ) cfg ON 1 = 1
                {schema.Joins(family)}
                """;
            // Counts groups, not lines, by wrapping the grouped query. The total sums each
            // document's gross amount.
            return (
                $"""
                SELECT COUNT(*) AS cnt,
                       CAST(SUM(gross) AS decimal(18, 2)) AS total
                FROM (
                    SELECT {AsAmount(totalWithVat)} AS gross
                    {FromDocuments()}
                    {where}
                    {group}
                ) x
                """,
                $"""
                SELECT TOP ({RowLimit})
                    CAST(d.[InvoiceNumber] AS float) AS [Номер],
                    d.[ExternalInvoiceNumber] AS [Към Ф-ра №],
                    CONVERT(varchar(10), d.[InvoiceDate], 104) AS [Дата],
                    ot.[BG] AS [Тип документ],
                    p.[Company2] AS [Партньор],
                    p.[Bulstat] AS [Булстат],
                    p.[TaxNo] AS [ДДС номер],
                    obj.[Name] AS [Обект],
                    payt.[Name] AS [Тип на пл.],
                    {AsAmount(totalNoVat)} AS [Сума без ДДС],
                    {AsAmount(totalVat)} AS [ДДС сума],
                    {AsAmount(totalWithVat)} AS [Сума с ДДС],
                    CASE d.[DocumentType]
                        WHEN 0 THEN N'Фактура'
                        WHEN 109 THEN N'Фактура'
                        WHEN 1 THEN N'Дебитно известие'
                        WHEN 2 THEN N'Кредитно известие'
                        ELSE N'Документ'
                    END AS [Вид]{SchemaSelect("documents")}
                {FromDocumentsWithJoins("documents")}
                {where}
                {group}
                ORDER BY d.[InvoiceDate], CAST(d.[InvoiceNumber] AS float)
                """, true);
        }
        // Stock has no date filter and no monetary total, so its flag is false.
        if (kind == "stock")
        {
            // Counts the same groups the rows query returns, including the HAVING filter, so the
            // count matches the listed rows apart from the row limit.
            const string count = """
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM (
                    SELECT g.[Code]
                    FROM [Store] s
                    INNER JOIN [Goods] g ON g.[ID] = s.[GoodID]
                    INNER JOIN [Objects] obj ON obj.[ID] = s.[ObjectID]
                    WHERE ISNULL(g.[Deleted], 0) = 0
                      AND ISNULL(obj.[Deleted], 0) <> -1
                      /*goodPick*/
                      /*goodText*/
                      /*pick*/ /*scope*/
                    GROUP BY obj.[Name], g.[Code], g.[Name], g.[Measure1]
                    HAVING ABS(SUM(s.[Qtty])) >= 0.001
                ) x
                """;
            // Because rows are aggregated, cost is taken as MAX(g.[PriceIn]) within each group.
            // Groups whose quantities net below 0.001 in absolute value are dropped; for example,
            // +5 and -5 in the same object leave no row.
            return (count, $"""
                SELECT TOP ({RowLimit})
                    obj.[Name] AS [Обект],
                    g.[Code] AS [Код],
                    g.[Name] AS [Стока],
                    g.[Measure1] AS [Мярка],
                    CAST(SUM(s.[Qtty]) AS decimal(18, 3)) AS [Наличност]{(hideCost ? "" : ",\n                        CAST(MAX(g.[PriceIn]) AS decimal(18, 2)) AS [src.goodCost]")}{SchemaSelect("stock")}
                FROM [Store] s
                INNER JOIN [Goods] g ON g.[ID] = s.[GoodID]
                INNER JOIN [Objects] obj ON obj.[ID] = s.[ObjectID]
                {schema.Joins("stock")}
                WHERE ISNULL(g.[Deleted], 0) = 0
                  AND ISNULL(obj.[Deleted], 0) <> -1
                  /*goodPick*/
                  /*goodText*/
                  /*pick*/ /*scope*/
                GROUP BY obj.[Name], g.[Code], g.[Name], g.[Measure1]
                HAVING ABS(SUM(s.[Qtty])) >= 0.001
                ORDER BY obj.[Name], g.[Name]
                """, false);
        }
        // The partner listing has no filter markers; only deleted partners are excluded.
        if (kind == "partners")
        {
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Partners] p
                WHERE ISNULL(p.[Deleted], 0) = 0
                """,
                $"""
                SELECT TOP ({RowLimit})
                    p.[Code] AS [Код],
                    p.[Company] AS [Име],
                    p.[City] AS [Град],
                    p.[Phone] AS [Телефон]{SchemaSelect("partners")}
                FROM [Partners] p
                {schema.Joins("partners")}
                WHERE ISNULL(p.[Deleted], 0) = 0
                ORDER BY p.[Company], p.[Code]
                """, false);
        }
        // Transformation rows are filtered by UserRealTime. Both operation types are labeled
        // through OperTypeCase.
        if (kind == "transformations")
        {
            string fromCase = OperTypeCase("t.[FromOperType]"), toCase = OperTypeCase("t.[ToOperType]");
            const string where = """
                WHERE (@from1 IS NULL OR t.[UserRealTime] >= @from2)
                  AND (@to1 IS NULL OR t.[UserRealTime] < DATEADD(day, 1, @to2))
                """;
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Transformations] t
                {where}
                """,
                $"""
                SELECT TOP ({RowLimit})
                    {WhenText("t.[UserRealTime]")} AS [Дата],
                    {fromCase} AS [От вид],
                    t.[FromAcct] AS [От номер],
                    {toCase} AS [Към вид],
                    t.[ToAcct] AS [Към номер],
                    u.[Name] AS [Потребител]{SchemaSelect("transformations")}
                FROM [Transformations] t
                LEFT JOIN [Users] u ON u.[ID] = t.[UserID]
                {schema.Joins("transformations")}
                {where}
                ORDER BY t.[UserRealTime], t.[FromAcct]
                """, true);
        }
        if (kind == "payments")
        {
            // OperType 36 gets its own label, and every other type uses the shared operation-type
            // label.
            string typeCase = OperTypeCase("p.[OperType]");
            string whenOper = "CASE WHEN p.[OperType] = 36 THEN N'Авансово плащане' ELSE " + typeCase + " END";
            // A row is kept when Mode is positive or the type is 36, even if its Mode is zero or
            // NULL.
            const string where = """
                WHERE (ISNULL(p.[Mode], 0) > 0 OR p.[OperType] = 36)
                  AND (@from1 IS NULL OR p.[Date] >= @from2)
                  AND (@to1 IS NULL OR p.[Date] < DATEADD(day, 1, @to2))
                  /*partnerPick*/
                  /*partnerText*/
                  /*pick*/ /*scope*/
                """;
            // Amounts are Qtty × Sign. The first date column comes from the lowest-ID row with the
            // same Acct and OperType and Mode = -1; it is NULL when no such row exists.
            return (
                $"""
                SELECT COUNT(*) AS cnt,
                       CAST(SUM(p.[Qtty] * p.[Sign]) AS decimal(18, 2)) AS total
                FROM [Payments] p
                {where}
                """,
                $"""
                SELECT TOP ({RowLimit})
                    par.[Company] AS [Партньор],
                    p.[Acct] AS [Документ],
                    CONVERT(varchar(10), (
                        SELECT TOP 1 p2.[Date]
                        FROM [Payments] p2
                        WHERE p2.[Acct] = p.[Acct]
                          AND p2.[OperType] = p.[OperType]
                          AND p2.[Mode] = -1
                        ORDER BY p2.[ID]
                    ), 104) AS [Дата],
                    doc.[InvoiceNumber] AS [Фактура №],
                    CONVERT(varchar(10), doc.[InvoiceDate], 104) AS [Дата на фактура],
                    CAST(p.[Qtty] * p.[Sign] AS decimal(18, 2)) AS [Сума],
                    {whenOper} AS [Вид],
                    pt.[Name] AS [Тип на пл.],
                    usr.[Name] AS [Потребител],
                    obj.[Name] AS [Обект],
                    CONVERT(varchar(10), p.[Date], 104) AS [Дата на плащане],
                    {WhenText("p.[UserRealTime]")} AS [Последна редакция]{SchemaSelect("payments")}
                FROM [Payments] p
                LEFT JOIN [Partners] par ON par.[ID] = p.[PartnerID]
                LEFT JOIN [Objects] obj ON obj.[ID] = p.[ObjectID]
                LEFT JOIN [PaymentTypes] pt ON pt.[ID] = p.[Type]
                {schema.Joins("payments")}
                {where}
                ORDER BY p.[Date], p.[Acct], p.[ID]
                """, true);
        }
        if (kind == "goods")
        {
            // The cost column is added only when hideCost is false, before any schema columns.
            string GoodsRows(string family) => $"""
                SELECT TOP ({RowLimit})
                    g.[Code] AS [Код],
                    g.[Name] AS [Стока],
                    g.[Measure1] AS [Мярка],
                    CAST(g.[PriceOut1] AS decimal(18, 2)) AS [Цена]{(hideCost ? "" : ",\n                        CAST(g.[PriceIn] AS decimal(18, 2)) AS [Доставна]")}{SchemaSelect(family)}
                FROM [Goods] g
                {schema.Joins(family)}
                WHERE ISNULL(g.[Deleted], 0) = 0
                ORDER BY g.[Name], g.[Code]
                """;
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Goods] g
                WHERE ISNULL(g.[Deleted], 0) = 0
                """,
                GoodsRows("goods"), false);
        }
        // The operators, objects and currencies branches follow one shape: a plain count, a NULL
        // total, and a name-ordered listing. Objects treat only Deleted = -1 as deleted.
        if (kind == "operators")
        {
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Users] u
                WHERE ISNULL(u.[Deleted], 0) = 0
                """,
                $"""
                SELECT TOP ({RowLimit})
                    u.[Code] AS [Код],
                    u.[Name] AS [Име]{SchemaSelect("operators")}
                FROM [Users] u
                {schema.Joins("operators")}
                WHERE ISNULL(u.[Deleted], 0) = 0
                ORDER BY u.[Name], u.[Code]
                """, false);
        }
        if (kind == "objects")
        {
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Objects] obj
                WHERE ISNULL(obj.[Deleted], 0) <> -1
                """,
                $"""
                SELECT TOP ({RowLimit})
                    obj.[Code] AS [Код],
                    obj.[Name] AS [Име]{SchemaSelect("objects")}
                FROM [Objects] obj
                {schema.Joins("objects")}
                WHERE ISNULL(obj.[Deleted], 0) <> -1
                ORDER BY obj.[Name], obj.[Code]
                """, false);
        }
        if (kind == "currencies")
        {
            return (
                $"""
                SELECT COUNT(*) AS cnt, CAST(NULL AS decimal(18, 2)) AS total
                FROM [Currencies] c
                WHERE ISNULL(c.[Deleted], 0) = 0
                """,
                $"""
                SELECT TOP ({RowLimit})
                    c.[Currency] AS [Име]{SchemaSelect("currencies")}
                FROM [Currencies] c
                {schema.Joins("currencies")}
                WHERE ISNULL(c.[Deleted], 0) = 0
                ORDER BY c.[Currency]
                """, false);
        }
        // Reached when no configured or built-in kind matched.
        throw new InvalidOperationException("Непозната справка.");
    }

    /// <summary>
    /// Builds line-level queries for any set of operation types. dateFilter and objectFilter are
    /// inserted into the shared WHERE clause. The callers shown here always pass a non-empty type
    /// list, so the IN list is never empty.
    /// </summary>
    private static (string CountSql, string RowsSql, bool Movement) OperationLines(WebReport report, string dateFilter, string objectFilter, ReportSchema schema, bool hideCost)
    {
        // The list holds ints, so the IN list contains only digits and separators.
        string typeList = string.Join(", ", report.OperTypes);
        // Types in this list are priced at PriceIn and all others at PriceOut.
        string unitCase = "CASE WHEN o.[OperType] IN (1, 3, 4, 5, 6, 7, 8, 11, 12, 15, 18, 20, 22, 24, 29, 31, 37, 39, 40, 41, 42, 43) THEN o.[PriceIn] ELSE o.[PriceOut] END";
        // With hideCost, price, value and total become NULL for lines priced at PriceIn. SUM skips
        // NULLs, so those lines drop out of the total. For example, a sale of 2 × 10 and a type-1
        // line of 3 × 5 total 20 instead of 35.
        string unitSql = hideCost ? $"CASE WHEN o.[OperType] IN (1, 3, 4, 5, 6, 7, 8, 11, 12, 15, 18, 20, 22, 24, 29, 31, 37, 39, 40, 41, 42, 43) THEN CAST(NULL AS decimal(18, 2)) ELSE CAST(({unitCase}) AS decimal(18, 2)) END" : $"CAST(({unitCase}) AS decimal(18, 2))";
        string valueSql = hideCost ? $"CASE WHEN o.[OperType] IN (1, 3, 4, 5, 6, 7, 8, 11, 12, 15, 18, 20, 22, 24, 29, 31, 37, 39, 40, 41, 42, 43) THEN CAST(NULL AS decimal(18, 2)) ELSE CAST(o.[Qtty] * ({unitCase}) AS decimal(18, 2)) END" : $"CAST(o.[Qtty] * ({unitCase}) AS decimal(18, 2))";
        string totalExpr = hideCost ? $"SUM(CASE WHEN o.[OperType] IN (1, 3, 4, 5, 6, 7, 8, 11, 12, 15, 18, 20, 22, 24, 29, 31, 37, 39, 40, 41, 42, 43) THEN CAST(NULL AS decimal(18, 4)) ELSE o.[Qtty] * ({unitCase}) END)" : $"SUM(o.[Qtty] * ({unitCase}))";
        // The raw cost columns appear only when cost is visible.
        string valueAliases = hideCost ? string.Empty : ",\n                    CAST(o.[PriceIn] AS decimal(18, 2)) AS [src.lineCost],\n                    CAST(g.[PriceIn] AS decimal(18, 2)) AS [src.goodCost]";
        // Only the "notes" kind gets an extra column. It says whether any document with the same
        // Acct and a non-blank invoice number exists for the line's type. Document types are
        // normalized first, so 1002 and 102 both compare as 2.
        bool noteDocument = report.Kind == "notes";
        string noteAnyDocCase = noteDocument ? ",\n        CASE WHEN EXISTS (\n            SELECT 1\n            FROM [documents] d\n            WHERE d.[Acct] = o.[Acct]\n              AND (CASE\n                    WHEN d.[OperType] >= 1000 THEN d.[OperType] - 1000\n                    WHEN d.[OperType] >= 100 THEN d.[OperType] - 100\n                    ELSE d.[OperType]\n                  END) = o.[OperType]\n              AND NULLIF(LTRIM(RTRIM(ISNULL(d.[InvoiceNumber], ''))), '') IS NOT NULL\n        ) THEN N'Да' ELSE N'Не' END AS [Счетоводен документ]" : "";
        // The partner and good markers stay as SQL comments, like the markers in the built-in
        // branches.
        string where = $"""
            WHERE o.[OperType] IN ({typeList})
              AND ISNULL(o.[GoodID], 0) > 0
              /*partner*/
              /*partnerPick*/
              /*partnerText*/
              /*goodPick*/
              /*goodText*/
              {dateFilter}
              {objectFilter}
            """;
        string opLabel = OperTypeCase("o.[OperType]");
        return (
            $"""
            SELECT COUNT(*) AS cnt,
                   CAST({totalExpr} AS decimal(18, 2)) AS total
            FROM [Operations] o
            {where}
            """,
            $"""
            SELECT TOP ({RowLimit})
                CONVERT(varchar(10), o.[Date], 104) AS [Дата],
                obj.[Name] AS [Обект],
                p.[Company] AS [Партньор],
                o.[Acct] AS [Документ],
                {opLabel} AS [Вид],
                g.[Code] AS [Код],
                g.[Name] AS [Стока],
                CAST(o.[Qtty] AS decimal(18, 3)) AS [Количество],
                {unitSql} AS [Цена],
                {valueSql} AS [Сума]{valueAliases}{noteAnyDocCase}{schema.Select("lines", hideCost)}
            FROM [Operations] o
            LEFT JOIN [Goods] g ON g.[ID] = o.[GoodID]
            LEFT JOIN [Objects] obj ON obj.[ID] = o.[ObjectID]
            LEFT JOIN [Partners] p ON p.[ID] = o.[PartnerID]
            {schema.Joins("lines")}
            {where}
            ORDER BY o.[Date], o.[Acct], o.[ID]
            """, true);
    }

    /// <summary>
    /// Each row is a new dictionary keyed by column alias. A repeated alias keeps the value of its
    /// last column.
    /// </summary>
    private static List<Dictionary<string, object?>> ReadRows(SqlDataReader reader)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>();
            // SQL NULL becomes a null entry; other values pass through FormatValue with their
            // column name.
            for (int c = 0; c < reader.FieldCount; c++)
                row[reader.GetName(c)] = reader.IsDBNull(c) ? null : FormatValue(reader.GetValue(c), reader.GetName(c));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Produces dd.mm.yyyy hh:mi:ss text in SQL using styles 104 and 108.
    /// </summary>
    private static string WhenText(string column)
        => $"CONVERT(varchar(10), {column}, 104) + ' ' + CONVERT(varchar(8), {column}, 108)";

    /// <summary>
    /// With no column name, dates are formatted as dates only.
    /// </summary>
    private static object FormatValue(object value) => FormatValue(value, "");

    /// <summary>
    /// DateTime values become text, with time shown only for UserRealTime columns. Decimals become
    /// invariant strings that keep their scale, so 1234.50m gives "1234.50". Any other value is
    /// returned unchanged.
    /// </summary>
    private static object FormatValue(object value, string column)
    {
        if (value is DateTime d)
        {
            // Strips brackets and any alias prefix. For example, "t.[UserRealTime]" trims to
            // "t.[UserRealTime", the part after the dot is "[UserRealTime", and trimming again
            // gives "UserRealTime".
            string name = column.Trim().Trim('[', ']');
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && dot < name.Length - 1) name = name.Substring(dot + 1).Trim().Trim('[', ']');
            return name.Equals("UserRealTime", StringComparison.OrdinalIgnoreCase)
                ? d.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                : d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
        return value is decimal m ? m.ToString(CultureInfo.InvariantCulture) : value;
    }

    /// <summary>
    /// Binds as SQL date, dropping any time of day; a null value binds DBNull.
    /// </summary>
    private static void AddDate(SqlCommand cmd, string name, DateTime? value)
        => cmd.Parameters.Add(name, SqlDbType.Date).Value = value.HasValue ? value.Value.Date : DBNull.Value;

    /// <summary>
    /// A null value binds DBNull, so SQL IS NULL checks see it as missing.
    /// </summary>
    private static void AddInt(SqlCommand cmd, string name, int? value)
        => cmd.Parameters.Add(name, SqlDbType.Int).Value = value.HasValue ? value.Value : DBNull.Value;

    /// <summary>
    /// Blank or null input means no bound. Any text not in the exact yyyy-MM-dd shape makes
    /// ParseExact throw FormatException.
    /// </summary>
    private static DateTime? ParseDay(string? value)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0) return null;
        return DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty input and "0" both mean no object. Non-numeric, zero or negative values also give
    /// null, and " 007" gives 7.
    /// </summary>
    private static int? ParseObject(string? value)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0 || value == "0") return null;
        return int.TryParse(value, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Accepts exactly 32 lowercase hex characters; uppercase letters are rejected.
    /// </summary>
    private static bool IsReportId(string id)
        => !string.IsNullOrWhiteSpace(id) && System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{32}$");

    /// <summary>
    /// Ensure runs before the root is read. The per-user folder is created only when create is
    /// true, so readers can test for its absence.
    /// </summary>
    private static string ReportsDir(int userId, bool create)
    {
        FastWebReportsLayout.Ensure();
        string dir = Path.Combine(FastWebReportsLayout.ReportsRoot, userId.ToString(CultureInfo.InvariantCulture));
        if (create) Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A file is UTF-8 JSON, optionally followed by OriginalMark and a binary tail. The first
    /// occurrence of the mark splits the two parts.
    /// </summary>
    private static (SavedReportFile? report, bool legacy) LoadReport(string path)
    {
        var bytes = File.ReadAllBytes(path);
        int mark = FastWebReportsHost.IndexOf(bytes, OriginalMark);
        string jsonText;
        byte[]? originalGz = null;
        if (mark >= 0)
        {
            jsonText = System.Text.Encoding.UTF8.GetString(bytes, 0, mark);
            // The tail is stored base64-encoded in BaseBody, so callers see the same shape whether
            // the data came from the tail or from JSON.
            originalGz = bytes[(mark + OriginalMark.Length)..];
        }
        else jsonText = System.Text.Encoding.UTF8.GetString(bytes);
        var report = System.Text.Json.JsonSerializer.Deserialize<SavedReportFile>(jsonText, ReportJson);
        // A JSON null yields no report. Malformed JSON throws from Deserialize instead.
        if (report is null) return (null, false);
        if (originalGz is { Length: > 0 }) report.BaseBody = Convert.ToBase64String(originalGz);
        bool legacy = mark < 0 && (jsonText.Contains("\\u", StringComparison.Ordinal) || jsonText.Contains("\"baseBody\"", StringComparison.Ordinal));
        return (report, legacy);
    }

    /// <summary>
    /// Writes the inverse of LoadReport: JSON first, then the mark and the decoded BaseBody bytes.
    /// </summary>
    private static void SaveReport(string path, SavedReportFile report)
    {
        byte[]? originalGz = null;
        // BaseBody that is not valid base64 is dropped, and the file is written without a tail.
        if (!string.IsNullOrWhiteSpace(report.BaseBody))
        {
            try { originalGz = Convert.FromBase64String(report.BaseBody); }
            catch (FormatException) { originalGz = null; }
        }
        // BaseBody is cleared only while serializing and then restored, so the caller's object
        // keeps its value.
        var originalBase64 = report.BaseBody;
        report.BaseBody = null;
        var json = System.Text.Json.JsonSerializer.Serialize(report, ReportJson);
        report.BaseBody = originalBase64;
        // FileMode.Create truncates an existing file, so a shorter rewrite leaves no stale tail.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        fs.Write(System.Text.Encoding.UTF8.GetBytes(json));
        if (originalGz is { Length: > 0 })
        {
            fs.Write(OriginalMark);
            fs.Write(originalGz);
        }
    }

    /// <summary>
    /// A plain byte-by-byte scan that returns the first match. An empty pattern returns -1, not 0.
    /// </summary>
    private static int IndexOf(byte[] data, byte[] pattern)
    {
        if (pattern.Length == 0 || data.Length < pattern.Length) return -1;
        for (int i = 0; i <= data.Length - pattern.Length; i++)
        {
            bool same = true;
            for (int j = 0; j < pattern.Length; j++) if (data[i + j] != pattern[j]) { same = false; break; }
            if (same) return i;
        }
        return -1;
    }

    private static List<SavedReportFile> ReadSavedReports(int userId)
    {
        string dir = ReportsDir(userId, false);
        // A user with no folder yet gets an empty list, and no folder is created.
        if (!Directory.Exists(dir)) return new List<SavedReportFile>();
        var reports = new List<SavedReportFile>();
        foreach (var file in Directory.GetFiles(dir, "*.json"))
        {
            string id = Path.GetFileNameWithoutExtension(file);
            // Only files named with a report id are read; other .json files are ignored.
            if (!IsReportId(id)) continue;
            // Each file is handled separately. An exception from any step skips that file and the
            // rest are still listed.
            try
            {
                var (report, legacy) = LoadReport(file);
                // Reports with no name are left out of the list.
                if (report is null || string.IsNullOrWhiteSpace(report.Name)) continue;
                // The file name overrides any id stored inside the JSON.
                report.Id = id;
                report.Columns = CloneElement(report.Columns, "{}");
                report.Sums = CloneElement(report.Sums, "null");
                report.Picks = CloneElement(report.Picks, "{}");
                report.Filters = CloneElement(report.Filters, "[]");
                // The file is rewritten when CaptureBase reports a change or the file is in the
                // legacy layout, which moves it to the marked layout.
                var capFixed = CaptureBase(userId, report);
                if (capFixed || legacy) SaveReport(file, report);
                reports.Add(report);
            }
            catch { }
        }
        // Sorted by name with the current culture, ignoring case.
        return reports.OrderBy(report => report.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Telbebex entries come first, then saved reports, each in the order its source returns
    /// them.
    /// </summary>
    private static List<object> ListMine(int userId)
    {
        var list = new List<object>();
        // Personal entries are exposed as writable with kind "telbebex". The path serves as both
        // value and path.
        foreach (var (path, caption) in TelbebexReports.Personal(userId)) list.Add(new { value = path, label = caption, kind = "telbebex", path, writable = true });
        // Saved reports are mapped through PublicSaved, so both kinds end up as plain objects in a
        // single list.
        list.AddRange(ListSavedReports(userId).Select(PublicSaved));
        return list;
    }

}
