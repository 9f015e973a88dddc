/*
 * Covers the reports channel, a device row in the devices database marked by its normalized app
 * name. FastWebReportsDevice finds that row, keeps it, switches it on and off, and checks it for
 * expiry and user access. The helper builds the fixture that each channel test starts from. The
 * last test checks which configured operations columns a table lacks.
 */
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Tests;

[Collection(AppDataCollection.Name)]
public class FastWebReportsDeviceTests
{
    /// <summary>A devices database holding one tablet and the reports channel, created as EnsureAsync creates it.</summary>
    private static async Task<(DatabaseService Db, Device Reports)> DevicesWithReportsChannelAsync(string platformDeviceId = "4711000001")
    {
        var db = new DatabaseService();
        await db.InitializeAsync();
        // Earlier runs may have left channels behind, so every row whose normalized app name marks
        // a channel is deleted first, leaving exactly one for FindAsync to find.
        foreach (var old in await db.GetAllDevicesAsync())
            if (DeviceLicenseRules.NormalizeAppName(old.LastAppName) == "Fast-WEB-Reports")
                await db.DeleteDeviceAsync(old.Id);

        await db.ResolveOrCreateByAndroidIdAsync("tablet-" + Guid.NewGuid().ToString("N")[..8], "FastSale", "Таблет");
        var reports = await db.ResolveOrCreateByAndroidIdAsync(
            FastWebReportsDevice.AndroidIdFor("M1"), "Fast-WEB-Reports", "Fast-WEB-Reports",
            preferredDeviceId: platformDeviceId, issueLocalDeviceIdWhenMissing: true);
        // The resolved row may carry a locally issued id, so the platform id is set here. The
        // channel also starts inactive, which gives SetActiveAsync a change to make.
        reports.DeviceId = platformDeviceId;
        reports.IsActive = false;
        await db.UpdateDeviceAsync(reports);
        return (db, reports);
    }

    [Fact]
    public async Task FindAsync_FindsTheReportsChannel_AndEnsureKeepsItWhenThePlatformRefuses()
    {
        var (db, reports) = await DevicesWithReportsChannelAsync();

        var found = await FastWebReportsDevice.FindAsync(db);
        Assert.Equal(reports.Id, found!.Id);

        // No licence platform here: the existing channel stays, nothing new is issued.
        var kept = await FastWebReportsDevice.EnsureAsync(db, new AppSettings());
        Assert.Equal(reports.Id, kept.Id);
        Assert.Equal("4711000001", kept.DeviceId);

        await db.DeleteDeviceAsync(reports.Id);
        // With the channel deleted and no platform to issue a new id, EnsureAsync throws instead
        // of creating a local row, so FindAsync still finds nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => FastWebReportsDevice.EnsureAsync(db, new AppSettings()));
        Assert.Null(await FastWebReportsDevice.FindAsync(db));
    }

    [Fact]
    public async Task SetActiveAsync_SwitchesTheStoredChannel()
    {
        var (db, reports) = await DevicesWithReportsChannelAsync();

        await FastWebReportsDevice.SetActiveAsync(db, true);
        Assert.True((await db.GetDeviceByPkAsync(reports.Id))!.IsActive);

        await FastWebReportsDevice.SetActiveAsync(db, false);
        Assert.False((await db.GetDeviceByPkAsync(reports.Id))!.IsActive);
    }

    [Fact]
    public void IsExpired_ByValidityRevocationAndOnlineGrace()
    {
        // IsExpired takes no settings argument and reads the work mode from the saved settings, so
        // each mode must be saved before it is checked.
        var settings = AppSettings.Load();
        settings.ManagerWorkMode = AppSettings.ManagerModeOnline;
        settings.Save();

        Assert.False(FastWebReportsDevice.IsExpired(new Device { ValidUntil = DateTime.Today }));
        Assert.False(FastWebReportsDevice.IsExpired(new Device { ValidUntil = null }));
        Assert.False(FastWebReportsDevice.IsExpired(new Device { ValidUntil = DateTime.Today.AddDays(-30), RevokedByPlatform = true }));
        // In online mode, one day past validity is within the grace period; one day more than
        // OnlineExpiredGraceDays past it, the device expires. A null validity, and a revoked row
        // even 30 days past, are not treated as expired.
        Assert.False(FastWebReportsDevice.IsExpired(new Device { ValidUntil = DateTime.Today.AddDays(-1) }));
        Assert.True(FastWebReportsDevice.IsExpired(new Device { ValidUntil = DateTime.Today.AddDays(-1 - DeviceLicenseRules.OnlineExpiredGraceDays) }));

        settings.ManagerWorkMode = AppSettings.ManagerModeOffline;
        settings.Save();
        Assert.True(FastWebReportsDevice.IsExpired(new Device { ValidUntil = DateTime.Today.AddDays(-1) }));

        // Online mode is saved back so that later tests sharing the settings file start from it.
        settings.ManagerWorkMode = AppSettings.ManagerModeOnline;
        settings.Save();
    }

    [Fact]
    public void AllowsUser_AllUsersSelectedListOrSingleUser()
    {
        Assert.True(FastWebReportsDevice.AllowsUser(new Device { UserId = FastWebReportsDevice.AllUsersId }, 9));
        // The all-users marker admits user 9 but refuses user 0.
        Assert.False(FastWebReportsDevice.AllowsUser(new Device { UserId = FastWebReportsDevice.AllUsersId }, 0));

        var listed = new Device { UserId = 3, UserIdsJson = "[5,7]" };
        Assert.True(FastWebReportsDevice.AllowsUser(listed, 7));
        // A user list, when present, takes the place of the single UserId: 7 from the list passes,
        // while 3, the UserId, is refused.
        Assert.False(FastWebReportsDevice.AllowsUser(listed, 3));

        Assert.True(FastWebReportsDevice.AllowsUser(new Device { UserId = 3 }, 3));
        Assert.False(FastWebReportsDevice.AllowsUser(new Device { UserId = 0 }, 3));
    }

    [Fact]
    public void SchemaCheck_ReportsTheConfiguredOperationsColumnsTheTableLacks()
    {
        var ops = new OperationsTableColumns { Qtty = " Quantity ", Note = "Note" };
        var table = new[] { "id", "opertype", "ACCT", "Date", "ObjectID", "PartnerID", "OperatorID", "UserID", "GoodID",
            "Qtty", "Sign", "PriceIn", "PriceOut", "VATIn", "VATOut", "Discount", "CurrencyID", "CurrencyRate",
            "Lot", "LotID", "SrcDocID", "UserRealTime" };

        // Configured names are trimmed before the comparison, so " Quantity " is looked up as
        // Quantity, and both configured columns absent from the table are reported.
        Assert.Equal(new[] { "Note", "Quantity" }, TelbebexDbService.MissingOperationsColumns(ops, table));
        Assert.Empty(TelbebexDbService.MissingOperationsColumns(ops, table.Append("Note").Append("Quantity")));

        // The lines report joins the store as "st": its purchase price is cost as under "s".
        Assert.True(ReportSchema.IsCostKey("src.st.Price"));
    }
}
