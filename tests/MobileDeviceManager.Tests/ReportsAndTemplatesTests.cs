/*
 * Covers binding custom report XML to SQL, the invoice HTML helper's VAT summary and item rows,
 * and finding item image files by code. It also covers seeding and listing label templates.
 * ReportXml is the template that the report tests share. The label tests share the app-data folder
 * and rebuild the template root each time.
 */
using MobileDeviceManager.Services;
using Newtonsoft.Json.Linq;
using static MobileDeviceManager.Services.InvoiceHtmlTemplateHelper;

namespace MobileDeviceManager.Tests;

public class ReportsAndTemplatesTests
{
    /// <summary>
    /// The template uses every binding rule: ^strRegistration^ tokens, a DIRECT prefix, and $Name
    /// placeholders that are replaced by a component's expression or dropped. It also has a
    /// trailing -- comment and a placeholder with no component.
    /// </summary>
    private const string ReportXml = """
        <Report>
          <Caption>Продажби ^strRegistration^</Caption>
          <SQL>DIRECT SELECT * FROM Operations WHERE 1=1 $Period $Kind $Name -- бележка
          AND Note = ^strRegistration^ $Missing</SQL>
          <Component><Name>Period</Name><Caption>Период</Caption><Type>4</Type>
            <Expression1>AND Date &gt;= '@'</Expression1><Expression2>AND Date &lt;= '@'</Expression2></Component>
          <Component><Name>Kind</Name><Caption>Вид</Caption><Type>1</Type>
            <Item><Text>Продажби</Text><Expression>AND OperType = 2</Expression></Item>
            <Item><Text>Доставки</Text><Expression>AND OperType = 1</Expression></Item></Component>
          <Component><Name>Name</Name><Caption>Име</Caption><Type>0</Type><Expression1>AND Name = N'@'</Expression1></Component>
        </Report>
        """;

    [Fact]
    public void CustomReports_ListLoadAndBind()
    {
        var dir = Directory.CreateTempSubdirectory("mdm-reports").FullName;
        File.WriteAllText(Path.Combine(dir, "Sales.xml"), ReportXml);
        // A malformed XML file is left out of the listing instead of failing it.
        File.WriteAllText(Path.Combine(dir, "Broken.xml"), "<Report><Caption>");
        var settings = new AppSettings { CustomReportsFolder = dir };

        var report = Assert.Single(TelbebexCustomReportService.ListReports(settings));
        Assert.Equal("Продажби Registration", report.Caption);
        Assert.Equal(new[] { "Period", "Kind", "Name" }, report.Params.Select(p => p.Name));
        Assert.True(report.Params[0].IsRange);
        Assert.Equal(new[] { "Продажби", "Доставки" }, report.Params[1].Choices);

        // The lower-case name still finds Sales.xml, so lookup ignores case. A dd.MM.yyyy value is
        // rewritten as yyyy-MM-dd, and each half of the range fills its own expression at the @
        // mark. The chosen combo text selects its item's expression.
        var (ok, error, sql, _) = TelbebexCustomReportService.Bind(settings, "sales",
            JObject.Parse("{\"Period\":\"05.03.2026|2026-03-31\",\"Kind\":\"Доставки\"}"));
        Assert.True(ok, error);
        // DIRECT, the comment and the unmatched $Missing are removed, and the token is bound as an
        // N'' literal.
        Assert.Equal("SELECT * FROM Operations WHERE 1=1 AND Date >= '2026-03-05' AND Date <= '2026-03-31' AND OperType = 1 AND Note = N'Registration'", sql);

        // A value with "--" stays inside its literal; only the template's own comment is stripped.
        var dashed = TelbebexCustomReportService.Bind(settings, "sales", JObject.Parse("{\"Name\":\"Склад -- юг\"}"));
        Assert.Equal("SELECT * FROM Operations WHERE 1=1 AND OperType = 2 AND Name = N'Склад -- юг' AND Note = N'Registration'", dashed.Sql);

        var missing = TelbebexCustomReportService.Bind(settings, "Nope", new JObject());
        Assert.False(missing.Ok);
        Assert.Equal($"Справка „Nope“ не е намерена в {dir}.", missing.Error);
    }

