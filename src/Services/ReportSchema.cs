/*
 * Turns the dbo tables of a SQL Server database into per-family report fragments: a SELECT column
 * list, a block of JOIN and OUTER APPLY clauses, and a list of field descriptors for a designer.
 * GetAsync reads the column catalogue once per server and database through LoadAsync. The
 * constructor then runs Build, which walks each family's fixed list of links and keeps only the
 * links whose table exists. Every selected column is aliased as "src.<alias>.<column>", and that
 * string is also the descriptor's key, so Select and Fields stay in step. The hideCost overloads
 * remove cost columns from both by testing those keys with IsCostKey.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Report-facing view of the current SQL database.
    ///
    /// The schema is read from INFORMATION_SCHEMA and merged with the fixed links below,
    /// the standard joins between the ERP's tables.
    /// </summary>
    internal sealed class ReportSchema
    {
        /// <summary>
        /// Schemas shared across the process, keyed by "server|database" as built in GetAsync.
        /// Nothing in this class removes an entry, so once a key is cached, later schema changes in
        /// that database are not picked up.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ReportSchema> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Table and column names are spliced into SQL inside brackets without escaping, so only
        /// plain identifiers pass: "Goods" and "_x1" match, while "Order Lines" or "Name]" do not
        /// and are skipped in LoadAsync.
        /// </summary>
        private static readonly Regex SafeName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        /// Maps a table name to its kept columns in ordinal order; lookups ignore case because
        /// LoadAsync creates the dictionary with OrdinalIgnoreCase.
        /// </summary>
        private readonly Dictionary<string, List<Column>> _tables;
        /// <summary>
        /// Maps a family to its SELECT list text, in which every entry begins with a comma and a
        /// newline; the text is empty when none of the family's tables exist.
        /// </summary>
        private readonly Dictionary<string, string> _select = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a family to its join clauses, one per line, in the order of its links.
        /// </summary>
        private readonly Dictionary<string, string> _joins = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a family to a List&lt;object&gt; of anonymous { key, label, group, numeric }
        /// objects; Fields reads each object's key by reflection.
        /// </summary>
        private readonly Dictionary<string, object> _fields = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private, so instances come only from LoadAsync; Build runs here, so every family is
        /// complete before the schema is cached.
        /// </summary>
        private ReportSchema(Dictionary<string, List<Column>> tables)
        {
            _tables = tables;
            Build();
        }

        /// <summary>
        /// Returns the cached schema for the connection's server and catalogue, or loads and caches
        /// it on the first request. If two calls for the same key both miss the cache, each one
        /// loads, and the later assignment replaces the earlier. Connection strings that differ
        /// only in credentials or other options share one entry.
        /// </summary>
        public static async Task<ReportSchema> GetAsync(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            // Example: Data Source=srv;Initial Catalog=Shop gives the key "srv|Shop", and the
            // cache compares keys ignoring case.
            var key = builder.DataSource + "|" + builder.InitialCatalog;

            if (Cache.TryGetValue(key, out var existing))
                return existing;

            var schema = await LoadAsync(connectionString);
            Cache[key] = schema;

            return schema;
        }

        /// <summary>
        /// Returns the family's full column list, cost columns included.
        /// </summary>
        public string Select(string family) => Select(family, hideCost: false);

        /// <summary>
        /// An unknown family name yields an empty string rather than an error. With hideCost, the
        /// stored text is filtered anew on each call and the stored SELECT itself is left
        /// unchanged.
        /// </summary>
        public string Select(string family, bool hideCost)
        {
            var select = _select.TryGetValue(family, out var sql) ? sql : "";
            return hideCost ? StripCostSelect(select) : select;
        }

        /// <summary>
        /// Join clauses are returned unfiltered whatever the cost setting; an unknown family gives
        /// an empty string.
        /// </summary>
        public string Joins(string family) => _joins.TryGetValue(family, out var sql) ? sql : "";

        public object Fields(string family) => Fields(family, hideCost: false);

        /// <summary>
        /// Without filtering, returns the stored list itself, so every caller of a cached schema
        /// shares it. With filtering, returns a new list that leaves out descriptors whose key
        /// IsCostKey accepts. An unknown family gives an empty array.
        /// </summary>
        public object Fields(string family, bool hideCost)
        {
            var fields = _fields.TryGetValue(family, out var value) ? value : Array.Empty<object>();

            if (!hideCost || fields is not IEnumerable<object> enumerable)
                return fields;

            var kept = new List<object>();

            // A descriptor without a string "key" property is read as "", which IsCostKey rejects,
            // so that descriptor is kept.
            foreach (var field in enumerable)
                if (!IsCostKey(field?.GetType().GetProperty("key")?.GetValue(field) as string ?? ""))
                    kept.Add(field);

            return kept;
        }

        /// <summary>
        /// Matches keys of the form built in Add: the PriceIn or VATIn column under any alias, the
        /// Store Price column under alias "s" (stock family) or "st" (lines family), and three
        /// further exact keys. A null or empty key is never a cost key, and every comparison
        /// ignores case.
        /// </summary>
        public static bool IsCostKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            return key.EndsWith(".PriceIn", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith(".VATIn", StringComparison.OrdinalIgnoreCase)
                || key.Equals("src.s.Price", StringComparison.OrdinalIgnoreCase)
                || key.Equals("src.st.Price", StringComparison.OrdinalIgnoreCase)
                || key.Equals("src.lineCost", StringComparison.OrdinalIgnoreCase)
                || key.Equals("src.goodCost", StringComparison.OrdinalIgnoreCase)
                || key.Equals("src.store.price", StringComparison.OrdinalIgnoreCase);
        }

        // The SELECT clause is a flat ",\n<expr> AS [key]" list, so cost expressions drop out as whole
        // entries.
        private static string StripCostSelect(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;

            // Each comma reached by the outer loop starts one entry, and the loop then jumps past
            // that whole entry, so commas inside an expression are never seen here.
            var builder = new StringBuilder();
            var index = 0;

            while (index < sql.Length)
            {
                // Text before the first comma is copied unchanged; Select output starts with a
                // comma, so normally nothing is copied here.
                if (sql[index] != ',')
                {
                    builder.Append(sql[index]);
                    index++;
                    continue;
                }

                // Scan to the next top-level comma (depth 0). The alias '[key]' never contains a paren
                // or comma, so paren tracking over the whole expression is sufficient.
                var depth = 0;
                // Position of the first " AS " at depth 0, which in entries built by Add is the
                // one that introduces the alias.
                var aliasStart = -1;
                // If no further top-level comma follows, the entry runs to the end of the text.
                var entryEnd = sql.Length;

                for (var j = index + 1; j < sql.Length; j++)
                {
                    var c = sql[j];
                    if (c == '(') { depth++; continue; }
                    // Depth never drops below zero, so a stray ')' cannot make later commas look
                    // nested.
                    if (c == ')') { if (depth > 0) depth--; continue; }
                    if (c == ',' && depth == 0) { entryEnd = j; break; }

                    // The match ignores case and needs a space on both sides. The " AS " of a CAST
                    // inside MAX sits at depth 1 or more and is passed over, while in "MAX(...) AS
                    // [src.s.Price]" the match falls just before the bracket.
                    if (depth == 0 && aliasStart < 0 && j + 4 <= sql.Length
                        && string.Compare(sql, j, " AS ", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        aliasStart = j;
                    }
                }

                // An entry with no alias, or with no bracketed name after it, is kept.
                var keep = true;

                if (aliasStart >= 0)
                {
                    // Example: in the entry ",\nMAX(s.[Price]) AS [src.s.Price]", the text between
                    // '[' and ']' is "src.s.Price". IsCostKey accepts it, so the whole entry is
                    // dropped, leading comma included, while ",\ns.[Qtty] AS [src.s.Qtty]" is
                    // copied as it stands.
                    var open = sql.IndexOf('[', aliasStart, entryEnd - aliasStart);
                    var close = open >= 0 ? sql.IndexOf(']', open, entryEnd - open) : -1;

                    if (open >= 0 && close > open && IsCostKey(sql.Substring(open + 1, close - open - 1)))
                        keep = false;
                }

                if (keep)
                    builder.Append(sql, index, entryEnd - index);

                index = entryEnd;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reads every column of every dbo base table in one query and groups the columns by table;
        /// views and other schemas are left out. A column skipped here never reaches Build or
        /// ColumnsOf, so no family or designer list can show it. The connection, command and reader
        /// are disposed when the method exits, including on an exception.
        /// </summary>
        private static async Task<ReportSchema> LoadAsync(string connectionString)
        {
            var tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);

            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();

            // Ordering by ORDINAL_POSITION alone interleaves rows from different tables, but the
            // rows of any one table still arrive in column order, which is the order its list is
            // built in.
            cmd.CommandText =
                """
                SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE
                FROM INFORMATION_SCHEMA.COLUMNS c
                INNER JOIN INFORMATION_SCHEMA.TABLES t
                    ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
                WHERE c.TABLE_SCHEMA = 'dbo' AND t.TABLE_TYPE = 'BASE TABLE'
                ORDER BY c.ORDINAL_POSITION
                """;

            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var table = reader.GetString(0);
                var column = reader.GetString(1);
                var type = reader.GetString(2);

                // A name that fails SafeName is dropped silently; a bad table name drops every
                // column of that table.
                if (!SafeName.IsMatch(table) || !SafeName.IsMatch(column))
                    continue;

                // Password and rowguid columns, and binary or row-version types, are never exposed
                // to reports.
                if (column.Equals("Password", StringComparison.OrdinalIgnoreCase)
                    || column.Equals("rowguid", StringComparison.OrdinalIgnoreCase)
                    || type is "image" or "binary" or "varbinary" or "timestamp" or "rowversion")
                {
                    continue;
                }

                // A table enters the dictionary only with its first kept column, so Has is false
                // for a table whose columns were all skipped.
                if (!tables.TryGetValue(table, out var list))
                {
                    list = new List<Column>();
                    tables[table] = list;
                }

                list.Add(new Column(column, type));
            }

            return new ReportSchema(tables);
        }

        /// <summary>
        /// Runs once from the constructor, and builds each family independently, so the same table
        /// can appear in several families under different aliases. Only "documents" and "stock" are
        /// aggregated, which makes Expression wrap every one of their columns in MAX.
        /// </summary>
        private void Build()
        {
            // The families a report chooses between.
            Add("lines", aggregate: false, Lines());
            Add("documents", aggregate: true, Documents());
            Add("payments", aggregate: false, Payments());
            Add("stock", aggregate: true, Stock());
            Add("partners", aggregate: false, Partners());
            Add("goods", aggregate: false, Goods());
            Add("operators", aggregate: false, Operators());
            Add("objects", aggregate: false, Objects());
            Add("currencies", aggregate: false, Currencies());
            Add("transformations", aggregate: false, Transformations());
        }

        /// <summary>
        /// Builds one family's three stored entries from its links, in link order. A link whose
        /// table is missing adds neither a join nor columns. A link with an empty Join adds columns
        /// only, so the query that uses this SELECT must already provide that alias. Example: the
        /// link ("gg", "GoodsGroups") with a Name column yields ",\ngg.[Name] AS [src.gg.Name]" in
        /// the SELECT and a descriptor with that key, its label from Names, the link's group and
        /// numeric false.
        /// </summary>
        private void Add(string family, bool aggregate, IEnumerable<Link> links)
        {
            var select = new StringBuilder();
            var joins = new StringBuilder();
            var fields = new List<object>();

            foreach (var link in links)
            {
                // A missing table is skipped rather than causing a failure, so a family on a
                // database without, say, Lots simply lacks those fields.
                if (!Has(link.Table))
                    continue;

                if (!string.IsNullOrEmpty(link.Join))
                    joins.AppendLine(link.Join);

                foreach (var column in _tables[link.Table])
                {
                    // Only the BG column of OperationType is exposed in any family; ColumnsOf
                    // applies the same rule.
                    if (link.Table.Equals("OperationType", StringComparison.OrdinalIgnoreCase)
                        && !column.Name.Equals("BG", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var expression = Expression(link.Alias, column, aggregate);
                    // The key serves both as the SQL column alias and as the descriptor key, which
                    // is what lets StripCostSelect and Fields(hideCost) filter with the same
                    // IsCostKey test.
                    var key = "src." + link.Alias + "." + column.Name;

                    select.Append(",\n").Append(expression).Append(" AS [").Append(key).Append(']');
                    fields.Add(new { key, label = Label(link.Table, column.Name), group = link.Group, numeric = IsNumeric(column.Type) });
                }
            }

            // Entries are overwritten, not merged, so if Add runs twice for the same name only the
            // last call is kept.
            _select[family] = select.ToString();
            _joins[family] = joins.ToString();
            _fields[family] = fields;
        }

        /// <summary>
        /// The check ignores case because _tables uses OrdinalIgnoreCase.
        /// </summary>
        private bool Has(string table) => _tables.ContainsKey(table);

        /// <summary>The columns of a table, for a designer-facing report definition. Empty if unknown.</summary>
        public IReadOnlyList<TableColumn> ColumnsOf(string table)
        {
            // A null, empty or unknown name yields an empty array; the name must be the catalogue
            // table name, not a link alias.
            if (string.IsNullOrEmpty(table) || !_tables.TryGetValue(table, out var columns))
                return Array.Empty<TableColumn>();

            var result = new List<TableColumn>();

            foreach (var column in columns)
            {
                // Large-text, XML, spatial, sql_variant and hierarchyid columns are left out of
                // this list.
                if (column.Type is "text" or "ntext" or "xml" or "geography" or "geometry" or "sql_variant" or "hierarchyid")
                    continue;

                if (table.Equals("OperationType", StringComparison.OrdinalIgnoreCase)
                    && !column.Name.Equals("BG", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Labels come from the same Label rules as the family fields, so a designer sees
                // the same names.
                result.Add(new TableColumn(column.Name, column.Type, Label(table, column.Name), IsNumeric(column.Type)));
            }

            return result;
        }

        /// <summary>
        /// Builds the SELECT expression for one column under an alias. Date types become text
        /// through CONVERT style 120 cut to 16 characters, "yyyy-mm-dd hh:mi", and float and real
        /// become decimal(18, 6). Example: a float Price under "s" in an aggregated family gives
        /// "MAX(CAST(s.[Price] AS decimal(18, 6)))", and a datetime Date under "d" without
        /// aggregation gives "CONVERT(varchar(16), d.[Date], 120)".
        /// </summary>
        private static string Expression(string alias, Column column, bool aggregate)
        {
            // Column names have already passed SafeName, so brackets are enough to quote them.
            var value = alias + ".[" + column.Name + "]";

            var text = column.Type switch
            {
                "datetime" or "datetime2" or "smalldatetime" or "date" => "CONVERT(varchar(16), " + value + ", 120)",
                "float" or "real" => "CAST(" + value + " AS decimal(18, 6))",
                _ => value,
            };

            // Aggregated families group elsewhere, so every non-key column is wrapped in MAX and
            // each group yields one value per column. MAX takes no bit, text, ntext or xml, so a bit
            // goes through tinyint and back, and the text types through nvarchar(max).
            if (aggregate && column.Type == "bit")
                return "CAST(MAX(CAST(" + text + " AS tinyint)) AS bit)";
            // The pattern binds to column.Type alone, so the test reads as aggregate && (Type is
            // text, ntext or xml); without aggregation these columns pass through unchanged.
            if (aggregate && column.Type is "text" or "ntext" or "xml")
                return "MAX(CAST(" + text + " AS nvarchar(max)))";
            return aggregate ? "MAX(" + text + ")" : text;
        }

        /// <summary>
        /// Only floating-point, decimal, numeric and money types count as numeric; int, bigint,
        /// smallint, tinyint and bit do not.
        /// </summary>
        private static bool IsNumeric(string type) =>
            type is "float" or "real" or "decimal" or "numeric" or "money" or "smallmoney";

        /// <summary>
        /// Picks a display label. Every OperationType column gets one fixed label, which fits
        /// because only its BG column is ever exposed. Payments.EndDate gets its own label. Every
        /// other column is looked up in Names by column name alone, whatever its table, and falls
        /// back to the raw name.
        /// </summary>
        private static string Label(string table, string column)
        {
            if (table.Equals("OperationType", StringComparison.OrdinalIgnoreCase))
                return "Име";

            // [EndDate] is used as payment due date on Payments rows only.
            if (table.Equals("Payments", StringComparison.OrdinalIgnoreCase) && column.Equals("EndDate", StringComparison.OrdinalIgnoreCase))
                return "Падеж";

            return Names.TryGetValue(column, out var label) ? label : column;
        }

        /// <summary>
        /// Maps a column name to a display label, shared by all tables. The indexer initializers
        /// combined with a case-insensitive comparer make "UserRealTime" and "UserRealtime" one
        /// key, so the second assignment overwrites the first rather than throwing.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ID"] = "Номер", ["Code"] = "Код", ["Name"] = "Име", ["Name2"] = "Име 2",
            ["Company"] = "Фирма", ["Company2"] = "Фирма 2", ["MOL"] = "МОЛ", ["MOL2"] = "МОЛ 2",
            ["City"] = "Град", ["City2"] = "Град 2", ["Address"] = "Адрес", ["Address2"] = "Адрес 2",
            ["Phone"] = "Телефон", ["Phone2"] = "Телефон 2", ["Fax"] = "Факс", ["eMail"] = "Имейл",
            ["TaxNo"] = "ДДС номер", ["Bulstat"] = "Булстат", ["BankName"] = "Банка", ["BankCode"] = "Банков код",
            ["BankAcct"] = "Сметка", ["BankVATName"] = "Банка по ДДС", ["BankVATCode"] = "Код по ДДС",
            ["BankVATAcct"] = "Сметка по ДДС", ["PriceGroup"] = "Ценова група", ["Discount"] = "Отстъпка",
            ["Type"] = "Тип", ["IsVeryUsed"] = "Често използван", ["Deleted"] = "Изтрит", ["CardNumber"] = "Карта",
            ["Note"] = "Бележка", ["Note1"] = "Бележка 1", ["Note2"] = "Бележка 2",
            ["PaymentDays"] = "Дни за плащане", ["UserID"] = "Потребител", ["UserRealTime"] = "Записано на",
            ["UserRealtime"] = "Записано на", ["GroupID"] = "Група", ["Date"] = "Дата", ["OperType"] = "Вид операция",
            ["Acct"] = "Документ", ["GoodID"] = "Стока", ["PartnerID"] = "Партньор", ["ObjectID"] = "Обект",
            ["OperatorID"] = "Оператор", ["Qtty"] = "Количество", ["Sign"] = "Знак", ["PriceIn"] = "Доставна цена",
            ["PriceOut"] = "Продажна цена", ["Price"] = "Цена", ["VATIn"] = "ДДС покупка",
            ["VATOut"] = "ДДС продажба", ["CurrencyID"] = "Валута", ["CurrencyRate"] = "Курс на реда",
            ["Currency"] = "Валута", ["ExchangeRate"] = "Курс",
            ["Description"] = "Описание", ["Lot"] = "Партида", ["LotID"] = "Партида",
            ["LotOrder"] = "Ред на партида", ["SrcDocID"] = "Изходен документ",
            ["BarCode1"] = "Баркод 1", ["BarCode2"] = "Баркод 2", ["BarCode3"] = "Баркод 3",
            ["Catalog1"] = "Каталожен номер 1", ["Catalog2"] = "Каталожен номер 2", ["Catalog3"] = "Каталожен номер 3",
            ["Measure1"] = "Мярка", ["Measure2"] = "Мярка 2", ["Ratio"] = "Коефициент",
            ["MinQtty"] = "Минимално количество", ["NormalQtty"] = "Нормално количество", ["IsRecipe"] = "Рецепта",
            ["TaxGroup"] = "ДДС група", ["VATValue"] = "ДДС %",
            ["PriceOut1"] = "Цена 1", ["PriceOut2"] = "Цена 2", ["PriceOut3"] = "Цена 3", ["PriceOut4"] = "Цена 4",
            ["PriceOut5"] = "Цена 5", ["PriceOut6"] = "Цена 6", ["PriceOut7"] = "Цена 7", ["PriceOut8"] = "Цена 8",
            ["PriceOut9"] = "Цена 9", ["PriceOut10"] = "Цена 10", ["SerialNo"] = "Сериен номер", ["EndDate"] = "Годно до",
            ["ProductionDate"] = "Произведено на", ["Location"] = "Местоположение", ["InvoiceNumber"] = "Номер на фактура",
            ["InvoiceDate"] = "Дата на фактура", ["DocumentType"] = "Вид документ",
            ["ExternalInvoiceNumber"] = "Външен номер", ["ExternalInvoiceDate"] = "Външна дата",
            ["PaymentType"] = "Начин на плащане", ["Recipient"] = "Получател", ["EGN"] = "ЕГН",
            ["Provider"] = "Доставчик", ["TaxDate"] = "Данъчно събитие", ["Reason"] = "Основание", ["Place"] = "Място",
            ["Mode"] = "Режим", ["TransactionNumber"] = "Транзакция", ["PaymentMethod"] = "Метод",
            ["ReceiptID"] = "Номер на бон", ["ReceiptDate"] = "Дата на бон", ["ReceiptType"] = "Вид бон",
            ["ECRID"] = "Фискално устройство", ["Total"] = "Сума", ["Profit"] = "Сума", ["Desc"] = "Описание",
            ["UserLevel"] = "Ниво", ["Message"] = "Съобщение", ["MessageSource"] = "Източник", ["Key"] = "Ключ",
            ["Value"] = "Стойност", ["Formula"] = "Формула", ["Enabled"] = "Включено", ["Priority"] = "Приоритет",
            ["IsDefault"] = "По подразбиране", ["ControlName"] = "Контрол", ["State"] = "Състояние",
            ["RootOperType"] = "Начална операция", ["RootAcct"] = "Начален номер", ["FromOperType"] = "От вид",
            ["FromAcct"] = "От номер", ["ToOperType"] = "Към вид", ["ToAcct"] = "Към номер", ["Version"] = "Версия",
            ["ProductID"] = "Продукт", ["LastBackup"] = "Последно копие", ["NextAcct"] = "Следващ номер",
            ["Num"] = "Номер", ["Counter"] = "Брояч",
        };

        /// <summary>
        /// Link list for the "lines" family, built around Operations under alias "o". Each join
        /// refers only to aliases introduced earlier, for example "pusr" before "pusrg" and "doc"
        /// before "payt". Goods "g", Partners "p" and Objects "obj" carry no join text, so the
        /// consuming query must provide them. OUTER APPLY with TOP 1 adds at most one related row
        /// per operation and leaves the columns NULL when none exists.
        /// </summary>
        private static IEnumerable<Link> Lines()
        {
            yield return new Link("o", "Operations", "Операция");
            yield return new Link("g", "Goods", "Стока");
            // ABS maps a negative GroupID to the same group row: -7 and 7 both join group 7.
            yield return new Link("gg", "GoodsGroups", "Група стоки", "LEFT JOIN [GoodsGroups] gg ON gg.[ID] = ABS(g.[GroupID])");
            yield return new Link("vat", "VATGroups", "ДДС", "LEFT JOIN [VATGroups] vat ON vat.[ID] = g.[TaxGroup]");
            yield return new Link("p", "Partners", "Партньор");
            yield return new Link("pg", "PartnersGroups", "Група партньори", "LEFT JOIN [PartnersGroups] pg ON pg.[ID] = ABS(p.[GroupID])");
            yield return new Link("pusr", "Users", "Потребител на партньора", "LEFT JOIN [Users] pusr ON pusr.[ID] = p.[UserID]");
            yield return new Link("pusrg", "UsersGroups", "Група на потребителя на партньора", "LEFT JOIN [UsersGroups] pusrg ON pusrg.[ID] = pusr.[GroupID]");
            yield return new Link("obj", "Objects", "Обект");
            yield return new Link("og", "ObjectsGroups", "Група обекти", "LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]");
            yield return new Link("op", "Users", "Оператор", "LEFT JOIN [Users] op ON op.[ID] = o.[OperatorID]");
            yield return new Link("opg", "UsersGroups", "Група оператори", "LEFT JOIN [UsersGroups] opg ON opg.[ID] = op.[GroupID]");
            yield return new Link("usr", "Users", "Потребител", "LEFT JOIN [Users] usr ON usr.[ID] = o.[UserID]");
            yield return new Link("ug", "UsersGroups", "Група потребители", "LEFT JOIN [UsersGroups] ug ON ug.[ID] = usr.[GroupID]");
            yield return new Link("lot", "Lots", "Партида", "LEFT JOIN [Lots] lot ON lot.[ID] = o.[LotID]");
            yield return new Link("cur", "Currencies", "Валута", "LEFT JOIN [Currencies] cur ON cur.[ID] = o.[CurrencyID]");
            yield return new Link("ot", "OperationType", "Вид операция", "LEFT JOIN [OperationType] ot ON ot.[ID] = o.[OperType]");
            // Matches a document with the same Acct whose OperType, reduced by 1000 when it is at
            // least 1000 or else by 100 when it is at least 100, equals the operation's: 1026, 126
            // and 26 all match 26. The newest InvoiceDate wins, with the highest ID breaking ties.
            yield return new Link("doc", "Documents", "Документ",
                """
                OUTER APPLY (
                    SELECT TOP 1 dx.*
                    FROM [Documents] dx
                    WHERE dx.[Acct] = o.[Acct]
                      AND (CASE
                            WHEN dx.[OperType] >= 1000 THEN dx.[OperType] - 1000
                            WHEN dx.[OperType] >= 100 THEN dx.[OperType] - 100
                            ELSE dx.[OperType]
                          END) = o.[OperType]
                    ORDER BY dx.[InvoiceDate] DESC, dx.[ID] DESC
                ) doc
                """);
            yield return new Link("payt", "PaymentTypes", "Начин на плащане", "LEFT JOIN [PaymentTypes] payt ON payt.[ID] = doc.[PaymentType]");
            // Payments here, and the receipts below, match OperType exactly, without the reduction
            // used for documents; the highest ID is taken.
            yield return new Link("pay", "Payments", "Плащане",
                """
                OUTER APPLY (
                    SELECT TOP 1 px.*
                    FROM [Payments] px
                    WHERE px.[Acct] = o.[Acct] AND px.[OperType] = o.[OperType]
                    ORDER BY px.[ID] DESC
                ) pay
                """);
            yield return new Link("paytp", "PaymentTypes", "Тип на плащането", "LEFT JOIN [PaymentTypes] paytp ON paytp.[ID] = pay.[Type]");
            yield return new Link("ecr", "ECRReceipts", "Касов бон",
                """
                OUTER APPLY (
                    SELECT TOP 1 ex.*
                    FROM [ECRReceipts] ex
                    WHERE ex.[Acct] = o.[Acct] AND ex.[OperType] = o.[OperType]
                    ORDER BY ex.[ID] DESC
                ) ecr
                """);
            // Prefers the stock row for the operation's own lot, then the lowest ID. An operation
            // whose lot has no row, or whose LotID is NULL and so never compares equal, still gets
            // a stock row for its object and good.
            yield return new Link("st", "Store", "Наличност",
                """
                OUTER APPLY (
                    SELECT TOP 1 sx.*
                    FROM [Store] sx
                    WHERE sx.[ObjectID] = o.[ObjectID] AND sx.[GoodID] = o.[GoodID]
                    ORDER BY CASE WHEN sx.[LotID] = o.[LotID] THEN 0 ELSE 1 END, sx.[ID]
                ) st
                """);
            // Takes the rate in force on the operation date: the latest history row on or before
            // that date, or the latest row overall when the operation has no date.
            yield return new Link("ch", "CurrenciesHistory", "История на валутата",
                """
                OUTER APPLY (
                    SELECT TOP 1 hx.*
                    FROM [CurrenciesHistory] hx
                    WHERE hx.[CurrencyID] = o.[CurrencyID]
                      AND (o.[Date] IS NULL OR hx.[Date] <= o.[Date])
                    ORDER BY hx.[Date] DESC, hx.[ID] DESC
                ) ch
                """);
            // Takes the newest transformation that starts from this operation's document; the next
            // link takes the newest one that leads to it. Both reuse the inner alias tx, which is
            // scoped to each APPLY.
            yield return new Link("trfrom", "Transformations", "Трансформация от",
                """
                OUTER APPLY (
                    SELECT TOP 1 tx.*
                    FROM [Transformations] tx
                    WHERE tx.[FromOperType] = o.[OperType] AND tx.[FromAcct] = o.[Acct]
                    ORDER BY tx.[ID] DESC
                ) trfrom
                """);
            yield return new Link("trto", "Transformations", "Трансформация към",
                """
                OUTER APPLY (
                    SELECT TOP 1 tx.*
                    FROM [Transformations] tx
                    WHERE tx.[ToOperType] = o.[OperType] AND tx.[ToAcct] = o.[Acct]
                    ORDER BY tx.[ID] DESC
                ) trto
                """);
        }

        /// <summary>
        /// The "documents" family is based on Documents "d" and Operations "o", neither with join
        /// text, and is aggregated, so each group yields one value per column. Payments and
        /// receipts are matched by reducing the document's OperType as in Lines, but here on the
        /// document side: a document of type 1026 finds payments of type 26.
        /// </summary>
        private static IEnumerable<Link> Documents()
        {
            yield return new Link("d", "Documents", "Документ");
            yield return new Link("o", "Operations", "Операция");
            yield return new Link("g", "Goods", "Стока", "LEFT JOIN [Goods] g ON g.[ID] = o.[GoodID]");
            yield return new Link("gg", "GoodsGroups", "Група стоки", "LEFT JOIN [GoodsGroups] gg ON gg.[ID] = ABS(g.[GroupID])");
            yield return new Link("vat", "VATGroups", "ДДС", "LEFT JOIN [VATGroups] vat ON vat.[ID] = g.[TaxGroup]");
            yield return new Link("p", "Partners", "Партньор");
            yield return new Link("pg", "PartnersGroups", "Група партньори", "LEFT JOIN [PartnersGroups] pg ON pg.[ID] = ABS(p.[GroupID])");
            yield return new Link("pusr", "Users", "Потребител на партньора", "LEFT JOIN [Users] pusr ON pusr.[ID] = p.[UserID]");
            yield return new Link("pusrg", "UsersGroups", "Група на потребителя на партньора", "LEFT JOIN [UsersGroups] pusrg ON pusrg.[ID] = pusr.[GroupID]");
            yield return new Link("obj", "Objects", "Обект");
            yield return new Link("og", "ObjectsGroups", "Група обекти", "LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]");
            yield return new Link("op", "Users", "Оператор", "LEFT JOIN [Users] op ON op.[ID] = o.[OperatorID]");
            yield return new Link("opg", "UsersGroups", "Група оператори", "LEFT JOIN [UsersGroups] opg ON opg.[ID] = op.[GroupID]");
            yield return new Link("usr", "Users", "Потребител", "LEFT JOIN [Users] usr ON usr.[ID] = o.[UserID]");
            yield return new Link("ug", "UsersGroups", "Група потребители", "LEFT JOIN [UsersGroups] ug ON ug.[ID] = usr.[GroupID]");
            yield return new Link("lot", "Lots", "Партида", "LEFT JOIN [Lots] lot ON lot.[ID] = o.[LotID]");
            yield return new Link("cur", "Currencies", "Валута", "LEFT JOIN [Currencies] cur ON cur.[ID] = o.[CurrencyID]");
            yield return new Link("ot", "OperationType", "Вид операция", "LEFT JOIN [OperationType] ot ON ot.[ID] = o.[OperType]");
            yield return new Link("payt", "PaymentTypes", "Начин на плащане", "LEFT JOIN [PaymentTypes] payt ON payt.[ID] = d.[PaymentType]");
            yield return new Link("pay", "Payments", "Плащане",
                """
                OUTER APPLY (
                    SELECT TOP 1 px.*
                    FROM [Payments] px
                    WHERE px.[Acct] = d.[Acct]
                      AND px.[OperType] = (CASE
                            WHEN d.[OperType] >= 1000 THEN d.[OperType] - 1000
                            WHEN d.[OperType] >= 100 THEN d.[OperType] - 100
                            ELSE d.[OperType]
                          END)
                    ORDER BY px.[ID] DESC
                ) pay
                """);
            yield return new Link("ecr", "ECRReceipts", "Касов бон",
                """
                OUTER APPLY (
                    SELECT TOP 1 ex.*
                    FROM [ECRReceipts] ex
                    WHERE ex.[Acct] = d.[Acct]
                      AND ex.[OperType] = (CASE
                            WHEN d.[OperType] >= 1000 THEN d.[OperType] - 1000
                            WHEN d.[OperType] >= 100 THEN d.[OperType] - 100
                            ELSE d.[OperType]
                          END)
                    ORDER BY ex.[ID] DESC
                ) ecr
                """);
        }

        /// <summary>
        /// The "payments" family is based on Payments "p", so Partners takes the alias "par". The
        /// partner, Objects "obj" and PaymentTypes "pt" carry no join text. A second PaymentTypes
        /// link, "payt", reaches the payment type through the matched document.
        /// </summary>
        private static IEnumerable<Link> Payments()
        {
            yield return new Link("p", "Payments", "Плащане");
            yield return new Link("par", "Partners", "Партньор");
            yield return new Link("pg", "PartnersGroups", "Група партньори", "LEFT JOIN [PartnersGroups] pg ON pg.[ID] = ABS(par.[GroupID])");
            yield return new Link("pusr", "Users", "Потребител на партньора", "LEFT JOIN [Users] pusr ON pusr.[ID] = par.[UserID]");
            yield return new Link("pusrg", "UsersGroups", "Група на потребителя на партньора", "LEFT JOIN [UsersGroups] pusrg ON pusrg.[ID] = pusr.[GroupID]");
            yield return new Link("obj", "Objects", "Обект");
            yield return new Link("og", "ObjectsGroups", "Група обекти", "LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]");
            yield return new Link("pt", "PaymentTypes", "Начин на плащане");
            yield return new Link("usr", "Users", "Потребител", "LEFT JOIN [Users] usr ON usr.[ID] = p.[UserID]");
            yield return new Link("ug", "UsersGroups", "Група потребители", "LEFT JOIN [UsersGroups] ug ON ug.[ID] = usr.[GroupID]");
            yield return new Link("ot", "OperationType", "Вид операция", "LEFT JOIN [OperationType] ot ON ot.[ID] = p.[OperType]");
            yield return new Link("doc", "Documents", "Документ",
                """
                OUTER APPLY (
                    SELECT TOP 1 dx.*
                    FROM [Documents] dx
                    WHERE dx.[Acct] = p.[Acct]
                      AND (CASE
                            WHEN dx.[OperType] >= 1000 THEN dx.[OperType] - 1000
                            WHEN dx.[OperType] >= 100 THEN dx.[OperType] - 100
                            ELSE dx.[OperType]
                          END) = p.[OperType]
                    ORDER BY dx.[InvoiceDate] DESC, dx.[ID] DESC
                ) doc
                """);
            yield return new Link("ecr", "ECRReceipts", "Касов бон",
                """
                OUTER APPLY (
                    SELECT TOP 1 ex.*
                    FROM [ECRReceipts] ex
                    WHERE ex.[Acct] = p.[Acct] AND ex.[OperType] = p.[OperType]
                    ORDER BY ex.[ID] DESC
                ) ecr
                """);
            yield return new Link("payt", "PaymentTypes", "Тип на фактурата", "LEFT JOIN [PaymentTypes] payt ON payt.[ID] = doc.[PaymentType]");
            // Takes the first operation of the same document, by lowest ID, that has a positive
            // GoodID; ISNULL turns a NULL GoodID into 0, so such rows are skipped. The goods, lot
            // and operator links below depend on this row and stay NULL when it is absent.
            yield return new Link("o", "Operations", "Операция",
                """
                OUTER APPLY (
                    SELECT TOP 1 ox.*
                    FROM [Operations] ox
                    WHERE ox.[Acct] = p.[Acct]
                      AND ox.[OperType] = p.[OperType]
                      AND ISNULL(ox.[GoodID], 0) > 0
                    ORDER BY ox.[ID]
                ) o
                """);
            yield return new Link("g", "Goods", "Стока", "LEFT JOIN [Goods] g ON g.[ID] = o.[GoodID]");
            yield return new Link("gg", "GoodsGroups", "Група стоки", "LEFT JOIN [GoodsGroups] gg ON gg.[ID] = ABS(g.[GroupID])");
            yield return new Link("vat", "VATGroups", "ДДС", "LEFT JOIN [VATGroups] vat ON vat.[ID] = g.[TaxGroup]");
            yield return new Link("lot", "Lots", "Партида", "LEFT JOIN [Lots] lot ON lot.[ID] = o.[LotID]");
            yield return new Link("op", "Users", "Оператор", "LEFT JOIN [Users] op ON op.[ID] = o.[OperatorID]");
        }

        /// <summary>
        /// The "stock" family is aggregated like "documents" and built on Store "s", with Goods and
        /// Objects provided by the query. Its Store Price key, "src.s.Price", is one of the keys
        /// IsCostKey hides.
        /// </summary>
        private static IEnumerable<Link> Stock()
        {
            yield return new Link("s", "Store", "Наличност");
            yield return new Link("g", "Goods", "Стока");
            yield return new Link("gg", "GoodsGroups", "Група стоки", "LEFT JOIN [GoodsGroups] gg ON gg.[ID] = ABS(g.[GroupID])");
            yield return new Link("vat", "VATGroups", "ДДС", "LEFT JOIN [VATGroups] vat ON vat.[ID] = g.[TaxGroup]");
            yield return new Link("obj", "Objects", "Обект");
            yield return new Link("og", "ObjectsGroups", "Група обекти", "LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]");
            yield return new Link("lot", "Lots", "Партида", "LEFT JOIN [Lots] lot ON lot.[ID] = s.[LotID]");
        }

        /// <summary>
        /// Partners with their group, the partner's user and that user's group, each reached by a
        /// LEFT JOIN.
        /// </summary>
        private static IEnumerable<Link> Partners()
        {
            yield return new Link("p", "Partners", "Партньор");
            yield return new Link("pg", "PartnersGroups", "Група партньори", "LEFT JOIN [PartnersGroups] pg ON pg.[ID] = ABS(p.[GroupID])");
            yield return new Link("pusr", "Users", "Потребител на партньора", "LEFT JOIN [Users] pusr ON pusr.[ID] = p.[UserID]");
            yield return new Link("pusrg", "UsersGroups", "Група на потребителя на партньора", "LEFT JOIN [UsersGroups] pusrg ON pusrg.[ID] = pusr.[GroupID]");
        }

        /// <summary>
        /// Goods with their group, matched through ABS(GroupID), and their VAT group.
        /// </summary>
        private static IEnumerable<Link> Goods()
        {
            yield return new Link("g", "Goods", "Стока");
            yield return new Link("gg", "GoodsGroups", "Група стоки", "LEFT JOIN [GoodsGroups] gg ON gg.[ID] = ABS(g.[GroupID])");
            yield return new Link("vat", "VATGroups", "ДДС", "LEFT JOIN [VATGroups] vat ON vat.[ID] = g.[TaxGroup]");
        }

        /// <summary>
        /// Users under alias "u", which the query must provide, with their group.
        /// </summary>
        private static IEnumerable<Link> Operators()
        {
            yield return new Link("u", "Users", "Потребител");
            yield return new Link("ug", "UsersGroups", "Група потребители", "LEFT JOIN [UsersGroups] ug ON ug.[ID] = u.[GroupID]");
        }

        /// <summary>
        /// Objects with their group.
        /// </summary>
        private static IEnumerable<Link> Objects()
        {
            yield return new Link("obj", "Objects", "Обект");
            yield return new Link("og", "ObjectsGroups", "Група обекти", "LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]");
        }

        /// <summary>
        /// Currencies with their newest history row regardless of date, whereas the lines family
        /// picks the row by operation date.
        /// </summary>
        private static IEnumerable<Link> Currencies()
        {
            yield return new Link("c", "Currencies", "Валута");
            yield return new Link("ch", "CurrenciesHistory", "История на валутата",
                """
                OUTER APPLY (
                    SELECT TOP 1 hx.*
                    FROM [CurrenciesHistory] hx
                    WHERE hx.[CurrencyID] = c.[ID]
                    ORDER BY hx.[Date] DESC, hx.[ID] DESC
                ) ch
                """);
        }

        /// <summary>
        /// Transformations with the user "u" provided by the query, and three OperationType joins
        /// for the root, source and target types. Each of these joins exposes only BG, under a
        /// group of its own.
        /// </summary>
        private static IEnumerable<Link> Transformations()
        {
            yield return new Link("t", "Transformations", "Трансформация");
            yield return new Link("u", "Users", "Потребител");
            yield return new Link("ug", "UsersGroups", "Група потребители", "LEFT JOIN [UsersGroups] ug ON ug.[ID] = u.[GroupID]");
            yield return new Link("otroot", "OperationType", "Начална операция", "LEFT JOIN [OperationType] otroot ON otroot.[ID] = t.[RootOperType]");
            yield return new Link("otfrom", "OperationType", "От операция", "LEFT JOIN [OperationType] otfrom ON otfrom.[ID] = t.[FromOperType]");
            yield return new Link("otto", "OperationType", "Към операция", "LEFT JOIN [OperationType] otto ON otto.[ID] = t.[ToOperType]");
        }

        /// <summary>
        /// One table in a family: the SQL alias its columns use, the catalogue table name checked
        /// by Has, the group shown with each of its fields, and optional join text appended
        /// verbatim.
        /// </summary>
        private sealed class Link
        {
            /// <summary>
            /// When join is omitted, the table's columns are selected but no clause is added for
            /// it.
            /// </summary>
            public Link(string alias, string table, string group, string join = "")
            {
                Alias = alias;
                Table = table;
                Group = group;
                Join = join;
            }

            public string Alias { get; }
            public string Table { get; }
            public string Group { get; }
            public string Join { get; }
        }

        /// <summary>
        /// A catalogue column as LoadAsync read it: the name and its DATA_TYPE, for example
        /// ("Price", "float").
        /// </summary>
        private readonly record struct Column(string Name, string Type);

        /// <param name="Label">The display label of the column, as the reports show it.</param>
        public readonly record struct TableColumn(string Name, string Type, string Label, bool Numeric);
    }
}
