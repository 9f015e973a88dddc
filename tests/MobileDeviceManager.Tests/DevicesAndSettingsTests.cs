/*
 * Runs the devices database through a full add, read, update and delete cycle. It also checks that
 * settings survive a round trip through the store file and that a legacy JSON file is moved into
 * that store. Both tests share the app-data collection, so they run one at a time against the same
 * folder, which the settings test clears first.
 */
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Tests;

[Collection(AppDataCollection.Name)]
public class DevicesAndSettingsTests
{
    [Fact]
    public async Task DevicesDatabase_AddReadUpdateDelete()
    {
        var db = new DatabaseService();
        await db.InitializeAsync();

        // A random id per run keeps this row apart from rows left by other runs or tests that
        // share the database; the slice keeps 12 of the 32 hex digits.
        var deviceId = "T" + Guid.NewGuid().ToString("N")[..12];
        var added = await db.AddOrUpdateDeviceAsync(new Device { DeviceId = deviceId, DeviceName = "Склад 1", ValidUntil = DateTime.Today.AddDays(10) });
        Assert.True(added.Id > 0);

        var read = await db.GetDeviceByIdAsync(deviceId);
        Assert.NotNull(read);
        Assert.Equal("Склад 1", read!.DeviceName);

        read.Nickname = "Каса";
        await db.UpdateDeviceAsync(read);
        Assert.Equal("Каса", (await db.GetDeviceByPkAsync(added.Id))!.Nickname);
        Assert.Contains(await db.GetAllDevicesAsync(), d => d.DeviceId == deviceId);

        await db.DeleteDeviceAsync(added.Id);
        Assert.Null(await db.GetDeviceByIdAsync(deviceId));

        // A new device that the platform gave no id is refused, and so is its retry.
        var androidId = "elm-" + Guid.NewGuid().ToString("N");
        // The second pass shows that the refused creation left nothing behind that would let a
        // retry succeed.
        for (var i = 0; i < 2; i++)
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                db.ResolveOrCreateByAndroidIdAsync(androidId, "ELM", "", issueLocalDeviceIdWhenMissing: false));
    }

    [Fact]
    public void Settings_RoundTripThroughStore_AndLegacyJsonMigrates()
    {
        var dir = AppSettings.AppDataDir;
        var store = Path.Combine(dir, "settings.store");
        var legacy = Path.Combine(dir, "settings.json");
        foreach (var f in new[] { store, store + ".bak", legacy })
            File.Delete(f);

        var settings = AppSettings.Load();
        settings.ManagerPort = 18777;
        settings.Save();
        Assert.True(File.Exists(store));
        Assert.Equal(18777, AppSettings.Load().ManagerPort);

        // With the store and its backup gone, Load falls back to the legacy JSON. It moves that
        // JSON into the store and deletes the JSON file, which the next three asserts check.
        File.Delete(store);
        File.Delete(store + ".bak");
        File.WriteAllText(legacy, "{\"ManagerPort\": 18999}");
        Assert.Equal(18999, AppSettings.Load().ManagerPort);
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(store));
        Assert.Equal(18999, AppSettings.Load().ManagerPort);
    }
}