    [Fact]
    public void CustomReports_ComboFallsBackToFirstItemOrIndex_AndRangeMayBeOneSided()
    {
        var dir = Directory.CreateTempSubdirectory("mdm-reports").FullName;
        File.WriteAllText(Path.Combine(dir, "R.xml"), ReportXml);
        var settings = new AppSettings { CustomReportsFolder = dir };

        // With no values given, the range and text expressions are dropped, while the combo falls
        // back to its first item.
        var empty = TelbebexCustomReportService.Bind(settings, "R", new JObject());
        Assert.Equal("SELECT * FROM Operations WHERE 1=1 AND OperType = 2 AND Note = N'Registration'", empty.Sql);

        // A number given for the combo picks an item by 1-based index, here 2 for the second item,
        // and a range may be given as Period_from alone.
        var byIndex = TelbebexCustomReportService.Bind(settings, "R", JObject.Parse("{\"Period_from\":\"2026-01-02\",\"Kind\":\"2\"}"));
        Assert.Equal("SELECT * FROM Operations WHERE 1=1 AND Date >= '2026-01-02' AND OperType = 1 AND Note = N'Registration'", byIndex.Sql);

        // A range may also arrive as a JSON object with from and to fields.
        var asObject = TelbebexCustomReportService.Bind(settings, "R", JObject.Parse("{\"Period\":{\"from\":\"01.12.2026\",\"to\":\"31.12.2026\"}}"));
        Assert.Equal("SELECT * FROM Operations WHERE 1=1 AND Date >= '2026-12-01' AND Date <= '2026-12-31' AND OperType = 2 AND Note = N'Registration'", asObject.Sql);
    }

    [Fact]
    public void InvoiceHtml_VatSummaryRowsAndMoney()
    {
        var lines = new[]
        {
            new InvoiceLine { Index = 1, Code = "A1", Name = "Мляко <1л>", Measure = "бр", Quantity = 3, UnitPriceExVat = 0.333, VatRatePercent = 20 },
            new InvoiceLine { Index = 2, Code = "B2", Name = "Хляб", Measure = "бр", Quantity = 2, UnitPriceExVat = 1.5, VatRatePercent = 9 },
            new InvoiceLine { Index = 3, Code = "C3", Name = "Книга", Measure = "бр", Quantity = 1, UnitPriceExVat = 10, VatRatePercent = 0 },
            new InvoiceLine { Index = 4, Code = "Z", Name = "празен", Quantity = 0 },
        };

        // The line with quantity 0 adds nothing. The bases are 3 * 0.333 = 0.999, 2 * 1.5 = 3 and
        // 10, for 13.999, which shows as 14. VAT is 0.1998 at 20% and 0.27 at 9%, so the grand
        // total of 14.4688 formats as 14.47.
        var summary = ComputeVatSummary(lines);

        Assert.Equal(new double[] { 20, 9, 0 }, summary.Rates.Select(r => r.RatePercent));
        Assert.Equal(0.2, summary.Rates[0].VatAmount);        // rounded once per rate, not per line
        Assert.Equal(14, summary.TaxBaseTotal);
        Assert.Equal("14.47", FormatMoney(summary.GrandTotal));
        Assert.Equal("2.35", FormatMoney(2.345));

        var vatRows = BuildVatSummaryRowsHtml(summary);
        Assert.Contains("ДДС 20%:</td><td class=\"num\">0.20", vatRows);
        // A rate of 0% gets no VAT row in the summary HTML.
        Assert.DoesNotContain("ДДС 0%", vatRows);

        // The item name is HTML-encoded, the unit price shows as 0.33, and the line total of 0.999
        // shows as 1.00.
        var rows = BuildItemRowsHtml(lines.Take(1).ToList());
        Assert.Equal("<tr><td>1</td><td>A1</td><td>Мляко &lt;1л&gt;</td><td>бр</td><td class=\"num\">3</td>"
                     + "<td class=\"num\">0.33</td><td class=\"num\">1.00</td><td class=\"num\">20</td></tr>", rows);
    }

