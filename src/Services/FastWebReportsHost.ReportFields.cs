/*
 * Builds the fixed catalogues of optional report columns for each kind of source data: operation
 * lines, documents, payments, stock, partners, goods, operators, objects and transformations. Each
 * catalogue is an array of ReportField entries made through F, and each entry pairs a dotted key
 * with Bulgarian captions, a SQL Server expression over a table alias, and a numeric flag.
 * PartnerColumns, GoodExtra and ObjectExtra build shared blocks that are appended to the
 * per-source lists, so one key can appear in several catalogues with a different alias behind it.
 * Every method builds a new array on each call and shares no state. Throughout, numeric is true
 * exactly where the expression is a CAST to int or decimal, and dates become text through CONVERT
 * style 104 (dd.mm.yyyy, which fills varchar(10) exactly).
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace MobileDeviceManager.Services;

public sealed partial class FastWebReportsHost
{
    /// <summary>
    /// Returns the 28 partner columns, reading the partner table through the caller's alias so the
    /// same block serves queries where the partner sits under p or under par. The two group columns
    /// at the end are hard-wired to alias pg whatever alias is passed, so any query using this
    /// block must also expose the partner group as pg.
    /// </summary>
    private static ReportField[] PartnerColumns(string alias)
    {
        // The explicit size 28 must equal the number of initialisers or the code does not compile,
        // so adding a column means raising this number too.
        return new ReportField[28]
        {
            F("src.partner.code", "Код", "Партньор", alias + ".[Code]", numeric: false),
            F("src.partner.company2", "Име 2", "Партньор", alias + ".[Company2]", numeric: false),
            F("src.partner.mol", "МОЛ", "Партньор", alias + ".[MOL]", numeric: false),
            F("src.partner.mol2", "МОЛ 2", "Партньор", alias + ".[MOL2]", numeric: false),
            F("src.partner.city", "Град", "Партньор", alias + ".[City]", numeric: false),
            F("src.partner.city2", "Град 2", "Партньор", alias + ".[City2]", numeric: false),
            F("src.partner.address", "Адрес", "Партньор", alias + ".[Address]", numeric: false),
            F("src.partner.address2", "Адрес 2", "Партньор", alias + ".[Address2]", numeric: false),
            F("src.partner.phone", "Телефон", "Партньор", alias + ".[Phone]", numeric: false),
            F("src.partner.phone2", "Телефон 2", "Партньор", alias + ".[Phone2]", numeric: false),
            F("src.partner.fax", "Факс", "Партньор", alias + ".[Fax]", numeric: false),
            F("src.partner.email", "Имейл", "Партньор", alias + ".[eMail]", numeric: false),
            F("src.partner.taxno", "ДДС номер", "Партньор", alias + ".[TaxNo]", numeric: false),
            F("src.partner.bulstat", "Булстат", "Партньор", alias + ".[Bulstat]", numeric: false),
            F("src.partner.bank", "Банка", "Партньор", alias + ".[BankName]", numeric: false),
            F("src.partner.bankcode", "Банков код", "Партньор", alias + ".[BankCode]", numeric: false),
            F("src.partner.bankacct", "Сметка", "Партньор", alias + ".[BankAcct]", numeric: false),
            F("src.partner.bankvat", "Банка по ДДС", "Партньор", alias + ".[BankVATName]", numeric: false),
            F("src.partner.bankvatcode", "Код по ДДС", "Партньор", alias + ".[BankVATCode]", numeric: false),
            F("src.partner.bankvatacct", "Сметка по ДДС", "Партньор", alias + ".[BankVATAcct]", numeric: false),
            F("src.partner.pricegroup", "Ценова група", "Партньор", "CAST(" + alias + ".[PriceGroup] AS int)", numeric: true),
            F("src.partner.discount", "Отстъпка %", "Партньор", "CAST(" + alias + ".[Discount] AS decimal(18, 2))", numeric: true),
            F("src.partner.card", "Карта", "Партньор", alias + ".[CardNumber]", numeric: false),
            F("src.partner.note1", "Бележка 1", "Партньор", alias + ".[Note1]", numeric: false),
            F("src.partner.note2", "Бележка 2", "Партньор", alias + ".[Note2]", numeric: false),
            F("src.partner.days", "Дни за плащане", "Партньор", "CAST(" + alias + ".[PaymentDays] AS int)", numeric: true),
            F("src.partner.group", "Група", "Партньор", "pg.[Name]", numeric: false),
            F("src.partner.groupcode", "Код на група", "Партньор", "pg.[Code]", numeric: false)
        };
    }

    /// <summary>
    /// Returns the goods columns over alias g, with gg for the goods group and vat for the VAT
    /// group. With measure false the result has 27 entries: 17 fixed ones and ten sale prices. With
    /// measure true a Measure1 column is added, giving 28.
    /// </summary>
    private static ReportField[] GoodExtra(bool measure)
    {
        List<ReportField> list = new List<ReportField>
        {
            F("src.good.name2", "Име 2", "Стока", "g.[Name2]", numeric: false),
            F("src.good.barcode1", "Баркод 1", "Стока", "g.[BarCode1]", numeric: false),
            F("src.good.barcode2", "Баркод 2", "Стока", "g.[BarCode2]", numeric: false),
            F("src.good.barcode3", "Баркод 3", "Стока", "g.[BarCode3]", numeric: false),
            F("src.good.catalog1", "Каталожен номер 1", "Стока", "g.[Catalog1]", numeric: false),
            F("src.good.catalog2", "Каталожен номер 2", "Стока", "g.[Catalog2]", numeric: false),
            F("src.good.catalog3", "Каталожен номер 3", "Стока", "g.[Catalog3]", numeric: false),
            F("src.good.description", "Описание", "Стока", "g.[Description]", numeric: false),
            F("src.good.measure2", "Мярка 2", "Стока", "g.[Measure2]", numeric: false),
            F("src.good.ratio", "Коефициент", "Стока", "CAST(g.[Ratio] AS decimal(18, 3))", numeric: true),
            F("src.good.pricein", "Доставна от картата", "Стока", "CAST(g.[PriceIn] AS decimal(18, 2))", numeric: true),
            F("src.good.min", "Минимално количество", "Стока", "CAST(g.[MinQtty] AS decimal(18, 3))", numeric: true),
            F("src.good.normal", "Нормално количество", "Стока", "CAST(g.[NormalQtty] AS decimal(18, 3))", numeric: true),
            F("src.good.group", "Група", "Стока", "gg.[Name]", numeric: false),
            F("src.good.groupcode", "Код на група", "Стока", "gg.[Code]", numeric: false),
            F("src.good.vatcode", "ДДС група", "Стока", "vat.[Code]", numeric: false),
            F("src.good.vat", "ДДС %", "Стока", "CAST(vat.[VATValue] AS decimal(18, 2))", numeric: true)
        };
        if (measure)
        {
            // Index 4 places Мярка right after the third barcode and before the first catalogue
            // number, well ahead of Мярка 2. It must run before the price loop so the position is
            // counted against the fixed entries only.
            list.Insert(4, F("src.good.measure", "Мярка", "Стока", "g.[Measure1]", numeric: false));
        }
        // Appends src.good.price1 to src.good.price10, each reading PriceOut1 to PriceOut10 as
        // decimal(18, 2). For example, i = 3 gives key src.good.price3, caption Цена 3 and
        // CAST(g.[PriceOut3] AS decimal(18, 2)).
        for (int i = 1; i <= 10; i++)
        {
            list.Add(F($"src.good.price{i}", $"Цена {i}", "Стока", $"CAST(g.[PriceOut{i}] AS decimal(18, 2))", numeric: true));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns four object columns over the caller's alias. The object group columns use the fixed
    /// alias og, independent of the alias argument.
    /// </summary>
    private static ReportField[] ObjectExtra(string alias)
    {
        // The explicit array size must match the initialiser count, as in PartnerColumns.
        return new ReportField[4]
        {
            F("src.object.code", "Код", "Обект", alias + ".[Code]", numeric: false),
            F("src.object.pricegroup", "Ценова група", "Обект", "CAST(" + alias + ".[PriceGroup] AS int)", numeric: true),
            F("src.object.group", "Група", "Обект", "og.[Name]", numeric: false),
            F("src.object.groupcode", "Код на група", "Обект", "og.[Code]", numeric: false)
        };
    }

    /// <summary>
    /// Builds the column catalogue for operation lines. It has 33 own entries over o (the
    /// operation), cur, op, usr with ug, lot, and doc with payt. These are followed by 28 goods, 28
    /// partner and 4 object columns, 93 in all. Each key appears once in the result, because the
    /// shared blocks use their own src.good, src.partner and src.object prefixes.
    /// </summary>
    private static ReportField[] LineFields()
    {
        List<ReportField> list = new List<ReportField>
        {
            F("src.op.note", "Бележка", "Операция", "o.[Note]", numeric: false),
            F("src.op.discount", "Отстъпка %", "Операция", "CAST(o.[Discount] AS decimal(18, 2))", numeric: true),
            F("src.op.pricein", "Доставна на реда", "Операция", "CAST(o.[PriceIn] AS decimal(18, 2))", numeric: true),
            F("src.op.priceout", "Продажна на реда", "Операция", "CAST(o.[PriceOut] AS decimal(18, 2))", numeric: true),
            F("src.op.vatin", "ДДС покупка", "Операция", "CAST(o.[VATIn] AS decimal(18, 2))", numeric: true),
            F("src.op.vatout", "ДДС продажба", "Операция", "CAST(o.[VATOut] AS decimal(18, 2))", numeric: true),
            F("src.op.sign", "Знак", "Операция", "CAST(o.[Sign] AS int)", numeric: true),
            F("src.op.lot", "Партида", "Операция", "o.[Lot]", numeric: false),
            F("src.op.currency", "Валута", "Операция", "cur.[Currency]", numeric: false),
            F("src.op.rate", "Курс", "Операция", "CAST(o.[CurrencyRate] AS decimal(18, 6))", numeric: true),
            F("src.op.written", "Записана на", "Операция", WhenText("o.[UserRealTime]"), numeric: false),
            F("src.op.srcdoc", "Изходен документ", "Операция", "o.[SrcDocID]", numeric: false),
            F("src.operator.code", "Код", "Оператор", "op.[Code]", numeric: false),
            F("src.operator.name", "Име", "Оператор", "op.[Name]", numeric: false),
            F("src.user.code", "Код", "Потребител", "usr.[Code]", numeric: false),
            F("src.user.name", "Име", "Потребител", "usr.[Name]", numeric: false),
            F("src.user.group", "Група", "Потребител", "ug.[Name]", numeric: false),
            F("src.lot.serial", "Сериен номер", "Партида", "lot.[SerialNo]", numeric: false),
            F("src.lot.end", "Годно до", "Партида", "CONVERT(varchar(10), lot.[EndDate], 104)", numeric: false),
            F("src.lot.made", "Произведено на", "Партида", "CONVERT(varchar(10), lot.[ProductionDate], 104)", numeric: false),
            F("src.lot.place", "Място", "Партида", "lot.[Location]", numeric: false),
            F("src.doc.number", "Номер", "Документ", "doc.[InvoiceNumber]", numeric: false),
            F("src.doc.date", "Дата", "Документ", "CONVERT(varchar(10), doc.[InvoiceDate], 104)", numeric: false),
            F("src.doc.external", "Външен номер", "Документ", "doc.[ExternalInvoiceNumber]", numeric: false),
            F("src.doc.externaldate", "Външна дата", "Документ", "CONVERT(varchar(10), doc.[ExternalInvoiceDate], 104)", numeric: false),
            F("src.doc.recipient", "Получател", "Документ", "doc.[Recipient]", numeric: false),
            F("src.doc.egn", "ЕГН", "Документ", "doc.[EGN]", numeric: false),
            F("src.doc.provider", "Доставчик", "Документ", "doc.[Provider]", numeric: false),
            F("src.doc.reason", "Основание", "Документ", "doc.[Reason]", numeric: false),
            F("src.doc.taxdate", "Данъчно събитие", "Документ", "CONVERT(varchar(10), doc.[TaxDate], 104)", numeric: false),
            F("src.doc.description", "Описание", "Документ", "doc.[Description]", numeric: false),
            F("src.doc.place", "Място", "Документ", "doc.[Place]", numeric: false),
            F("src.doc.paytype", "Начин на плащане", "Документ", "payt.[Name]", numeric: false)
        };
        // The goods here include Мярка, unlike the stock and goods-report catalogues, which call
        // GoodExtra with measure false.
        list.AddRange(GoodExtra(measure: true));
        // The partner block uses alias p here; PaymentFields passes par instead, because p already
        // names the payment table there.
        list.AddRange(PartnerColumns("p"));
        list.AddRange(ObjectExtra("obj"));
        return list.ToArray();
    }

    /// <summary>
    /// Builds the document catalogue: ten src.doc keys read from alias d rather than the doc alias
    /// used in LineFields, then 28 partner and 4 object columns, 42 entries in all. Unlike
    /// LineFields, it offers no src.doc.number or src.doc.date.
    /// </summary>
    private static ReportField[] DocumentFields()
    {
        List<ReportField> list = new List<ReportField>
        {
            F("src.doc.external", "Външен номер", "Документ", "d.[ExternalInvoiceNumber]", numeric: false),
            F("src.doc.externaldate", "Външна дата", "Документ", "CONVERT(varchar(10), d.[ExternalInvoiceDate], 104)", numeric: false),
            F("src.doc.recipient", "Получател", "Документ", "d.[Recipient]", numeric: false),
            F("src.doc.egn", "ЕГН", "Документ", "d.[EGN]", numeric: false),
            F("src.doc.provider", "Доставчик", "Документ", "d.[Provider]", numeric: false),
            F("src.doc.reason", "Основание", "Документ", "d.[Reason]", numeric: false),
            F("src.doc.taxdate", "Данъчно събитие", "Документ", "CONVERT(varchar(10), d.[TaxDate], 104)", numeric: false),
            F("src.doc.description", "Описание", "Документ", "d.[Description]", numeric: false),
            F("src.doc.place", "Място", "Документ", "d.[Place]", numeric: false),
            F("src.doc.paytype", "Начин на плащане", "Документ", "payt.[Name]", numeric: false)
        };
        list.AddRange(PartnerColumns("p"));
        list.AddRange(ObjectExtra("obj"));
        return list.ToArray();
    }

    /// <summary>
    /// Builds the payment catalogue of 38 entries: four payment columns on alias p, two user
    /// columns on usr, then the partner and object blocks.
    /// </summary>
    private static ReportField[] PaymentFields()
    {
        List<ReportField> list = new List<ReportField>
        {
            F("src.pay.sign", "Знак", "Плащане", "CAST(p.[Sign] AS int)", numeric: true),
            F("src.pay.trans", "Транзакция", "Плащане", "p.[TransactionNumber]", numeric: false),
            F("src.pay.end", "Падеж", "Плащане", "CONVERT(varchar(10), p.[EndDate], 104)", numeric: false),
            F("src.pay.written", "Записано на", "Плащане", WhenText("p.[UserRealTime]"), numeric: false),
            F("src.user.code", "Код", "Потребител", "usr.[Code]", numeric: false),
            F("src.user.name", "Име", "Потребител", "usr.[Name]", numeric: false)
        };
        // The partner block goes under par because p is taken by the payment table in the entries
        // above. Passing p here would make src.pay.sign and the partner columns read the same
        // alias.
        list.AddRange(PartnerColumns("par"));
        list.AddRange(ObjectExtra("obj"));
        return list.ToArray();
    }

    /// <summary>
    /// Builds the stock catalogue: the store price from alias s, the 27 goods columns without
    /// Мярка, and the four object columns, 32 entries in all.
    /// </summary>
    private static ReportField[] StockFields()
    {
        List<ReportField> list = new List<ReportField>
        {
            F("src.store.price", "Цена в склада", "Наличност", "CAST(s.[Price] AS decimal(18, 2))", numeric: true)
        };
        list.AddRange(GoodExtra(measure: false));
        list.AddRange(ObjectExtra("obj"));
        return list.ToArray();
    }

    /// <summary>
    /// Builds the partner report catalogue: the partner block on alias p minus code, city and
    /// phone, leaving 25 entries in their original order.
    /// </summary>
    private static ReportField[] PartnerReportFields()
    {
        // Keys are compared by exact string equality, so renaming one of these three keys in
        // PartnerColumns would let that column back into this list.
        return PartnerColumns("p").Where((ReportField field) => field.Key != "src.partner.code" && field.Key != "src.partner.city" && field.Key != "src.partner.phone").ToArray();
    }

    /// <summary>
    /// Returns the same 27 goods columns as the goods part of the stock catalogue, without Мярка,
    /// the store price or the object columns.
    /// </summary>
    private static ReportField[] GoodReportFields()
    {
        return GoodExtra(measure: false);
    }

    /// <summary>
    /// Builds the operator catalogue over alias u, with ug for its group. Here src.user.group uses
    /// the same ug.[Name] expression as in LineFields.
    /// </summary>
    private static ReportField[] OperatorFields()
    {
        return new ReportField[4]
        {
            F("src.user.level", "Ниво", "Потребител", "CAST(u.[UserLevel] AS int)", numeric: true),
            F("src.user.card", "Карта", "Потребител", "u.[CardNumber]", numeric: false),
            F("src.user.group", "Група", "Потребител", "ug.[Name]", numeric: false),
            F("src.user.groupcode", "Код на група", "Потребител", "ug.[Code]", numeric: false)
        };
    }

    /// <summary>
    /// Returns the ObjectExtra columns without the code, with the alias fixed to obj.
    /// </summary>
    private static ReportField[] ObjectReportFields()
    {
        return new ReportField[3]
        {
            F("src.object.pricegroup", "Ценова група", "Обект", "CAST(obj.[PriceGroup] AS int)", numeric: true),
            F("src.object.group", "Група", "Обект", "og.[Name]", numeric: false),
            F("src.object.groupcode", "Код на група", "Обект", "og.[Code]", numeric: false)
        };
    }

    /// <summary>
    /// Builds the transformation catalogue. The starting operation type uses the expression
    /// produced by OperTypeCase over t.[RootOperType]. Here src.user.code reads alias u, where
    /// LineFields and PaymentFields read usr.
    /// </summary>
    private static ReportField[] TransformFields()
    {
        return new ReportField[3]
        {
            F("src.tr.roottype", "Начална операция", "Трансформация", OperTypeCase("t.[RootOperType]"), numeric: false),
            F("src.tr.root", "Начален номер", "Трансформация", "t.[RootAcct]", numeric: false),
            F("src.user.code", "Код", "Потребител", "u.[Code]", numeric: false)
        };
    }
}
