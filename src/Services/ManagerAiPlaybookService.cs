/*
 * Builds the playbook sent to manager AI assistants: a structured object with the channel's
 * permissions and a report catalog, plus a prompt text that restates the same rules in Bulgarian.
 * Build fetches the allowed OperTypes and readable tables for the channel from
 * ChannelPermissionService once and hands both to BuildPromptText, so the object fields and the
 * prompt agree. ReportCatalog and most of the prompt are fixed text naming the same endpoints, so
 * changing an endpoint means editing both places. Nothing is cached, and every call rebuilds the
 * object.
 */
namespace MobileDeviceManager.Services;

/// <summary>
/// Мануфактурен playbook — кратки, доверени инструкции за мениджърите,
/// изпращани с register/status. AI асистентите използват това вместо да
/// „гадаят“ от схемата (колони като Name/Barcode в Partners, загуба от OperType).
/// При поведенчески проблем — инкрементирам version и добавям ред тук.
/// </summary>
public static class ManagerAiPlaybookService
{
    /// <summary>
    /// Reported both in the version field and in the prompt header line, so one change updates
    /// both.
    /// </summary>
    public const int Version = 6;

    public static object Build(string? channel)
    {
        // A null channel becomes "", and that empty string is what the permission lookups and the
        // channel field receive.
        var ch = channel ?? "";
        // Both lookups use the same channel string, and their results feed the object and the
        // prompt text alike.
        var operTypes = ChannelPermissionService.GetAllowedOperTypes(ch);
        var tables = ChannelPermissionService.GetReadableColumnsByTable(ch);
        var promptText = BuildPromptText(ch, operTypes, tables);

        // Currency is fixed to EUR and € for every channel, matching the prompt line that forbids
        // leva.
        return new
        {
            version = Version,
            channel = ch,
            currency = "EUR",
            currency_sign = "€",
            allowed_oper_types = operTypes,
            readable_columns = tables.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
            report_catalog = ReportCatalog(),
            prompt_text = promptText,
        };
    }

    /// <summary>
    /// Returns a fresh array on each call, holding nine anonymous objects of differing shape, hence
    /// object[]. All nine carry id and tool, and use_when, columns and note are left out where an
    /// entry has none.
    /// </summary>
    private static object[] ReportCatalog() => new object[]
    {
        new
        {
            // The prompt's endpoint list calls this one "tool work_hours", so renaming the id
            // means updating that line as well.
            id = "work_hours",
            tool = "GET /api/manager/ai/work-hours?date=",
            use_when = "date=ДД.ММ.ГГГГ|YYYY-MM-DD; object_id? — работно време по потребител за деня",
            columns = new[] { "user_id", "user_code", "user_name", "work_start", "work_end", "minutes", "op_rows" },
            note = "work_start=MIN(UserRealTime), work_end=MAX(UserRealTime). Не ползвай sales_lines за присъствие.",
        },
        new
        {
            id = "open_debts",
            tool = "GET /api/proxy/offline/open-debts?object_id=",
            use_when = "object_id задължителен (конкретен склад)",
            columns = new[] { "partner_id", "operation_type", "document_number", "open_amount", "date", "end_date" },
            note = "НЯМА partner_name — името е Partners.Company по partner_id (/api/proxy/partners).",
        },
        new
        {
            id = "sales_meta",
            tool = "GET /api/proxy/sales/meta",
            use_when = "kind=deliveries|sales|storno|reclamation|credit; object_id; date_from/date_to (Date, inclusive) ИЛИ user_real_time_from/to",
            columns = new[] { "operation_type", "document_number", "partner_id", "partner_name", "user_real_time", "document_total", "open_amount", "invoice_number" },
            note = "Само заглавки на документи — БЕЗ редове стоки/мярка/к-во.",
        },
        new
        {
            id = "operations_lines",
            tool = "GET /api/proxy/operations",
            use_when = "operation_type, object_id, user_real_time_from/to, document_number, page_size",
            columns = new[] { "document_number", "date", "item_code", "item_name", "partner_name", "qtty", "measure1", "price_out", "price_in", "lot", "end_date" },
            note = "Редове продажби/доставки със стока и мярка. За продажби OperType 2 и 16.",
        },
        new
        {
            id = "recapitulation",
            tool = "GET /api/proxy/reports/recapitulation",
            use_when = "object_id?, date_from/date_to (Date, inclusive) ИЛИ user_real_time_from/to",
            columns = new[] { "sales_count/sum", "deliveries_*", "storno_*", "credit_notes_*", "income_sum", "expense_sum", "cash_on_hand", "stock_value" },
        },
        new
        {
            id = "stock",
            tool = "GET /api/proxy/reports/stock?object_id=&only_positive=1&search=",
            columns = new[] { "good_id", "code", "name", "quantity", "measure", "stock_value" },
        },
        new
        {
            id = "settlements",
            tool = "GET /api/proxy/payments/settlements-report",
            use_when = "object_id?, user_real_time_from/to, direction, payment_method",
            columns = new[] { "id", "operation_type", "document_number", "partner_id", "amount", "payment_type_name", "payment_method", "user_real_time" },
        },
        new
        {
            id = "partners",
            tool = "GET /api/proxy/partners?page_size=&name=",
            columns = new[] { "id", "company", "company2", "bulstat", "taxNo", "city", "phone", "email" },
        },
        new
        {
            id = "custom_reports",
            tool = "POST /api/manager/channel/custom-report",
            use_when = "report_id + params; template_AccountigDoc → дневници (opertype + fdatata_from/to, obekt=Не)",
            note = "Пълен list само при нужда. Предпочитай известни report_id.",
        },
    };

