/*
 * Checks the offline backup restorer's early outcomes: no backup, a backup with nothing pending,
 * and a backup whose rows are all in the restore lock already. SaveBackup replaces any stored
 * backups for a device with one backup. That backup holds a GOOD row and a SALE row, with both
 * rows in the given status.
 */
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Tests;

/// <summary>
/// The restorer's TelbebexDbService has no connection string, so any write it tried would fail
/// the pass with an error: a result with no failure shows that nothing was posted.
/// </summary>
[Collection(AppDataCollection.Name)]
public class OfflineBackupRestoreTests
{
    private static OfflineDeviceBackupRestorer Restorer() => new(new DatabaseService(), new TelbebexDbService());

    private static OfflineDeviceBackupRequest SaveBackup(string deviceId, string status)
    {
        // Deleting first makes this backup the only one, and so the latest, for the device.
        OfflineDeviceBackupStore.DeleteAll(deviceId);
        var backup = new OfflineDeviceBackupRequest
        {
            DeviceId = deviceId,
            ObjectId = 2,
            UserId = 1,
            Outbox =
            {
                new OfflineDeviceBackupOutboxItem
                {
                    // The GOOD payload's local_good_id of -5 is the good_id the SALE payload
                    // refers to, which links the sale to the good created offline.
                    Id = 1, Kind = "GOOD", Status = status, CreatedAtEpochMs = 1_700_000_000_000,
                    PayloadJson = "{\"local_good_id\":-5,\"request\":{\"name\":\"Кафе\",\"object_id\":2}}"
                },
                new OfflineDeviceBackupOutboxItem
                {
                    Id = 2, Kind = "SALE", OperationType = 2, ClientAcct = 41, Status = status, CreatedAtEpochMs = 1_700_000_001_000,
                    PayloadJson = "[{\"operation_type\":2,\"object_id\":2,\"user_id\":1,\"good_id\":-5,\"qtty\":1,\"price_out\":2.5,\"requested_acct\":41,\"client_op_id\":\"op-41\"}]"
                }
            }
        };
        OfflineDeviceBackupStore.Save(backup);
        return backup;
    }

    [Fact]
    public async Task NoBackup_FailsWithItsMessage()
    {
        // Each test uses its own ten-digit device id, so their backup files stay apart.
        OfflineDeviceBackupStore.DeleteAll("5000000001");

        var result = await Restorer().RestoreLatestAsync("5000000001");

        Assert.True(result.StoppedOnError);
        Assert.Equal(new[] { "Няма бекъп за това устройство." }, result.Errors);
    }

    [Fact]
    public async Task NothingPending_ReportsIt()
    {
        SaveBackup("5000000002", "SENT");

        var result = await Restorer().RestoreLatestAsync("5000000002");

        // Nothing pending is not an error stop: no row is attempted, and the message comes back
        // through Errors.
        Assert.False(result.StoppedOnError);
        Assert.Equal(0, result.Succeeded + result.Failed);
        Assert.Equal(new[] { "Последният бекъп няма чакащи операции." }, result.Errors);
    }

    [Fact]
    public async Task RowsAlreadyInRestoreLock_AreNotPostedAgain()
    {
        var backup = SaveBackup("5000000003", "PENDING");
        // A previous pass wrote both rows and put them into the restore lock.
        OfflineDeviceBackupStore.WriteRestoreLock("5000000003", backup, backup.Outbox);

        var result = await Restorer().RestoreLatestAsync("5000000003");

        Assert.Equal(0, result.Failed);
        Assert.False(result.StoppedOnError);
        Assert.Equal(new[] { "Последният бекъп няма чакащи операции." }, result.Errors);
        // The backup stays stored after the pass; the restore lock alone keeps its rows from being
        // posted twice.
        Assert.True(OfflineDeviceBackupStore.TryLoadLatest("5000000003", out _, out _));
    }
}
