using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;

namespace MobileDeviceManager.Services;

/// <summary>
/// Metabase beside the web reports: <c>java -jar metabase.jar</c> from the Metabase folder, with
/// the Java bundled there when present, listening on FastWebReportsMetabasePort.
/// </summary>
public sealed class FastWebReportsMetabase
{
    private const string Version = "0.65.2.4";
    private const string JarUrl = "https://downloads.metabase.com/v" + Version + "/metabase.jar";
    private const string JreUrl = "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse";

    // The one Metabase this manager started (they all share data/metabase.db), whatever its port.
    private readonly object _sync = new();
    private Process? _process;

    private static string JarPath => Path.Combine(FastWebReportsLayout.MetabaseRoot, "metabase.jar");

    public static bool IsInstalled() => File.Exists(JarPath);

    public void Start(AppSettings settings)
    {
        var port = settings.FastWebReportsMetabasePort is > 0 and <= 65535 ? settings.FastWebReportsMetabasePort : 3010;
        FastWebReportsLayout.Ensure();
        if (!IsInstalled())
            throw new InvalidOperationException("Metabase не е инсталирана.");
        lock (_sync)
        {
            if (_process is { HasExited: false })
                return;

            var root = FastWebReportsLayout.MetabaseRoot;
            var info = new ProcessStartInfo(JavaPath(root))
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            info.ArgumentList.Add("-jar");
            info.ArgumentList.Add(JarPath);
            info.Environment["MB_JETTY_PORT"] = port.ToString();
            info.Environment["MB_DB_FILE"] = Path.Combine(root, "data", "metabase.db");
            info.Environment["MB_PLUGINS_DIR"] = Path.Combine(root, "plugins");

            Process? process;
            try
            {
                process = Process.Start(info);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Metabase не стартира: " + ex.Message, ex);
            }

            _process = process ?? throw new InvalidOperationException("Metabase не стартира.");
        }
    }

    /// <summary>
    /// Stops the Metabase this manager started, whatever port it was started on: the port the
    /// caller passes is the saved one, which may have changed since the start.
    /// </summary>
    public void Stop(int port)
    {
        Process? process;
        lock (_sync)
        {
            process = _process;
            _process = null;
        }

        if (process == null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            ManagerLog.Warn("Metabase не спря: " + ex.Message);
        }
        finally
        {
            process.Dispose();
        }
    }

    // The bundled Java (jre or java folder) wins over the one on PATH.
    private static string JavaPath(string root)
    {
        var exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
        return new[] { "jre", "java" }
            .Select(folder => Path.Combine(root, folder, "bin", exe))
            .FirstOrDefault(File.Exists) ?? "java";
    }

    /// <summary>
    /// Downloads metabase.jar and a Java runtime into the Metabase folder and unpacks the runtime
    /// as its "jre" folder. The files land under their names only when complete.
    /// </summary>
    public static async Task InstallApprovedAsync(IProgress<string> progress)
    {
        var root = FastWebReportsLayout.MetabaseRoot;
        Directory.CreateDirectory(root);
        using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };

        var jarPart = JarPath + ".part";
        await DownloadAsync(http, JarUrl, jarPart, "Metabase " + Version, progress);

        var jre = Path.Combine(root, "jre");
        if (!File.Exists(Path.Combine(jre, "bin", "java.exe")))
        {
            var zip = Path.Combine(root, "jre.zip.part");
            await DownloadAsync(http, JreUrl, zip, "Java", progress);
            progress.Report("Разархивиране на Java…");
            var unpacked = Path.Combine(root, "jre.unpack");
            if (Directory.Exists(unpacked))
                Directory.Delete(unpacked, true);
            await Task.Run(() => ZipFile.ExtractToDirectory(zip, unpacked));
            File.Delete(zip);
            // The archive holds one top folder (jdk-…-jre); its content becomes "jre".
            var top = Directory.GetDirectories(unpacked).SingleOrDefault() ?? unpacked;
            if (Directory.Exists(jre))
                Directory.Delete(jre, true);
            Directory.Move(top, jre);
            if (Directory.Exists(unpacked))
                Directory.Delete(unpacked, true);
        }

        File.Move(jarPart, JarPath, overwrite: true);
        progress.Report("Metabase " + Version + " е инсталирана.");
    }

    private static async Task DownloadAsync(HttpClient http, string url, string target, string title, IProgress<string> progress)
    {
        progress.Report($"Сваляне на {title}…");
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{title} не се свали ({(int)response.StatusCode}).");
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(target);
        var buffer = new byte[1 << 16];
        long done = 0;
        var shown = -1L;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            var step = total > 0 ? done * 100 / total.Value : done >> 24;
            if (step != shown)
            {
                shown = step;
                progress.Report(total > 0
                    ? $"Сваляне на {title}: {step}%"
                    : $"Сваляне на {title}: {done >> 20} MB");
            }
        }
    }
}