    [Fact]
    public void ItemImages_ResolveByCodeAndIndex()
    {
        var dir = Directory.CreateTempSubdirectory("mdm-images").FullName;
        foreach (var f in new[] { "BO1.png", "BO1.jpg", "BO1-10.jpg", "BO1-2.webp", "BO1-x.jpg", "BO1-1.txt", "BO12.jpg" })
            File.WriteAllText(Path.Combine(dir, f), "");

        // Only names made of the trimmed code alone, or the code plus a dash and a number, match;
        // BO1-x, BO1-1.txt and BO12 are left out. Indexes sort by number, so 2 comes before 10. Of
        // BO1.png and BO1.jpg, only the .jpg is returned.
        Assert.Equal(new[] { "BO1.jpg", "BO1-2.webp", "BO1-10.jpg" }, ItemImageFiles.ResolveFileNames(dir, " BO1 "));
        // A blank code or a missing folder gives an empty list rather than an exception.
        Assert.Empty(ItemImageFiles.ResolveFileNames(dir, " "));
        Assert.Empty(ItemImageFiles.ResolveFileNames(Path.Combine(dir, "none"), "BO1"));

        Assert.True(ItemImageFiles.IsSupportedImageExtension(".JPEG"));
        Assert.False(ItemImageFiles.IsSupportedImageExtension(".bmp"));
        Assert.Equal("image/webp", ItemImageFiles.GuessContentType("x/BO1-2.WEBP"));
        Assert.Equal("application/octet-stream", ItemImageFiles.GuessContentType("BO1.tif"));
    }
}

[Collection(AppDataCollection.Name)]
public class LabelTemplateStoreTests
{
    [Fact]
    public void EnsureDefaults_SeedsOnce_AndLoadAllListsTemplatesInOrder()
    {
        // The root is deleted first so that EnsureDefaults sees an empty folder and seeds the
        // defaults.
        if (Directory.Exists(LabelTemplateStore.RootDirectory))
            Directory.Delete(LabelTemplateStore.RootDirectory, true);

        LabelTemplateStore.EnsureDefaults();
        File.WriteAllText(Path.Combine(LabelTemplateStore.RootDirectory, "notes.txt"), "x");
        File.WriteAllText(Path.Combine(LabelTemplateStore.RootDirectory, "Label-1.html"), "<title>Стелаж</title>");
        File.Delete(Path.Combine(LabelTemplateStore.RootDirectory, "Label-4.epl"));

        var all = LabelTemplateStore.LoadAll();

        // Thirteen remain after deleting Label-4.epl; notes.txt is not a template, and rewriting
        // Label-1.html adds no entry.
        Assert.Equal(13, all.Count);                                  // deleted default is not seeded again
        Assert.Equal("Label-1.epl", all[0].FileName);                 // printer languages before HTML
        Assert.Equal("Label-4.html", all[^1].FileName);
        var tspl = all.Single(t => t.FileName == "Label-1.tspl");
        Assert.Equal("Label-1", tspl.Name);
        Assert.Equal("Label-1 — Стелаж (TSPL)", tspl.DisplayName);   // borrows the HTML sibling's title
        // Sha256 is the lowercase hex SHA-256 of the content's UTF-8 bytes.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tspl.Content))).ToLowerInvariant(), tspl.Sha256);
        Assert.EndsWith("P{copies}\n", all.Single(t => t.FileName == "Label-2.epl").Content);   // copies as its TSPL twin
    }

    [Fact]
    public void EnsureDefaults_DoesNotSeedAFolderThatHoldsAUserTemplate()
    {
        if (Directory.Exists(LabelTemplateStore.RootDirectory))
            Directory.Delete(LabelTemplateStore.RootDirectory, true);
        // Any template already in the folder stops the defaults from being seeded. A lower-case
        // name and extension are normalised to Label-7 and TSPL on load.
        Directory.CreateDirectory(LabelTemplateStore.RootDirectory);
        File.WriteAllText(Path.Combine(LabelTemplateStore.RootDirectory, "label-7.TSPL"), "SIZE 50 mm");

        var all = LabelTemplateStore.LoadAll();

        var only = Assert.Single(all);
        Assert.Equal("Label-7", only.Name);
        Assert.Equal("TSPL", only.Language);
    }
}
