/*
 * Checks a JSON update manifest for a newer installer and downloads that installer to the temp
 * folder. CheckForUpdateAsync reads version, hotfix build and installer location under several
 * alternative key spellings and yields a ManagerUpdateInfo whose URL DownloadInstallerAsync then
 * fetches. The check returns null on any failure, while the download throws.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services;

public sealed class ManagerUpdateInfo
{
    public int VersionCode { get; init; }
    public string VersionName { get; init; } = "";
    public string InstallerUrl { get; init; } = "";
    public bool IsNewerThanCurrent { get; init; }
}

public sealed class ManagerUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private const string ManifestUrl = "https://updates.example/Download/MobileDeviceManager.update.json";

    public async Task<ManagerUpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            using var resp = await Http.GetAsync(ManifestUrl);
            if (!resp.IsSuccessStatusCode)
                return null;

            var json = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json))
                return null;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // For each value the aliases are tried in order; the first one present and readable
            // wins.
            var versionCode = ReadInt(root, "versionCode", "version_code", "requiredVersionCode", "required_version_code");
            var versionName = ReadString(root, "versionName", "version_name", "requiredVersionName", "required_version_name");
            var hotfixBuild = ReadInt(root, "hotfixBuild", "hotfix_build", "buildNumber", "build_number");
            var fileName = ReadString(root, "installerFileName", "installer_file_name", "fileName", "file_name");
            var url = ReadString(root, "installerUrl", "installer_url", "downloadUrl", "download_url");
            // With no URL in the manifest, it is built from the base download path and the escaped
            // file name, defaulting to MobileDeviceManagerSetup.exe.
            if (string.IsNullOrWhiteSpace(url))
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = "MobileDeviceManagerSetup.exe";
                url = "https://updates.example/Download/" + Uri.EscapeDataString(fileName);
            }
            // A missing, unparsable or non-positive version code means no usable update info.
            if (versionCode <= 0)
                return null;

            // Hotfix derived from the code difference: if the base code for the version name were
            // 1200 and versionCode 1203, hotfixBuild becomes 3; otherwise it stays 0.
            if (hotfixBuild <= 0 && !string.IsNullOrWhiteSpace(versionName))
            {
                var baseCode = ProductBranding.ComputeVersionCode(versionName, 0);
                if (versionCode > baseCode)
                    hotfixBuild = versionCode - baseCode;
            }

            var current = ProductBranding.AppVersionCode;
            var effectiveVersionName = string.IsNullOrWhiteSpace(versionName)
                ? versionCode.ToString()
                : versionName;
            var displayVersion = ProductBranding.FormatVersionLabel(effectiveVersionName, hotfixBuild);
            // Only the numeric code decides IsNewerThanCurrent; VersionName carries the formatted
            // label for display.
            return new ManagerUpdateInfo
            {
                VersionCode = versionCode,
                VersionName = displayVersion,
                InstallerUrl = url,
                IsNewerThanCurrent = versionCode > current
            };
        }
        catch
        {
            return null;
        }
    }

    private static int ReadInt(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var p)) continue;
            // Accepts a JSON number or a numeric string; a present but unreadable value falls
            // through to the next alias, and 0 means none found.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
                return n;
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s))
                return s;
        }
        return 0;
    }

    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var p)) continue;
            // A non-string value is skipped, but the first string found is returned even if empty
            // after trimming, ending the search.
            if (p.ValueKind != JsonValueKind.String) continue;
            return p.GetString()?.Trim() ?? "";
        }
        return "";
    }

    public async Task<string> DownloadInstallerAsync(ManagerUpdateInfo info)
    {
        if (info == null || string.IsNullOrWhiteSpace(info.InstallerUrl))
            throw new InvalidOperationException("Липсва URL за инсталатора.");

        // A relative or malformed URL throws here; the saved file keeps the URL's last path
        // segment as its name.
        var uri = new Uri(info.InstallerUrl, UriKind.Absolute);
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "MobileDeviceManagerSetup.exe";

        var target = Path.Combine(Path.GetTempPath(), fileName);

        // Headers-only completion lets the body be streamed to disk instead of buffered in memory;
        // a non-success status throws.
        using var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync();
        // File.Create overwrites any earlier download of the same name in the temp folder.
        await using var file = File.Create(target);
        await stream.CopyToAsync(file);
        return target;
    }
}
