/*
 * Builds the goods table and VAT footer of an HTML invoice from plain line data. ComputeVatSummary
 * groups lines by VAT rate into a VatSummary, and BuildVatSummaryRowsHtml renders that summary.
 * Both row builders return only tr elements, and amounts use invariant culture, so the decimal
 * separator is a dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MobileDeviceManager.Services;

public static class InvoiceHtmlTemplateHelper
{
    /// <summary>Данни за табличната част (ред от стоки).</summary>
    public sealed class InvoiceLine
    {
        public int Index { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Measure { get; init; } = string.Empty;
        public double Quantity { get; init; }
        public double UnitPriceExVat { get; init; }
        public double VatRatePercent { get; init; }

        /// <summary>
        /// Left unrounded: ComputeVatSummary rounds only the per-rate sums, and BuildItemRowsHtml
        /// rounds it only for display.
        /// </summary>
        public double LineTotalExVat => Quantity * UnitPriceExVat;
    }

    public sealed class VatRateRow
    {
        public double RatePercent { get; init; }
        public double BaseAmount { get; init; }
        public double VatAmount { get; init; }
    }

    public sealed class VatSummary
    {
        public double TaxBaseTotal { get; init; }
        /// <summary>Ред на данъчната основа + по ставки.</summary>
        public IReadOnlyList<VatRateRow> Rates { get; init; } = Array.Empty<VatRateRow>();

        public double GrandTotal => TaxBaseTotal + Rates.Sum(r => r.VatAmount);
    }

    public static VatSummary ComputeVatSummary(IEnumerable<InvoiceLine> lines)
    {
        // A reversed comparer orders the rate keys from highest to lowest, so 20% comes before 9%
        // and 9% before 0%.
        var rates = new SortedDictionary<double, (double Base, double Vat)>(
            Comparer<double>.Create((a, b) => b.CompareTo(a)));

        double totalBase = 0;
        foreach (var ln in lines)
        {
            var lineBase = ln.LineTotalExVat;
            // Skips only lines with zero quantity and zero amount; a line with a quantity but a
            // zero price still counts.
            if (lineBase == 0 && ln.Quantity == 0) continue;

            totalBase += lineBase;
            var rate = Math.Max(0, ln.VatRatePercent);
            var vat = lineBase * rate / 100.0;

            if (!rates.TryGetValue(rate, out var agg))
                rates[rate] = (lineBase, vat);
            else
                rates[rate] = (agg.Base + lineBase, agg.Vat + vat);
        }

        // Buckets whose base and VAT both sum exactly to zero are dropped; rounding to two
        // decimals happens only here, after accumulation.
        var rows = rates
            .Where(kv => kv.Value.Base != 0 || kv.Value.Vat != 0)
            .Select(kv => new VatRateRow
            {
                RatePercent = kv.Key,
                BaseAmount = Round2(kv.Value.Base),
                VatAmount = Round2(kv.Value.Vat)
            })
            .ToList();

        // TaxBaseTotal is rounded from the unrounded overall sum, so it can differ by a cent from
        // the sum of the rounded per-rate bases.
        return new VatSummary
        {
            TaxBaseTotal = Round2(totalBase),
            Rates = rows
        };
    }

    /// <summary>Редове для таблицата — само <tr> елементи (без thead).</summary>
    public static string BuildItemRowsHtml(IReadOnlyList<InvoiceLine> lines)
    {
        var sb = new StringBuilder();
        foreach (var ln in lines)
        {
            sb.Append("<tr>");
            sb.Append("<td>").Append(ln.Index).Append("</td>");
            sb.Append("<td>").Append(Html(ln.Code)).Append("</td>");
            sb.Append("<td>").Append(Html(ln.Name)).Append("</td>");
            sb.Append("<td>").Append(Html(ln.Measure)).Append("</td>");
            // Quantity shows up to three decimals without trailing zeros, so 2 prints as 2, while
            // the money columns show two decimals.
            sb.Append("<td class=\"num\">")
              .Append(ln.Quantity.ToString("0.###", CultureInfo.InvariantCulture))
              .Append("</td>");
            sb.Append("<td class=\"num\">")
              .Append(ln.UnitPriceExVat.ToString("0.00", CultureInfo.InvariantCulture))
              .Append("</td>");
            sb.Append("<td class=\"num\">")
              .Append(ln.LineTotalExVat.ToString("0.00", CultureInfo.InvariantCulture))
              .Append("</td>");
            sb.Append("<td class=\"num\">")
              .Append(FormatVatRate(ln.VatRatePercent))
              .Append("</td>");
            sb.Append("</tr>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Само <tr> редове за ДДС в документния подвал (след данъчна основа).
    /// </summary>
    public static string BuildVatSummaryRowsHtml(VatSummary summary)
    {
        var sb = new StringBuilder();
        foreach (var rate in summary.Rates)
        {
            // A 0% bucket always has zero VAT, so this check keeps it out of the footer; only a
            // tiny positive rate with nonzero VAT reaches the zero-rate label.
            if (rate.VatAmount == 0 && rate.RatePercent <= 0.0001) continue;

            var label = rate.RatePercent <= 0.0001
                ? "ДДС 0%:"
                : $"ДДС {FormatVatRate(rate.RatePercent)}%:";

            sb.Append("<tr class=\"vat-row\"><td>")
              .Append(Html(label))
              .Append("</td><td class=\"num\">")
              .Append(rate.VatAmount.ToString("0.00", CultureInfo.InvariantCulture))
              .Append("</td></tr>");
        }

        return sb.ToString();
    }

    public static string FormatMoney(double value) =>
        Round2(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole rates print without decimals and others with up to two, so 20 prints as 20 and 9.5 as
    /// 9.5.
    /// </summary>
    private static string FormatVatRate(double rate) =>
        rate % 1 == 0
            ? rate.ToString("0", CultureInfo.InvariantCulture)
            : rate.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Midpoints round away from zero, so 0.125 → 0.13 and -0.125 → -0.13, not banker's rounding.
    /// </summary>
    private static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static string Html(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // The ampersand is replaced first so that the entities added by the later replacements are
        // not escaped twice.
        return s.Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal)
                .Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
