/*
 * Formats log lines about sales sent to the catalog platform and writes them through ManagerLog
 * with a fixed prefix. Successes go out as info, while queued or failed sends go out as warnings.
 */
namespace MobileDeviceManager.Services;

/// <summary>
/// Лог на изпращанията към GlobalGoods; пише през <see cref="ManagerLog"/> с префикс [GlobalGoods].
/// </summary>
public static class GlobalGoodsLog
{
    private const string Prefix = "[GlobalGoods] ";

    public static void Info(string message) => ManagerLog.Info(Prefix + message);

    public static void Warn(string message) => ManagerLog.Warn(Prefix + message);

    /// <summary>
    /// For example, SendOk(42, " 123 ", null) writes the prefix followed by "Продажба №42 (ЕИК 123)
    /// изпратена.".
    /// </summary>
    public static void SendOk(int documentNumber, string? bulstat, string? detail)
        => ManagerLog.Info(Prefix + "Продажба №" + documentNumber + Eik(bulstat) + " изпратена" + Detail(detail));

    public static void SendQueued(int documentNumber, string? bulstat, string? reason)
        => ManagerLog.Warn(Prefix + "Продажба №" + documentNumber + Eik(bulstat) + " е в опашката" + Detail(reason));

    public static void SendFailed(int documentNumber, string? bulstat, string? reason)
        => ManagerLog.Warn(Prefix + "Продажба №" + documentNumber + Eik(bulstat) + " не е изпратена" + Detail(reason));

    public static void FlushOk(int documentNumber, string? bulstat)
        => ManagerLog.Info(Prefix + "Продажба №" + documentNumber + Eik(bulstat) + " изпратена от опашката.");

    /// <summary>
    /// A null or blank bulstat adds nothing, so the message keeps its shape without the ЕИК part.
    /// </summary>
    private static string Eik(string? bulstat)
        => string.IsNullOrWhiteSpace(bulstat) ? "" : " (ЕИК " + bulstat.Trim() + ")";

    /// <summary>
    /// A blank detail just ends the sentence with a period. Otherwise ": " and the trimmed text
    /// follow, with no period added.
    /// </summary>
    private static string Detail(string? detail)
        => string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail.Trim();
}
