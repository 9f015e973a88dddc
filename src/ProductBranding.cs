/*
 * Holds the application's version, release label and UI strings. The strings switch between
 * Bulgarian and English based on the current UI culture. The version code and the displayed
 * version both derive from the same label and hotfix constants.
 */
using System;
using System.Globalization;

namespace MobileDeviceManager;

public static class ProductBranding
{
    public const string AppVersionLabel = "1.30";
    public const int AppHotfixBuild = 1;
    public const string AppReleaseDateDisplay = "06.11.2026";

    /// <summary>
    /// This is read on every access, so a change to CurrentUICulture affects later texts.
    /// </summary>
    private static bool IsBulgarianUi =>
        string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "bg", StringComparison.OrdinalIgnoreCase);

    public static int AppVersionCode => ComputeVersionCode(AppVersionLabel, AppHotfixBuild);

    public static string WindowsApplicationTitle => "MobileDeviceManager";

    public static string AboutWindowTitle =>
        IsBulgarianUi ? "За програмата" : "About";

    public static string AboutVersionLine =>
        IsBulgarianUi
            ? $"Версия {FormatVersionLabel(AppVersionLabel, AppHotfixBuild)}  ({AppReleaseDateDisplay})"
            : $"Version {FormatVersionLabel(AppVersionLabel, AppHotfixBuild)}  ({AppReleaseDateDisplay})";

    /// <summary>
    /// Builds an integer code as major×10000 + minor×100 + hotfix. For "1.30" with hotfix 1, this
    /// gives 10000 + 3000 + 1 = 13001. A non-numeric major or minor counts as 0, and a label with
    /// no parts returns only the hotfix.
    /// </summary>
    public static int ComputeVersionCode(string displayVersion, int hotfixBuild)
    {
        var p = displayVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0)
            return hotfixBuild;
        if (!int.TryParse(p[0], out var mj))
            mj = 0;
        var mn = 0;
        if (p.Length > 1)
            int.TryParse(p[1], out mn);
        return mj * 10000 + mn * 100 + hotfixBuild;
    }

    public static string FormatVersionLabel(string displayVersion, int hotfixBuild)
    {
        // A hotfix of 0 or less shows the bare label; hotfix 1 gives "1.30 (fix 1)".
        if (hotfixBuild <= 0)
            return displayVersion;
        return $"{displayVersion} (fix {hotfixBuild})";
    }

    /// <summary>Локализиран текст в трея.</summary>
    public static string TrayTooltip(bool apiRunning, int port)
    {
        if (IsBulgarianUi)
        {
            return apiRunning
                ? $"Мениджър — API активен {port}"
                : $"Мениджър — API спрян";
        }

        return apiRunning
            ? $"MobileDeviceManager — API active ({port})"
            : "MobileDeviceManager — API stopped";
    }
}