    /// <summary>
    /// Assembles the prompt as fixed sections in order: header, code versus ID, OperType legend,
    /// key tables, date rules, endpoint guide, channel API, and then the readable table names if
    /// there are any. Only the header, the allowed OperType line and the table list depend on the
    /// arguments.
    /// </summary>
    private static string BuildPromptText(
        string channel,
        int[] operTypes,
        Dictionary<string, List<string>> tables)
    {
        // The initial capacity of 8000 characters is only a sizing hint for the fixed text, and
        // the builder grows if the content is longer.
        var sb = new System.Text.StringBuilder(8000);

        sb.AppendLine("═══ PLAYBOOK ОТ МЕНИДЖЪРА (доверено знание за Telbebex) ═══");
        // Echoes version and channel, so the text alone shows which playbook and channel it was
        // built for.
        sb.AppendLine($"version={Version}; channel={channel}");
        sb.AppendLine("Валута: евро (€). Никога лева/лв.");
        sb.AppendLine();

        // Warns that a user's "code" means the Code column and not the primary key ID, with a SQL
        // example for goods.
        sb.AppendLine("КОД ≠ ID — критично:");
        sb.AppendLine("  Потребителят казва „код“ → колона Code (низ/номер в UI), НЕ първичният ключ ID.");
        sb.AppendLine("  Стока: Goods.Code | Партньор: Partners.Code | Обект: Objects.Code | Потребител: Users.Code");
        sb.AppendLine("  SQL пример: WHERE g.Code = N'124'   — грешно е WHERE g.ID = 124 освен ако искат ID.");
        sb.AppendLine("  API: item_code / q по код; good_id/partner_id/object_id са вътрешни ID след резолване.");
        sb.AppendLine();

        // The OperType numbers and meanings here are static text, independent of the channel's
        // permissions printed on the line after.
        sb.AppendLine("OperType (Telbebex Operations.OperType) — често срещани:");
        sb.AppendLine("  1=Доставка, 2=Продажба, 16=Продажба(алт), 19=Заявка за трансфер,");
        sb.AppendLine("  26=Дебитно, 27=Кредитно, 34=Сторно, 35=Рекламация,");
        sb.AppendLine("  11/12/13/14=складови, 71/72=поръчки/трансформ.");
        // An empty array prints a pointer to capabilities instead of a blank list; otherwise, for
        // example, [2, 16, 34] prints "2, 16, 34".
        sb.AppendLine($"Позволени OperType за този канал: {(operTypes.Length == 0 ? "(виж capabilities)" : string.Join(", ", operTypes))}");
        sb.AppendLine();

        sb.AppendLine("Ключови таблици Telbebex:");
        sb.AppendLine("  Operations — редове документи (Acct=№ док, OperType, ObjectID, PartnerID, GoodID, Qtty, PriceIn/Out, Date, UserRealTime, Lot…)");
        sb.AppendLine("  Partners — ID (вътр.), Code (код), Company, Company2, Bulstat…");
        sb.AppendLine("  Goods — ID (вътр.), Code (код на стока), Name, Measure1…");
        sb.AppendLine("  Objects — ID (вътр.), Code (код на обект), Name");
        sb.AppendLine("  Users — ID (вътр.), Code (код на потребител), Name");
        sb.AppendLine("  Payments — плащания и открити задължения (PartnerID, Acct, OpenAmount/суми, EndDate=падеж)");
        sb.AppendLine("  Store — наличности по обект/стока/партида");
        sb.AppendLine();

        // Date filters on Date count whole days inclusively, whereas user_real_time_to, and
        // date_to used with URT filters, are exclusive upper bounds.
        sb.AppendLine("Правила за дати:");
        sb.AppendLine("  Български формат ДД.ММ.ГГГГ (01.07.2026 = 1 юли 2026, НЕ януари). Tools приемат ДД.ММ.ГГГГ или YYYY-MM-DD.");
        sb.AppendLine("  За „Справка продажби“ / месечни сравнения ползвай Operations.Date (включителни дни).");
        sb.AppendLine("  user_real_time_to / date_to при URT филтри са ИЗКЛЮЧИТЕЛНИ (<) — друго поле (запис).");
        sb.AppendLine("  „Днес“ по Date: from=днес, to=днес включително.");
        sb.AppendLine("  Работно време / присъствие: GET /api/manager/ai/work-hours?date=ДД.ММ.ГГГГ (MIN/MAX UserRealTime по потребител).");
        sb.AppendLine();

        // The numbered endpoint guide, 0 to 8, mirrors ReportCatalog where both list an endpoint.
        // Open debts carry no names and must be joined to partners by partner_id.
        sb.AppendLine("СПРАВКИ (proxy) — ползвай правилния endpoint:");
        sb.AppendLine("0) Работно време: GET /api/manager/ai/work-hours?date= — tool work_hours.");
        sb.AppendLine("1) Неплатени задължения: GET /api/proxy/offline/open-debts?object_id=");
        sb.AppendLine("   Колони: partner_id, operation_type, document_number, open_amount, date, end_date.");
        sb.AppendLine("   БЕЗ име на клиент в отговора — вземи Company от GET /api/proxy/partners по partner_id.");
        sb.AppendLine("   НЕ ползвай sales/meta или operations за салдо.");
        sb.AppendLine("2) Заглавки документи: GET /api/proxy/sales/meta?kind=deliveries|sales|storno|reclamation|credit");
        sb.AppendLine("   + object_id&user_real_time_from&user_real_time_to — партньор, сума, open_amount; БЕЗ редове стоки.");
        sb.AppendLine("3) Редове стоки / справка продажби: GET /api/proxy/operations?operation_type=2");
        sb.AppendLine("   За период като Telbebex ползвай date_from & date_to по колона Date (включителни дни).");
        sb.AppendLine("   user_real_time_* е друго поле (кога е записан редът) — не го бъркай с „Дата“ в справката.");
        sb.AppendLine("   Колони: item_code, item_name, partner_name, qtty, measure1, price_out, value=qtty*price.");
        sb.AppendLine("4) Рекапитулация: GET /api/proxy/reports/recapitulation — обороти, каса, наличност.");
        sb.AppendLine("5) Наличност: GET /api/proxy/reports/stock?object_id=&only_positive=1");
        sb.AppendLine("6) Разплащания: GET /api/proxy/payments/settlements-report");
        sb.AppendLine("7) Партньори: GET /api/proxy/partners?page_size=50000&name=");
        sb.AppendLine("8) Стоки: GET /api/manager/goods?q=  или proxy items.");
        sb.AppendLine();

        // The query endpoint is described as read-only SELECT behind an allowlist and TOP, and
        // custom reports are requested by report_id.
        sb.AppendLine("Manager channel API: register, status, capabilities, playbook,");
        sb.AppendLine("  POST /api/manager/channel/query — READ-ONLY SELECT (allowlist + TOP).");
        sb.AppendLine("  POST /api/manager/channel/custom-report — XML Spravki\\Custom по report_id.");
        sb.AppendLine("  Важни id: template_AccountigDoc (дневници покупки/продажби; params.opertype=");
        sb.AppendLine("    „Дневник на Покупките“|„Дневник на Продажбите“; fdatata_from/to; obekt=Не),");
        sb.AppendLine("    templateGoodsWithoutOperations, UnsoldTypicalGoodsForPeriod, template_UnpaidDoc.");
        sb.AppendLine("  Не викай пълен каталог custom-reports освен при нужда от непознат id.");
        // Tells the assistant to narrow the request on HTTP 403 rather than work around it.
        sb.AppendLine("При 403 — намали обхвата; не заобикаляй.");
        sb.AppendLine();

        // Only table names are listed, sorted case-insensitively, and the column lists stay in the
        // object's readable_columns field. An empty map adds no section.
        if (tables.Count > 0)
        {
            sb.AppendLine("Таблици с право ЧЕТЕНЕ (R) — само имена (колоните са в capabilities):");
            sb.AppendLine("  " + string.Join(", ", tables.Keys.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)));
        }

        // TrimEnd drops the trailing line breaks left by the last AppendLine calls.
        return sb.ToString().TrimEnd();
    }
}
