/*
 * Checks when SyncPrimaryReplicationNodeFromLegacySql copies the legacy SQL settings into a
 * primary replication node. It does not copy while replication is off, it does when forced, and it
 * saves only when autoPersist is set. The store and its backup are deleted first, so Load returns
 * defaults.
 */
namespace MobileDeviceManager.Tests;

[Collection(AppDataCollection.Name)]
public class ReplicationSettingsTests
{
    [Fact]
    public void SyncPrimaryNode_OnlyWhenReplicationOnOrForced_AndPersistsOnRequest()
    {
        File.Delete(Path.Combine(AppSettings.AppDataDir, "settings.store"));
        File.Delete(Path.Combine(AppSettings.AppDataDir, "settings.store.bak"));
        var s = new AppSettings { SqlServer = "srv", SqlDatabase = "Erp", SqlUser = "sa", SqlPassword = "p" };

        s.SyncPrimaryReplicationNodeFromLegacySql();
        Assert.Empty(s.SqlReplicationNodes);

        s.SyncPrimaryReplicationNodeFromLegacySql(force: true);
        Assert.Equal("Erp", Assert.Single(s.SqlReplicationNodes).SqlDatabase);
        // Forcing alone does not save, so a fresh load still has no nodes.
        Assert.Empty(AppSettings.Load().SqlReplicationNodes);

        s.SqlReplicationEnabled = true;
        s.SqlDatabase = "Erp2";
        s.SyncPrimaryReplicationNodeFromLegacySql(autoPersist: true);
        var primary = Assert.Single(AppSettings.Load().SqlReplicationNodes);
        Assert.True(primary.IsPrimary);
        Assert.Equal("Erp2", primary.SqlDatabase);
    }
}
