/*
 * Finds the Android update package for one app bundle in the program's base directory. LoadInfo
 * turns the requested name into a canonical bundle with ResolveBundle, picks that bundle's
 * manifest and APK file names, and reads the JSON manifest into MobileAppManifestFile. It then
 * returns a MobileAppDistributionInfo holding the version and the full APK path. A missing
 * manifest, a versionCode of zero or less, or any exception gives null. FastBoss also falls back
 * to files named FastAI.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MobileDeviceManager.Services;

/// <summary>Thông tin APK phân phối cho Android (update tự động).</summary>
public sealed class MobileAppDistributionInfo
{
    public int VersionCode { get; init; }
    public string VersionName { get; init; } = "";
    public string ApkFullPath { get; init; } = "";
    /// <summary>
    /// The file check runs on every read, so the result can change after loading; LoadInfo itself
    /// returns a path even when the APK is absent.
    /// </summary>
    public bool IsValid => VersionCode > 0 && File.Exists(ApkFullPath);
}

/// <summary>
/// Missing JSON keys leave 0 or ""; an explicit JSON null can leave a string null, which LoadInfo
/// handles with its null-safe checks.
/// </summary>
internal sealed class MobileAppManifestFile
{
    [JsonProperty("versionCode")]
    public int VersionCode { get; set; }

    [JsonProperty("versionName")]
    public string VersionName { get; set; } = "";

    [JsonProperty("apkFileName")]
    public string ApkFileName { get; set; } = "";
}

/// <summary>
/// Đọc file <c>*.update.json</c> + <c>*.apk</c> của từng ứng dụng ở thư mục cài.
/// </summary>
public sealed class MobileAppDistribution
{
    public const string BundleFastOrder = "FastOrder";

    public const string BundleFastSale = "FastSale";

    public const string BundleFastPOS = "FastPOS";

    public const string BundleFastGett = "FastGett";

    public const string BundleFastControl = "FastControl";

    public const string BundleFastBoss = "FastBoss";

    /// <summary>Alias tương thích (Cấu hình cũ dùng tên FastAI).</summary>
    public const string BundleFastAI = BundleFastBoss;

    /// <summary>
    /// Null, blank or unknown names all resolve to FastOrder, so a mistyped bundle returns
    /// FastOrder's package instead of null.
    /// </summary>
    public MobileAppDistributionInfo LoadInfo(string mobileAppBundle = null)
    {
        try
        {
            string bundle = ResolveBundle(mobileAppBundle);

            // The trailing separator is trimmed, and Path.Combine inserts one again when joining
            // file names.
            string baseDir =
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            string updateJson;
            string defaultApkFile;

            // The cases match case-sensitively, which works because ResolveBundle only returns
            // these constants; default covers FastOrder.
            switch (bundle)
            {
                case BundleFastSale:
                    (updateJson, defaultApkFile) = ("FastSale.update.json", "FastSale.apk");
                break;
                case BundleFastPOS:
                    (updateJson, defaultApkFile) = ("FastPOS.update.json", "FastPOS.apk");
                break;
                case BundleFastGett:
                    (updateJson, defaultApkFile) = ("FastGett.update.json", "FastGett.apk");
                break;
                case BundleFastControl:
                    (updateJson, defaultApkFile) = ("FastControl.update.json", "FastControl.apk");
                break;
                case BundleFastBoss:
                    (updateJson, defaultApkFile) = ("FastBoss.update.json", "FastBoss.apk");
                break;
                default:
                    (updateJson, defaultApkFile) = ("FastOrder.update.json", "FastOrder.apk");
                break;
            }

            var jsonPath = Path.Combine(baseDir, updateJson);

            // Compat: old FastAI.* files still read if bundle is FastBoss
            if (!File.Exists(jsonPath) && bundle == BundleFastBoss)
            {
                var alt = Path.Combine(baseDir, "FastAI.update.json");
                if (File.Exists(alt))
                    jsonPath = alt;
            }

            if (!File.Exists(jsonPath))
                return null;

            var text = File.ReadAllText(jsonPath);

            var m = JsonConvert.DeserializeObject<MobileAppManifestFile>(text);

            // Deserialize yields null for JSON text "null"; a manifest such as {"versionCode":0}
            // is also rejected here.
            if (m == null || m.VersionCode <= 0)
                return null;

            // The bundle's own package name applies when the manifest omits apkFileName or sets it
            // to empty or whitespace.
            var file = string.IsNullOrWhiteSpace(m.ApkFileName)
                ? defaultApkFile
                : m.ApkFileName.Trim();

            var apkPath = Path.Combine(baseDir, file);
            // For example, a FastBoss manifest naming FastBoss.apk that is missing, while
            // FastAI.apk exists, gives the FastAI.apk path; in other bundles a missing APK still
            // returns a path whose IsValid is false.
            if (!File.Exists(apkPath) && bundle == BundleFastBoss)
            {
                var altApk = Path.Combine(baseDir, "FastAI.apk");
                if (File.Exists(altApk))
                    apkPath = altApk;
            }


            return new MobileAppDistributionInfo
            {
                VersionCode = m.VersionCode,
                VersionName = m.VersionName?.Trim() ?? "",
                ApkFullPath = apkPath
            };
        }
        catch
        {
            // Malformed JSON and I/O errors end here as null, the same result as missing files, so
            // callers cannot tell the cases apart.
            return null;
        }
    }

    /// <summary>
    /// Compares ignoring case and returns the canonical constant, so "fastpos" becomes "FastPOS"
    /// and matches the switch in LoadInfo.
    /// </summary>
    private static string ResolveBundle(string mobileAppBundle)
    {
        if (string.IsNullOrWhiteSpace(mobileAppBundle))
            return BundleFastOrder;

        if (string.Equals(mobileAppBundle, BundleFastSale, StringComparison.OrdinalIgnoreCase))
            return BundleFastSale;
        if (string.Equals(mobileAppBundle, BundleFastPOS, StringComparison.OrdinalIgnoreCase))
            return BundleFastPOS;
        if (string.Equals(mobileAppBundle, BundleFastGett, StringComparison.OrdinalIgnoreCase))
            return BundleFastGett;
        if (string.Equals(mobileAppBundle, BundleFastControl, StringComparison.OrdinalIgnoreCase))
            return BundleFastControl;

        // FastBoss also accepts the older names FastAI and AI and the package id shown here.
        if (string.Equals(mobileAppBundle, BundleFastBoss, StringComparison.OrdinalIgnoreCase)
            || string.Equals(mobileAppBundle, "FastAI", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mobileAppBundle, "AI", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mobileAppBundle, "com.warehouse.fastai", StringComparison.OrdinalIgnoreCase))
            return BundleFastBoss;

        return BundleFastOrder;
    }
}
