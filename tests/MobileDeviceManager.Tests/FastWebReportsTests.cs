/*
 * Drives the reports web host from start to stop. It checks that start is refused on incomplete
 * settings or a missing page, that the page is served, that API calls without a session are
 * refused, and that a restart works after a stop. It also covers the per-user saved report store,
 * the catalogue built from a folder of report XML files, and starting and stopping the bundled
 * reporting server process. The tests share the app-data folder, so anything they move or create
 * is put back in finally blocks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Tests;

[Collection(AppDataCollection.Name)]
public class FastWebReportsTests
{
    /// <summary>
    /// This folder holds index.html, which the host serves, and one subfolder of saved reports per
    /// user id.
    /// </summary>
    private static readonly string ReportsRoot = Path.Combine(AppSettings.AppDataDir, "Fast-WEB-Reports");

    /// <summary>
    /// These settings pass every start check: server, database and password are set, and manager
    /// port 1 differs from the given reports port. Each refusal case clears exactly one of them.
    /// </summary>
    private static AppSettings Settings(int port) => new()
    {
        SqlServer = "sql.example",
        SqlDatabase = "Erp",
        FastWebReportsSqlPassword = "secret",
        FastWebReportsLightPort = port,
        ManagerPort = 1,
    };

    private static async Task AssertRefused(AppSettings settings, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new FastWebReportsHost().StartAsync(settings));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task FastWebReports_StartAsyncRefusesIncompleteSettingsAndMissingPage()
    {
        var port = AppDataCollection.FreePort();
        var noServer = Settings(port);
        noServer.SqlServer = "";
        await AssertRefused(noServer, "Изберете сървър и база в настройките.");

        var noPassword = Settings(port);
        noPassword.FastWebReportsSqlPassword = "";
        await AssertRefused(noPassword, "Първо натиснете „Провери връзката“, за да се създаде FastWebReports.");

        var managerPort = Settings(port);
        // Setting the manager port equal to the reports port is enough to trigger the port-clash
        // refusal.
        managerPort.ManagerPort = port;
        await AssertRefused(managerPort, "Портът на справките съвпада с порта на мениджъра.");

        var page = Path.Combine(ReportsRoot, "index.html");
        // The page is moved aside rather than deleted, so the finally block can put it back for
        // the other tests.
        File.Move(page, page + ".test");
        try
        {
            await AssertRefused(Settings(port), "Липсва страницата на справките.");
        }
        finally
        {
            File.Move(page + ".test", page);
        }
    }

    [Fact]
    public async Task FastWebReports_StartsServesPageRefusesShortPinAndStartsAgainAfterStop()
    {
        var port = AppDataCollection.FreePort();
        var host = new FastWebReportsHost();
        await host.StartAsync(Settings(port));
        Assert.Equal(port, host.Port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var page = File.ReadAllText(Path.Combine(ReportsRoot, "index.html"));
        Assert.Equal(page, await http.GetStringAsync("/"));
        Assert.Equal(page, await http.GetStringAsync("/index.html"));

        // A PIN of "12a" has fewer than four digits, so login answers 400 with an error field in
        // its JSON body.
        var login = await http.PostAsJsonAsync("/api/login", new { user = "Иван", pin = "12a" });
        Assert.Equal(HttpStatusCode.BadRequest, login.StatusCode);
        var error = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
        Assert.Equal("Паролата трябва да са поне 4 цифри.", error);

        // Without a login session, deleting a saved report and printing are refused.
        var delete = await http.DeleteAsync("/api/my-reports/" + Guid.NewGuid().ToString("N"));
        Assert.Equal(HttpStatusCode.Unauthorized, delete.StatusCode);
        var print = await http.PostAsJsonAsync("/api/export/pdf", new { pdfBase64 = Convert.ToBase64String("%PDF-1.4"u8.ToArray()), printer = "P", copies = 2 });
        Assert.Equal(HttpStatusCode.Unauthorized, print.StatusCode);

        // Stop resets Port to 0. The second start on the same port succeeds only if the first
        // listener was released.
        await host.StopAsync();
        Assert.Equal(0, host.Port);
        await host.StartAsync(Settings(port));
        Assert.Equal(page, await http.GetStringAsync("/index.html"));
        await host.StopAsync();
    }

    [Fact]
    public void FastWebReports_SavedReportStoreWritesListsAndDeletesForUser()
    {
        // An unlikely user id keeps this test's folder apart from any real user's folder, and the
        // finally block deletes it.
        const int user = 987654;
        var id = Guid.NewGuid().ToString("N");
        try
        {
            FastWebReportsHost.FastWebReportsCustomStore.Save(user, new FastWebReportsHost.CustomReport
            {
                Id = id,
                Name = "Оборот по обекти",
                Fields = [new FastWebReportsHost.CustomReportField { Id = "Goods.Name", Label = "Стока", Enabled = true }],
                ObjectScope = [2],
            });

            var saved = Assert.Single(FastWebReportsHost.FastWebReportsCustomStore.LoadAll(user), r => r.Id == id);
            Assert.Equal("Оборот по обекти", saved.Name);
            Assert.Equal("Стока", Assert.Single(saved.Fields).Label);
            Assert.Equal([2], saved.ObjectScope);
            // Reports are kept per user, so the next user id does not see this one.
            Assert.DoesNotContain(FastWebReportsHost.FastWebReportsCustomStore.LoadAll(user + 1), r => r.Id == id);

            Assert.True(FastWebReportsHost.FastWebReportsCustomStore.Delete(user, id));
            Assert.DoesNotContain(FastWebReportsHost.FastWebReportsCustomStore.LoadAll(user), r => r.Id == id);
            // Delete returns false once the report is gone, so a repeated delete is reported
            // instead of thrown.
            Assert.False(FastWebReportsHost.FastWebReportsCustomStore.Delete(user, id));
        }
        finally
        {
            Directory.Delete(Path.Combine(ReportsRoot, user.ToString()), true);
        }
    }

    [Fact]
    public void FastWebReports_ErpTemplateCatalogueListsPackFromFolder()
    {
        var folder = Directory.CreateTempSubdirectory("fwr-packs").FullName;
        // The pack id comes from the file name without its extension, and the caption and
        // parameters come from the XML. The field list names the tables that the SQL reads, in the
        // order they appear.
        File.WriteAllText(Path.Combine(folder, "turnover.xml"), """
            <Report>
              <Caption>Оборот по стоки</Caption>
              <SQL>SELECT g.Name, SUM(o.Qtty) FROM Operations o JOIN Goods g ON g.ID = o.GoodID WHERE 1 = 1 $Period GROUP BY g.Name</SQL>
              <Component><Name>Period</Name><Caption>Период</Caption><Type>4</Type><Expression1>AND o.Date &gt;= '@'</Expression1></Component>
            </Report>
            """);
        // The catalogue reads its folder from the saved settings, so the folder is saved here and
        // cleared again in the finally block.
        var settings = AppSettings.Load();
        settings.CustomReportsFolder = folder;
        settings.Save();
        try
        {
            var pack = Assert.Single(TelbebexReportCatalog.List());
            Assert.Equal("turnover", pack.Id);
            Assert.Equal("Оборот по стоки", pack.Caption);
            Assert.Equal("Период", Assert.Single(pack.Params).Caption);
            Assert.Equal(["Operations", "Goods"], TelbebexReportFields.Load("turnover")!.Fields);
        }
        finally
        {
            settings.CustomReportsFolder = "";
            settings.Save();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void FastWebReports_MetabaseStartsWhenInstalled_AndStopsAfterItsPortChanged()
    {
        var root = Path.Combine(AppSettings.AppDataDir, "Metabase");
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        var metabase = new FastWebReportsMetabase();
        // With nothing installed under the root, Start throws.
        Assert.Throws<InvalidOperationException>(() => metabase.Start(new AppSettings { FastWebReportsMetabasePort = 3011 }));

        // A bundled "java" that records its process id and waits, in place of the real runtime.
        var java = Path.Combine(root, "jre", "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(java)!);
        File.WriteAllBytes(Path.Combine(root, "metabase.jar"), [0x50, 0x4B]);
        // The script writes its shell process id to a file named after MB_JETTY_PORT, then execs
        // sleep, so that id stays the one Stop must end. The file name 3011.pid shows that the
        // port comes from the settings.
        File.WriteAllText(java, "#!/bin/sh\necho $$ > \"$MB_JETTY_PORT.pid\"\nexec sleep 60\n");
        // SetUnixFileMode is only available on Unix, so this test needs a Unix system.
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            metabase.Start(new AppSettings { FastWebReportsMetabasePort = 3011 });
            var pidFile = Path.Combine(root, "3011.pid");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).Trim().Length > 0, 5000));
            var pid = int.Parse(File.ReadAllText(pidFile).Trim());

            metabase.Stop(3012); // the port in the settings was changed since the start
            // The process counts as ended once its /proc entry is gone or its stat shows state Z,
            // a finished process not yet reaped.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists($"/proc/{pid}") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "), 5000));
        }
        finally
        {
            metabase.Stop(0);
            Directory.Delete(root, true);
        }
    }
}
