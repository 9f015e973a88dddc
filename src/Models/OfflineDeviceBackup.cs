/*
 * Defines the JSON shape of an offline device backup and the records built around it.
 * OfflineDeviceBackupRequest is the top-level payload, with snake_case names, and holds outbox
 * items, account counters keyed by operation type and object, and sync metadata.
 * OfflineDeviceBackupInfo and OfflineDeviceBackupRestoreResult carry no JSON names and act as
 * in-memory summaries. OfflineDeviceRestoreLock lists the restored entries, each identified by id,
 * operation type, account and creation time. FlexibleLotEndDateJsonConverter reads a nullable date
 * from several text forms and always writes it back as yyyy-MM-dd.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// Гъвкав десериализатор за LotEndDate — понякога идва като dd.MM.yyyy или ISO "2026-06-30".
    /// </summary>
    internal sealed class FlexibleLotEndDateJsonConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// Writing always uses the invariant ISO form, so a value read from dd.MM.yyyy text is
        /// written back as yyyy-MM-dd.
        /// </summary>
        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (!value.HasValue)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unreadable input never throws: numbers, booleans, unparseable strings and blanks all
        /// come back as null. Any time of day is dropped.
        /// </summary>
        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.Date:
                    // A Date token appears when the reader has already turned the string into a
                    // DateTime; .Date strips its time part.
                    return reader.Value is DateTime dt ? dt.Date : null;
                case JsonToken.String:
                    {
                        // Surrounding whitespace is trimmed first, so a blank or whitespace-only
                        // string counts as no date.
                        var s = (reader.Value as string)?.Trim();
                        if (string.IsNullOrEmpty(s))
                            return null;

                        // The exact formats are tried before the general parser, so the ISO form
                        // and the day-first dotted form win over any other reading of the same
                        // text.
                        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
                            return iso;

                        if (DateTime.TryParseExact(s, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var bg))
                            return bg;

                        // As a last resort any invariant-culture date text is accepted, assumed
                        // local, and cut to midnight.
                        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var any))
                            return any.Date;

                        return null;
                    }
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Absent JSON fields keep these defaults: schema_version stays 1, and the device id stays an
    /// empty string.
    /// </summary>
    public class OfflineDeviceBackupRequest
    {
        [JsonProperty("schema_version")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("device_id")]
        public string DeviceId { get; set; } = "";

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("app_version")]
        public string? AppVersion { get; set; }

        [JsonProperty("backup_at")]
        public string? BackupAt { get; set; }

        /// <summary>
        /// Missing outbox or acct_counters arrays in the JSON leave an empty list here, not null.
        /// </summary>
        [JsonProperty("outbox")]
        public List<OfflineDeviceBackupOutboxItem> Outbox { get; set; } = new();

        [JsonProperty("acct_counters")]
        public List<OfflineDeviceBackupAcctCounter> AcctCounters { get; set; } = new();

        [JsonProperty("sync_meta")]
        public OfflineDeviceBackupSyncMeta? SyncMeta { get; set; }
    }

    public class OfflineDeviceBackupOutboxItem
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("client_acct")]
        public int ClientAcct { get; set; }

        [JsonProperty("server_acct")]
        public int? ServerAcct { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = "";

        [JsonProperty("payload_json")]
        public string PayloadJson { get; set; } = "";

        [JsonProperty("status")]
        public string Status { get; set; } = "";

        [JsonProperty("created_at_epoch_ms")]
        public long CreatedAtEpochMs { get; set; }

        [JsonProperty("last_error")]
        public string? LastError { get; set; }
    }

    public class OfflineDeviceBackupAcctCounter
    {
        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("next_acct")]
        public int NextAcct { get; set; }
    }

    public class OfflineDeviceBackupSyncMeta
    {
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }

        [JsonProperty("last_download_at_epoch_ms")]
        public long LastDownloadAtEpochMs { get; set; }

        [JsonProperty("last_upload_at_epoch_ms")]
        public long LastUploadAtEpochMs { get; set; }

        [JsonProperty("data_generation")]
        public long DataGeneration { get; set; }
    }

    /// <summary>
    /// No JsonProperty names here, so if this summary is serialized it uses the C# property names.
    /// </summary>
    public class OfflineDeviceBackupInfo
    {
        public string DeviceId { get; set; } = "";
        public DateTime? BackupAtLocal { get; set; }
        public string? AppVersion { get; set; }
        public int ObjectId { get; set; }
        public int UserId { get; set; }
        public int PendingCount { get; set; }
        public bool HasPreviousCopy { get; set; }
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Kind keys ignore case, so counts for "Sale" and "sale" land in the same bucket.
        /// </summary>
        public Dictionary<string, int> CountsByKind { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The four counters, StoppedOnError and BackupDeleted are separate values, and nothing in this
    /// class ties them together.
    /// </summary>
    public class OfflineDeviceBackupRestoreResult
    {
        public int Succeeded { get; set; }
        public int Duplicates { get; set; }
        public int Failed { get; set; }
        public int Remaining { get; set; }
        public bool StoppedOnError { get; set; }
        public bool BackupDeleted { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Notes { get; set; } = new();
    }

    /// <summary>
    /// Локален lock след успешно restore — спира повторно възстановяване от стар copy.
    /// </summary>
    public class OfflineDeviceRestoreLock
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; } = "";

        [JsonProperty("restored_at")]
        public string? RestoredAt { get; set; }

        [JsonProperty("backup_at")]
        public string? BackupAt { get; set; }

        [JsonProperty("entries")]
        public List<OfflineDeviceBackupRestoredEntry> Entries { get; set; } = new();
    }

    /// <summary>
    /// Mirrors an outbox item's identifying fields and adds client_op_id, which may be null.
    /// </summary>
    public class OfflineDeviceBackupRestoredEntry
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("operation_type")]
        public int OperationType { get; set; }

        [JsonProperty("client_acct")]
        public int ClientAcct { get; set; }

        [JsonProperty("created_at_epoch_ms")]
        public long CreatedAtEpochMs { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; } = "";

        [JsonProperty("client_op_id")]
        public string? ClientOpId { get; set; }
    }
}
