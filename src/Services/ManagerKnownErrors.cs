/*
 * Maps error codes to Bulgarian guides that say what happened, why and what to do, and turns
 * exceptions into such codes. TryClassify walks an exception chain and returns a code or null. Get
 * looks the code up in Catalog and falls back to a generic guide. Format builds a full log message
 * from the guide, an optional context and the exception, while FormatShort builds a two-part text
 * for a message box. ManagerLogEntry is a separate holder for time, level and message strings.
 */
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

/// <summary>
/// One guide: the code plus three user-facing texts, shown as the What, Why and Solution lines of
/// Format.
/// </summary>
public sealed record ManagerKnownErrorGuide(
    string Code,
    string What,
    string Why,
    string Solution);

/// <summary>Кодове за грешки с „какво се случи / какво да направиш“.</summary>
public static class ManagerKnownErrors
{
    /// <summary>
    /// Keys are compared ignoring case, and each key equals its guide's Code, so a known code comes
    /// back in catalog casing whatever casing the caller used.
    /// </summary>
    private static readonly Dictionary<string, ManagerKnownErrorGuide> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SQL_NOT_CONFIGURED"] = new(
            "SQL_NOT_CONFIGURED",
            "Няма избран SQL сървър или база в Настройки.",
            "API не може да стартира без конкретна Telbebex база.",
            "Отворете Настройки → изберете SQL сървър и база → Запис → Старт на API."),

        ["SQL_UNAVAILABLE"] = new(
            "SQL_UNAVAILABLE",
            "Няма връзка със SQL Server.",
            "Сървърът е спрян, рестартира се (често след Windows Update), мрежата е прекъсната, или адресът/паролата са грешни.",
            "Ако Windows Update иска рестарт — рестартирайте компютъра. Проверете дали услугата SQL Server работи. После пуснете Мениджъра и тествайте връзката в Настройки."),

        ["SQL_SCHEMA_INVALID"] = new(
            "SQL_SCHEMA_INVALID",
            "Избраната база не изглежда като Telbebex база.",
            "Липсват ключови таблици (Operations, Goods, Partners, Objects) или е избрана грешна/празна база.",
            "В Настройки изберете правилната Telbebex база → Запис → Старт на API."),

        ["API_PORT_BUSY"] = new(
            "API_PORT_BUSY",
            "Портът на API е зает от друг процес.",
            "Вероятно работи втори Мениджър или друго приложение ползва същия порт.",
            "Затворете другия Мениджър или сменете порта в Настройки, после Старт на API."),

        ["API_START_FAILED"] = new(
            "API_START_FAILED",
            "API хостът не можа да стартира.",
            "Портът е зает, липсват права, или има друга системна грешка при старта.",
            "Проверете порта в Настройки, рестартирайте Мениджъра. Ако проблемът продължи — изпратете този лог."),

        ["API_HEALTH_DOWN"] = new(
            "API_HEALTH_DOWN",
            "API вече не отговаря на локални проверки.",
            "Хостът е спрял или е блокиран; Мениджърът ще опита автоматичен рестарт.",
            "Изчакайте автоматичния рестарт. Ако телефоните пак не се връзват — Спрян → Старт на API или рестарт на Мениджъра."),

        ["UI_ACCESSIBILITY"] = new(
            "UI_ACCESSIBILITY",
            "Грешка при показване на подсказка (tooltip) във Windows.",
            "Липсва или е временно недостъпен компонент Accessibility (често след обновяване на .NET, докато програмата е отворена).",
            "Може да се игнорира за работата на API. Рестартирайте Мениджъра (и компютъра, ако току-що е имало Windows/.NET Update)."),

        ["UI_UNHANDLED"] = new(
            "UI_UNHANDLED",
            "Неочаквана грешка в прозореца на Мениджъра.",
            "Случаен проблем в интерфейса; API обикновено продължава да работи.",
            "Затворете съобщението и продължете. Ако се повтаря — рестартирайте Мениджъра и изпратете лога."),

        ["BACKGROUND_UNHANDLED"] = new(
            "BACKGROUND_UNHANDLED",
            "Неочаквана грешка във фонова нишка.",
            "Задача на заден план е пропаднала (sync, таймер и др.).",
            "Рестартирайте Мениджъра. Ако проблемът се повтаря — изпратете този лог."),
    };

    /// <summary>
    /// Never returns null: an unknown code yields a generic guide that keeps the given code, so
    /// Format and FormatShort work for any string.
    /// </summary>
    public static ManagerKnownErrorGuide Get(string code)
        => Catalog.TryGetValue(code, out var g)
            ? g
            : new ManagerKnownErrorGuide(code,
                "Непознат проблем.",
                "Няма готов съвет за този код.",
                "Изпратете лога на поддръжката.");

    /// <summary>
    /// Returns only UI_ACCESSIBILITY, SQL_UNAVAILABLE, API_PORT_BUSY or null. The other catalog
    /// codes are never derived from an exception here.
    /// </summary>
    public static string? TryClassify(Exception ex)
    {
        if (ex == null) return null;

        // Walks from the outer exception inward and stops at the first level that matches, so an
        // outer busy-port message wins over an inner SqlException. Example: a wrapper whose
        // message matches nothing, around a SqlException, yields SQL_UNAVAILABLE on the second
        // pass.
        for (var e = ex; e != null; e = e.InnerException)
        {
            // A missing-file error counts as UI_ACCESSIBILITY when either the file name or the
            // message mentions Accessibility, in any letter case.
            if (e is System.IO.FileNotFoundException fnf
                && (fnf.FileName?.Contains("Accessibility", StringComparison.OrdinalIgnoreCase) == true
                    || fnf.Message.Contains("Accessibility", StringComparison.OrdinalIgnoreCase)))
                return "UI_ACCESSIBILITY";

            // Any SqlException maps to SQL_UNAVAILABLE, whatever its error number.
            if (e is SqlException)
                return "SQL_UNAVAILABLE";

            var msg = e.Message ?? "";
            // Port-in-use texts in English, in Bulgarian and in the EADDRINUSE form, matched as
            // case-insensitive substrings.
            if (ContainsAny(msg, "address already in use", "already in use", "вече се използва",
                    "Only one usage of each socket address", "EADDRINUSE"))
                return "API_PORT_BUSY";

            // Connection, timeout, login and transport messages also count as SQL_UNAVAILABLE for
            // exceptions that are not SqlException themselves.
            if (ContainsAny(msg,
                    "A network-related or instance-specific error",
                    "server was not found",
                    "was not accessible",
                    "Could not open a connection to SQL Server",
                    "Connection Timeout Expired",
                    "Timeout expired",
                    "The wait operation timed out",
                    "Named Pipes Provider",
                    "SQL Server does not exist",
                    "Login failed",
                    "Cannot open database",
                    "transport-level error",
                    "physical connection is not usable",
                    "connection is broken",
                    "грешка, свързана с мрежата"))
                return "SQL_UNAVAILABLE";
        }

        // No level of the chain matched, so the caller gets null.
        return null;
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test that returns true on the first needle found and
    /// false when none is found or none is given.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Съобщение за файл: какво / защо / какво да направи.</summary>
    public static string Format(string code, string? context = null, Exception? ex = null)
    {
        // Unknown codes still format, through Get's fallback guide.
        var g = Get(code);
        var lines = new List<string>
        {
            g.Code,
            $"Какво: {g.What}",
            $"Защо: {g.Why}",
            $"Какво да направите: {g.Solution}",
        };
        // The context is added trimmed, and only when it has visible text.
        if (!string.IsNullOrWhiteSpace(context))
            lines.Add($"Контекст: {context.Trim()}");
        if (ex != null)
        {
            lines.Add("---");
            // ex.ToString() adds type, message, inner exceptions and stack trace after the ---
            // separator.
            lines.Add(ex.ToString());
        }
        // Lines are joined with Environment.NewLine, so the text uses the platform's line ending.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Кратко за MessageBox.</summary>
    public static string FormatShort(string code)
    {
        var g = Get(code);
        // Leaves out Why and separates What and Solution with a blank line, using \n rather than
        // Environment.NewLine.
        return $"{g.What}\n\n{g.Solution}";
    }
}

/// <summary>
/// Plain holder with init-only lower-case properties, each defaulting to an empty string rather
/// than null.
/// </summary>
public sealed class ManagerLogEntry
{
    public string time { get; init; } = "";
    public string level { get; init; } = "";
    public string message { get; init; } = "";
}
