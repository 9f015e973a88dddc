/*
 * Maps the Device entity to a SQLite database file named devices.db under AppSettings.AppDataDir.
 * Each context instance opens that same file. Device.Id is the primary key, DeviceId must be
 * present and unique, and most text columns get an empty-string database default.
 */
using Microsoft.EntityFrameworkCore;
using MobileDeviceManager.Models;
using System.IO;

namespace MobileDeviceManager.Data
{
    public class AppDbContext : DbContext
    {
        public DbSet<Device> Devices { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // The path is rebuilt on every configure call, so a change to AppSettings.AppDataDir
            // affects only contexts created after it.
            var dbPath = Path.Combine(AppSettings.AppDataDir, "devices.db");
            options.UseSqlite($"Data Source={dbPath}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Device>(entity =>
            {
                entity.HasKey(e => e.Id);
                // Because the index is unique, saving a second Device with an existing DeviceId
                // fails at SaveChanges instead of creating a duplicate row.
                entity.HasIndex(e => e.DeviceId).IsUnique();
                entity.Property(e => e.DeviceId).IsRequired();
                // These defaults live in the database schema, so rows inserted without these
                // columns get "" rather than NULL.
                entity.Property(e => e.AndroidId).HasDefaultValue("");
                entity.Property(e => e.InstallId).HasDefaultValue("");
                entity.Property(e => e.DeviceName).HasDefaultValue("");
                entity.Property(e => e.Nickname).HasDefaultValue("");
                entity.Property(e => e.Notes).HasDefaultValue("");
                entity.Property(e => e.ApiToken).HasDefaultValue("");
                entity.Property(e => e.LastAppName).HasDefaultValue("");
                entity.Property(e => e.LastAppVersionName).HasDefaultValue("");
                entity.Property(e => e.LastClientConnectionMode).HasDefaultValue("");
                entity.Property(e => e.ObjectIdsJson).HasDefaultValue("");
                entity.Property(e => e.PackageCode).HasDefaultValue("");
                entity.Property(e => e.LicenseSource).HasDefaultValue("");
            });
        }
    }
}
