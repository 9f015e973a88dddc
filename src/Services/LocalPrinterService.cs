/*
 * Prints a PDF on Windows by writing it to a temp file and starting the shell's print or printto
 * verb on it once per copy. PdfExportBody carries the request fields, and PdfExportResult returns
 * the outcome together with a per-copy log.
 */
using System.Diagnostics;

namespace MobileDeviceManager.Services;

public sealed class PdfExportBody
{
    public string PdfBase64 { get; set; } = "";
    public string? Printer { get; set; }
    public int Copies { get; set; } = 1;
}

public sealed record PdfExportResult(bool Success, string Message, string Log);

/// <summary>Печат на PDF на принтер на тази машина през програмата, която Windows отваря за PDF.</summary>
public static class LocalPrinterService
{
    public static PdfExportResult PrintPdfDocument(byte[] pdf, string? printer, int copies)
    {
        // On other systems it returns a failure before any file is written.
        if (!OperatingSystem.IsWindows())
            return new PdfExportResult(false, "Печатът не е достъпен на тази система.", "");

        // A new GUID per call gives each print its own file, so concurrent calls cannot overwrite
        // each other.
        var path = Path.Combine(Path.GetTempPath(), "fwr-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, pdf);
        var target = (printer ?? "").Trim();
        var log = new List<string>();
        // "printto" sends to the named printer, "print" to the default one.
        for (var copy = 1; copy <= Math.Clamp(copies, 1, 99); copy++)
        {
            // Each copy starts the PDF handler again on the same file, with the quoted printer
            // name as its argument.
            using var process = Process.Start(new ProcessStartInfo(path)
            {
                Verb = target.Length > 0 ? "printto" : "print",
                Arguments = target.Length > 0 ? "\"" + target + "\"" : "",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            log.Add($"Копие {copy}: изпратено към {(target.Length > 0 ? target : "принтера по подразбиране")}.");
        }

        // Success only means every verb was started. The shown code does not wait for the printer
        // to finish.
        return new PdfExportResult(true, "PDF е изпратен за печат.", string.Join("\n", log));
    }
}
