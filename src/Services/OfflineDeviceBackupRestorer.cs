using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services;
public sealed class OfflineDeviceBackupRestorer
{
    private readonly DatabaseService _db;
    private readonly TelbebexDbService _telbebexDb;
    private readonly GlobalGoodsPlatformClient _globalGoods = new();
    // Един и същи clientOpId не трябва да стига до дубли в Telbebex.
    private static readonly SemaphoreSlim KeyedOperationLock = new(1, 1);
    /// <summary>Как завърши един ред от бекъпа.</summary>
    private enum RestoreKind { Created, Duplicate }

    /// <summary>Какво е намерено в Telbebex под номера на документ от бекъпа.</summary>
    private enum ExistingDocumentKind { Missing, SameContent, DifferentContent }

    /// <summary>Резултат от обработката на един ред от бекъпа. <c>Created</c> — редът е записан сега;
    /// <c>Duplicate</c> — в Telbebex вече стои документ със същото съдържание.
    /// <c>AddToRestoreLock</c> казва дали редът влиза в защитата срещу повторна аварийна синхронизация.</summary>
    private readonly struct RestoreEntryResult
    {
        public RestoreKind Kind { get; init; }
        public string? Note { get; init; }
        public bool AddToRestoreLock { get; init; }
        public static RestoreEntryResult Created(string? note = null)
            => new() { Kind = RestoreKind.Created, Note = note, AddToRestoreLock = true };

        public static RestoreEntryResult Duplicate(string? note, bool addToLock = true)
            => new() { Kind = RestoreKind.Duplicate, Note = note, AddToRestoreLock = addToLock };
    }

    public OfflineDeviceBackupRestorer(DatabaseService db, TelbebexDbService telbebexDb)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _telbebexDb = telbebexDb ?? throw new ArgumentNullException(nameof(telbebexDb));
    }
    public async Task<OfflineDeviceBackupRestoreResult> RestoreLatestAsync(string deviceId, CancellationToken ct = default)
    {
        var result = new OfflineDeviceBackupRestoreResult();
        if (!OfflineDeviceBackupStore.TryLoadLatest(deviceId, out var backup, out _))
        {
            result.Failed = 1;
            result.StoppedOnError = true;
            result.Errors.Add("Няма бекъп за това устройство.");
            return result;
        }

        // Only rows with an empty, PENDING or ERROR status (case-insensitive) are replayed; other
        // statuses are skipped, and so are rows that an earlier pass already put into the restore
        // lock. They run in Id order, with creation time deciding ties, so created objects exist
        // before the rows that refer to them.
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (OfflineDeviceBackupStore.TryLoadRestoreLock(deviceId, out var restoreLock))
            foreach (var e in restoreLock!.Entries)
                locked.Add(OfflineDeviceBackupStore.RestoreEntryKey(e));
        var pending = (backup.Outbox ?? new List<OfflineDeviceBackupOutboxItem>())
            .Where(e =>
            {
                var st = (e.Status ?? "").Trim().ToUpperInvariant();
                return (st == "" || st == "PENDING" || st == "ERROR")
                       && !locked.Contains(OfflineDeviceBackupStore.RestoreEntryKey(OfflineDeviceBackupStore.ToRestoredEntry(e)));
            })
            .OrderBy(e => e.Id)
            .ThenBy(e => e.CreatedAtEpochMs)
            .ToList();

        if (pending.Count == 0)
        {
            result.Errors.Add("Последният бекъп няма чакащи операции.");
            return result;
        }

        // These maps live only for this pass, so temporary ids from a previous, interrupted pass
        // are not mapped.
        var partnerMap = new Dictionary<int, int>();
        var goodMap = new Dictionary<int, int>();
        // Всичко, което е достигнало първичното (Telbebex) в този проход — записано сега или разпознато като дубликат, че вече е в Telbebex.
        var restoredItems = new List<OfflineDeviceBackupOutboxItem>();

        // The first failing row stops the loop; rows after it are counted in Remaining and are not
        // attempted.
        for (var i = 0; i < pending.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = pending[i];
            try
            {
                var entryResult = await RestoreEntryAsync(entry, partnerMap, goodMap, deviceId);
                if (!string.IsNullOrWhiteSpace(entryResult.Note))
                    result.Notes.Add(entryResult.Note!);
                if (entryResult.Kind == RestoreKind.Duplicate)
                    result.Duplicates++;
                else
                    result.Succeeded++;
                // И двата случая: нищо не е изгубено (Created — записано сега; Duplicate — вече е в Telbebex).
                // Затова редът влиза в restore lock и не се обработва отново при следващо възстановяване.
                restoredItems.Add(entry);
            }
            catch (Exception ex)
            {
                result.Failed++;
                result.StoppedOnError = true;
                result.Remaining = pending.Count - i - 1;
                var label = OfflineDeviceBackupStore.KindLabelBg(entry.Kind);
                var num = entry.ClientAcct > 0 ? $" №{entry.ClientAcct}" : "";
                result.Errors.Add($"{label}{num}: {ex.Message}");
                break;
            }
        }

        // Successful and duplicate rows are written to the restore lock even when the pass stopped
        // on an error. The files are deleted only when no row failed.
        if (restoredItems.Count > 0)
        {
            try
            {
                OfflineDeviceBackupStore.WriteRestoreLock(deviceId, backup, restoredItems);
                // Файловете на бекъпа се трият САМО при чисто завършване (без грешка и без друго спиране). При грешка копието остава като резерв за ръчна намеса.
                if (!result.StoppedOnError && result.Failed == 0)
                {
                    OfflineDeviceBackupStore.DeleteBackupFiles(deviceId);
                    result.BackupDeleted = true;
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add("Защитата срещу повторна синхронизация не се записа: " + ex.Message);
            }
        }

        try
        {
            // Falls back to user 1 when the backup has no positive user id.
            var uid = backup.UserId > 0 ? backup.UserId : 1;
            var msg = $"Аварийна синхронизация от бекъп устройство {backup.DeviceId}: " +
                      $"успешни={result.Succeeded}, дубликати={result.Duplicates}, грешки={result.Failed}.";
            await _telbebexDb.InsertApplicationLogAsync(uid, msg, "MobileDeviceManager");
        }
        catch
        {
            // лог-записа не трябва да проваля възстановяването
        }

        return result;
    }

    private async Task<RestoreEntryResult> RestoreEntryAsync(
        OfflineDeviceBackupOutboxItem entry,
        Dictionary<int, int> partnerMap,
        Dictionary<int, int> goodMap,
        string deviceId)
    {
        var kind = (entry.Kind ?? "").Trim().ToUpperInvariant();
        // Remapping happens before parsing, so this row uses the ids created by earlier rows in
        // the same pass. That only works because rows are processed in Id order and goods and
        // partners come before the documents that use them.
        var payload = RemapPayloadJson(entry.PayloadJson, partnerMap, goodMap);

        switch (kind)
        {
            case "GOOD":
                return await RestoreGoodAsync(payload, goodMap);
            case "PARTNER":
                return await RestorePartnerAsync(payload, partnerMap);
            case "FAVORITE":
                return await RestoreFavoriteAsync(payload);
            case "SETTLEMENT":
                return await RestoreSettlementAsync(payload);
            case "FISCAL_ECR":
                return await RestoreFiscalAsync(payload);
            case "DELIVERY_INVOICE":
                return await RestoreDeliveryInvoiceAsync(payload);
            case "INVOICE":
                return await RestoreInvoiceAsync(payload);
            case "CREDIT_NOTE_INVOICE":
                return await RestoreCreditNoteInvoiceAsync(payload);
            case "SALE":
            case "DELIVERY":
            case "STORNO":
            case "CREDIT":
            case "RECLAMATION":
                return await RestoreOperationAsync(payload, deviceId);
            default:
                throw new InvalidOperationException("Непознат вид операция: " + entry.Kind);
        }
    }

    private async Task<RestoreEntryResult> RestoreGoodAsync(string payloadJson, Dictionary<int, int> goodMap)
    {
        var root = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var localId = root.Value<int?>("local_good_id") ?? 0;
        var request = root["request"]?.ToObject<CreateGoodRequest>()
                      ?? throw new InvalidOperationException("Празен payload за стока.");

        var newId = await WithObjectRouteAsync(
            request.ObjectId,
            0,
            () => _telbebexDb.CreateGoodAsync(request));

        var newIdInt = ReadDynamicId(newId);
        if (newIdInt <= 0)
            throw new InvalidOperationException("Стоката е записана, но липсва ID.");
        // Only negative ids are temporary ids issued by the device, so only those are mapped;
        // later rows that refer to them are rewritten by RemapPayloadJson. Example: local -5
        // created as 812 means good_id -5 in later payloads becomes 812.
        if (localId < 0)
            goodMap[localId] = newIdInt;

        return RestoreEntryResult.Created();
    }

    private async Task<RestoreEntryResult> RestorePartnerAsync(string payloadJson, Dictionary<int, int> partnerMap)
    {
        var root = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var localId = root.Value<int?>("local_partner_id") ?? 0;
        var request = root["request"]?.ToObject<CreatePartnerRequest>()
                      ?? throw new InvalidOperationException("Празен payload за партньор.");

        var created = await WithObjectRouteAsync(
            request.ObjectId,
            0,
            () => _telbebexDb.CreatePartnerAsync(request));

        var newIdInt = ReadDynamicId(created);
        if (newIdInt <= 0)
            throw new InvalidOperationException("Партньорът е записан, но липсва ID.");
        // Same rule as for goods: only a negative local id gets a mapping to the new partner id.
        if (localId < 0)
            partnerMap[localId] = newIdInt;

        return RestoreEntryResult.Created();
    }

    private async Task<RestoreEntryResult> RestoreFavoriteAsync(string payloadJson)
    {
        var root = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var action = (root.Value<string>("action") ?? "").Trim().ToUpperInvariant();
        var obj = root["request"] as JObject
                  ?? throw new InvalidOperationException("Празен payload за любими.");
        var partnerId = obj.Value<int?>("partner_id") ?? 0;
        var goodId = obj.Value<int?>("good_id") ?? 0;
        var objectId = obj.Value<int?>("object_id") ?? 0;
        var userId = obj.Value<int?>("user_id") ?? 0;
        var operatorId = obj.Value<int?>("operator_id") ?? userId;

        if (partnerId <= 0 || goodId <= 0)
            throw new InvalidOperationException("Любими: липсва partner_id или good_id.");

        await WithObjectRouteAsync(objectId, partnerId, async () =>
        {
            if (action == "REMOVE")
                await _telbebexDb.RemovePartnerFavoriteAsync(partnerId, goodId);
            else
                await _telbebexDb.AddPartnerFavoriteAsync(partnerId, goodId, objectId, userId, operatorId);
            return 0;
        });

        return RestoreEntryResult.Created();
    }

    private async Task<RestoreEntryResult> RestoreSettlementAsync(string payloadJson)
    {
        var request = JsonConvert.DeserializeObject<SettlePaymentsRequest>(payloadJson)
                      ?? throw new InvalidOperationException("Празен payload за разплащане.");

        await WithObjectRouteAsync(
            request.ObjectId,
            request.PartnerId,
            () => _telbebexDb.SettlePartnerPaymentsAsync(request));

        return RestoreEntryResult.Created();
    }

    private async Task<RestoreEntryResult> RestoreFiscalAsync(string payloadJson)
    {
        var request = JsonConvert.DeserializeObject<RecordEcrReceiptRequest>(payloadJson)
                      ?? throw new InvalidOperationException("Празен payload за фискален бон.");

        await WithObjectRouteAsync(
            request.ObjectId,
            0,
            async () =>
            {
                await _telbebexDb.RecordEcrReceiptAsync(request);
                return 0;
            });

        return RestoreEntryResult.Created();
    }

    private async Task<RestoreEntryResult> RestoreDeliveryInvoiceAsync(string payloadJson)
    {
        var request = JsonConvert.DeserializeObject<CreateDeliveryInvoiceReceiptRequest>(payloadJson)
                      ?? throw new InvalidOperationException("Празен payload за доставна фактура.");

        try
        {
            await WithObjectRouteAsync(
                request.ObjectId,
                request.PartnerId,
                () => _telbebexDb.CreateDeliveryInvoiceReceiptAsync(request));
            return RestoreEntryResult.Created();
        }
        catch (Exception ex) when (IsDeliveryInvoiceAlreadyRegistered(ex.Message))
        {
            return RestoreEntryResult.Duplicate(null);
        }
    }

    private async Task<RestoreEntryResult> RestoreInvoiceAsync(string payloadJson)
    {
        var root = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        // Accepts either a wrapper holding a "request" object or a bare request payload.
        var request = root["request"]?.ToObject<CreateInvoiceRequest>()
                      ?? JsonConvert.DeserializeObject<CreateInvoiceRequest>(payloadJson)
                      ?? throw new InvalidOperationException("Празен payload за фактура.");
        var invN = root.Value<string>("invoice_number")?.Trim();
        if (!string.IsNullOrWhiteSpace(invN))
            request.RequestedInvoiceNumber = invN;
        // Gaps in invoice numbering are allowed so that a number reserved offline can be written
        // as is, even if the sequence has moved on.
        request.AllowInvoiceNumberGap = true;

        try
        {
            await WithObjectRouteAsync(
                request.ObjectId,
                request.PartnerId,
                () => _telbebexDb.CreateInvoiceAsync(request));
            return RestoreEntryResult.Created();
        }
        catch (Exception ex) when (IsSaleAlreadyInvoiced(ex.Message))
        {
            return RestoreEntryResult.Duplicate(null);
        }
    }

    private async Task<RestoreEntryResult> RestoreCreditNoteInvoiceAsync(string payloadJson)
    {
        var root = JObject.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var request = root["request"]?.ToObject<CreateCreditNoteRequest>()
                      ?? throw new InvalidOperationException("Празен payload за КИ фактура.");
        var ciN = root.Value<string>("credit_note_number")?.Trim();
        if (!string.IsNullOrWhiteSpace(ciN))
            request.RequestedCreditNoteNumber = ciN;
        // Same as for invoices: gaps are allowed so the credit note keeps its offline number.
        request.AllowCreditNoteNumberGap = true;

        try
        {
            await WithObjectRouteAsync(
                request.ObjectId,
                request.PartnerId,
                () => _telbebexDb.CreateCreditNoteAsync(request));
            return RestoreEntryResult.Created();
        }
        catch (Exception ex) when (IsCreditNoteAlreadyIssued(ex.Message))
        {
            return RestoreEntryResult.Duplicate(null);
        }
    }

    private async Task<RestoreEntryResult> RestoreOperationAsync(string payloadJson, string deviceId)
    {
        var lines = ParseOperationLines(payloadJson);
        if (lines == null || lines.Count == 0)
            throw new InvalidOperationException("Празен или невалиден payload за документ.");

        var opKey = lines[0].ClientOpId?.Trim();
        var hasOpKey = !string.IsNullOrEmpty(opKey);
        var requested = lines[0].RequestedAcct ?? 0;

        if (hasOpKey)
            await KeyedOperationLock.WaitAsync();
        try
        {
            if (hasOpKey)
            {
                // Идемпотентност: проверяваме дали ТОЧНО този документ (по clientOpId) вече е записан при предишен проход.
                var cachedAcct = await _db.GetIdempotentOperationAcctAsync(opKey!, lines[0].OperationType);
                // A cached number whose document is now Missing falls through to a normal create.
                // Only matching content is skipped, and differing content stops the pass.
                if (cachedAcct is > 0)
                {
                    var kind = await ClassifyExistingDocumentAsync(lines, cachedAcct.Value);
                    if (kind == ExistingDocumentKind.SameContent)
                        return RestoreEntryResult.Duplicate("Вече е в Telbebex (същото съдържание, качен от устройството).");
                    if (kind == ExistingDocumentKind.DifferentContent)
                    {
                        throw new InvalidOperationException(
                            "Вече съществува в Telbebex, но съдържанието е различно от бекъпа. Записът не е пропуснат. Бекъпът е запазен — проверете ръчно.");
                    }
                }
            }

            int acct;
            try
            {
                acct = await CreateOperationLinesAsync(lines);
            }
            catch (InvalidOperationException ex) when (IsRequestedAcctAlreadyExists(ex.Message) && requested > 0)
            {
                // Номерът е зает: сравняваме съществуващия документ с бекъпа. Номерът не се сменя автоматично.
                var kind = await ClassifyExistingDocumentAsync(lines, requested);
                if (kind == ExistingDocumentKind.SameContent)
                {
                    // Records the key against the number that is already taken, so the next pass
                    // finds it through the cached lookup without hitting the clash again.
                    if (hasOpKey)
                        await _db.SaveIdempotentOperationAsync(opKey!, lines[0].OperationType, requested);
                    return RestoreEntryResult.Duplicate("Вече е в Telbebex със същото съдържание и същия номер.");
                }

                // Номерът е отчетен като зает, но в Telbebex няма документ от този вид (OperType) под него.
                // Бекъпът се запазва и аварийната синхронизация спира за ръчна проверка.
                if (kind == ExistingDocumentKind.Missing)
                {
                    throw new InvalidOperationException(
                        "Номерът е отчетен като зает, но няма документ от този вид (OperType) в Telbebex. Бекъпът е запазен — проверете ръчно.");
                }

                throw new InvalidOperationException(
                    "Номерът вече е зает от друг документ от същия вид в Telbebex (различно съдържание). Аварийната синхронизация е спряна, за да не се загуби продажбата от бекъпа. Номерът не се сменя.");
            }

            // The key is saved only after the create succeeds, so a failed create leaves no key
            // behind and the next pass tries again.
            if (hasOpKey)
                await _db.SaveIdempotentOperationAsync(opKey!, lines[0].OperationType, acct);

            // Best-effort публикуване към глобалната платформа; грешките не спират възстановяването.
            _ = Task.Run(async () =>
            {
                try
                {
                    var s = AppSettings.Load();
                    await _globalGoods.EnqueueOrPushSaleAsync(s, _telbebexDb, acct, lines);
                }
                catch
                {
                    // грешка при публикуване не трябва да проваля възстановяването
                }
            });

            try
            {
                await _db.AddSyncEventLogAsync(
                    "backup_restore_operation",
                    deviceId,
                    lines[0].UserId,
                    lines[0].ObjectId,
                    lines.Count,
                    acct,
                    "success",
                    null,
                    null);
            }
            catch
            {
                // log-от не трябва да провали възстановяването
            }

            return RestoreEntryResult.Created($"Документ №{acct} е записан в Telbebex.");
        }
        finally
        {
            if (hasOpKey)
                KeyedOperationLock.Release();
        }
    }

    private async Task<int> CreateOperationLinesAsync(List<CreateOperationLineDto> lines)
    {
        return await WithObjectAndGroupRouteAsync(
            lines,
            async () =>
            {
                var result = await _telbebexDb.CreateOperationsBatchAsync(lines);
                return result.AccountingDocNum;
            });
    }

    private async Task<ExistingDocumentKind> ClassifyExistingDocumentAsync(
        List<CreateOperationLineDto> lines,
        int accountingDocNum)
    {
        if (lines.Count == 0 || accountingDocNum <= 0)
            return ExistingDocumentKind.Missing;

        return await WithObjectAndGroupRouteAsync(
            lines,
            async () =>
            {
                var existing = (await _telbebexDb.GetOperationsByDocumentAsync(
                    lines[0].OperationType,
                    accountingDocNum))?.ToList() ?? new List<dynamic>();

                if (existing.Count == 0)
                    return ExistingDocumentKind.Missing;

                return OperationDocumentsMatch(lines, existing)
                    ? ExistingDocumentKind.SameContent
                    : ExistingDocumentKind.DifferentContent;
            });
    }

    private static bool OperationDocumentsMatch(
        List<CreateOperationLineDto> backupLines,
        IEnumerable<dynamic> existingRows)
    {
        var existingList = existingRows?.ToList() ?? new List<dynamic>();
        // A differing row count counts as different content, never as missing, because the caller
        // has already found at least one stored row.
        if (existingList.Count == 0 || existingList.Count != backupLines.Count)
            return false;

        var expectedHead = backupLines[0];
        dynamic actualHead = existingList[0];
        if (ReadDynInt(actualHead, "operation_type") != expectedHead.OperationType)
            return false;
        if (ReadDynInt(actualHead, "object_id") != expectedHead.ObjectId)
            return false;
        // A missing partner in the backup is read as 0, which is also what ReadDynInt returns for
        // a null column, so documents with no partner match each other.
        if (ReadDynInt(actualHead, "partner_id") != (expectedHead.PartnerId ?? 0))
            return false;
        var requestedAcct = expectedHead.RequestedAcct ?? 0;
        // The document number is checked only when the backup asked for a specific number;
        // otherwise the stored number is whatever was assigned.
        if (requestedAcct > 0 && ReadDynInt(actualHead, "document_number") != requestedAcct)
            return false;

        // Both sides are sorted the same way, so rows stored in a different order still compare as
        // equal. Quantities are held in thousandths and money in hundredths as whole numbers, so
        // floating error does not break equality.
        var backupRows = backupLines
            .Select(l => new
            {
                l.GoodId,
                Qty = RoundQty(l.Qtty),
                PriceOut = RoundMoney(l.PriceOut),
                PriceIn = RoundMoney(l.PriceIn),
                Disc = RoundMoney(l.Discount),
                LotId = l.LotId ?? 0,
                Lot = NormalizeLot(l.Lot)
            })
            .OrderBy(x => x.GoodId)
            .ThenBy(x => x.LotId)
            .ThenBy(x => x.Qty)
            .ThenBy(x => x.PriceOut)
            .ToList();

        var existingRowsNorm = existingList
            .Select(r => new
            {
                GoodId = ReadDynInt(r, "good_id"),
                Qty = RoundQty(ReadDynDouble(r, "qtty")),
                PriceOut = RoundMoney(ReadDynDouble(r, "price_out")),
                PriceIn = RoundMoney(ReadDynDouble(r, "price_in")),
                Disc = RoundMoney(ReadDynDouble(r, "discount")),
                LotId = ReadDynInt(r, "lot_id"),
                Lot = NormalizeLot(ReadDynString(r, "lot"))
            })
            .OrderBy(x => x.GoodId)
            .ThenBy(x => x.LotId)
            .ThenBy(x => x.Qty)
            .ThenBy(x => x.PriceOut)
            .ToList();

        for (var i = 0; i < backupRows.Count; i++)
        {
            var b = backupRows[i];
            var a = existingRowsNorm[i];
            if (a.GoodId != b.GoodId) return false;
            if (a.Qty != b.Qty) return false;
            if (a.PriceOut != b.PriceOut) return false;
            if (a.PriceIn != b.PriceIn) return false;
            if (a.Disc != b.Disc) return false;
            if (!string.Equals(a.Lot, b.Lot, StringComparison.OrdinalIgnoreCase)) return false;
            // Lot ids of 0 or 1 are ignored in the comparison, so a backup row with no specific
            // lot still matches a stored row that has one; two lot ids are compared only when both
            // are above 1.
            if (b.LotId > 1 && a.LotId > 1 && a.LotId != b.LotId) return false;
        }

        return true;
    }

    /// <summary>
    /// Key matching ignores case. A missing key, null or DBNull gives 0, so a missing column reads
    /// the same as zero.
    /// </summary>
    private static int ReadDynInt(dynamic row, string name)
    {
        if (row is IDictionary<string, object?> map)
        {
            foreach (var kv in map)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) &&
                    kv.Value != null && kv.Value != DBNull.Value)
                    return Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture);
            }
        }

        return 0;
    }

    private static double ReadDynDouble(dynamic row, string name)
    {
        if (row is IDictionary<string, object?> map)
        {
            foreach (var kv in map)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) &&
                    kv.Value != null && kv.Value != DBNull.Value)
                    return Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture);
            }
        }

        return 0;
    }

    private static string ReadDynString(dynamic row, string name)
    {
        if (row is IDictionary<string, object?> map)
        {
            foreach (var kv in map)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) &&
                    kv.Value != null && kv.Value != DBNull.Value)
                    return Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Example: 1.2345 becomes 1235, since halves round away from zero.
    /// </summary>
    private static long RoundQty(double v)
        => (long)Math.Round(v * 1000.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Example: 2.005 becomes 201 only if the double is not slightly below .005; binary
    /// representation can shift such cases.
    /// </summary>
    private static long RoundMoney(double v)
        => (long)Math.Round(v * 100.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Empty and NA (any case) are treated as the same lot.
    /// </summary>
    private static string NormalizeLot(string? lot)
    {
        var t = (lot ?? "").Trim();
        if (t.Length == 0 || string.Equals(t, "NA", StringComparison.OrdinalIgnoreCase))
            return "NA";
        return t;
    }

    /// <summary>
    /// Tries, in order: a bare array, an array encoded as a JSON string, then an object holding
    /// "payload", "rows" or "lines". Returns null when none of them gives any rows.
    /// </summary>
    private static List<CreateOperationLineDto>? ParseOperationLines(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
            return null;

        var trimmed = payloadJson.Trim();
        try
        {
            var direct = JsonConvert.DeserializeObject<List<CreateOperationLineDto>>(trimmed);
            if (direct is { Count: > 0 })
                return direct;
        }
        catch
        {
            // Опитваме по-долу
        }

        try
        {
            var unwrapped = JsonConvert.DeserializeObject<string>(trimmed);
            if (!string.IsNullOrWhiteSpace(unwrapped))
            {
                var inner = JsonConvert.DeserializeObject<List<CreateOperationLineDto>>(unwrapped);
                if (inner is { Count: > 0 })
                    return inner;
            }
        }
        catch
        {
            // Опитваме по-долу
        }

        try
        {
            var token = JToken.Parse(trimmed);
            // Unlike the earlier attempts, an empty array here returns an empty list, which the
            // caller also rejects.
            if (token is JArray arr)
                return arr.ToObject<List<CreateOperationLineDto>>();
            if (token is JObject obj)
            {
                var payload = obj["payload"] ?? obj["rows"] ?? obj["lines"];
                if (payload != null)
                    return payload.ToObject<List<CreateOperationLineDto>>();
            }
        }
        catch
        {
            // Опитахме всички варианти
        }

        return null;
    }

    /// <summary>
    /// Without replication, or without a positive object id, the action runs on the current
    /// connection. With a partner, the route is chosen by object and partner group; otherwise by
    /// object alone. A routing failure throws and stops the pass.
    /// </summary>
    private async Task<T> WithObjectRouteAsync<T>(int objectId, int partnerId, Func<Task<T>> action)
    {
        var settings = AppSettings.Load();
        var router = new SqlConnectionRouter(settings);
        if (!router.IsReplicationEnabled)
            return await action();

        if (objectId <= 0)
            return await action();

        // The object name only helps routing; if the lookup fails, routing goes on with null.
        string? objectName = null;
        try
        {
            using (_telbebexDb.UseConnectionString(router.DefaultConnectionString))
                objectName = await _telbebexDb.GetObjectNameByIdAsync(objectId);
        }
        catch
        {
            // игнорираме
        }

        if (partnerId > 0)
        {
            var initial = router.ResolveForObject(objectId, objectName);
            if (!initial.Ok)
                throw new InvalidOperationException(initial.Error!);

            int partnerGroupId;
            using (_telbebexDb.UseConnectionString(initial.ConnectionString))
                partnerGroupId = await _telbebexDb.GetPartnerGroupIdAsync(partnerId);

            // If the object's database does not know the partner group, it is looked up in the
            // default database.
            if (partnerGroupId <= 0)
            {
                using (_telbebexDb.UseConnectionString(router.DefaultConnectionString))
                    partnerGroupId = await _telbebexDb.GetPartnerGroupIdAsync(partnerId);
            }

            IReadOnlyDictionary<int, string>? groupCodes = null;
            string? resolvedGroupName = null;
            try
            {
                using (_telbebexDb.UseConnectionString(initial.ConnectionString))
                {
                    groupCodes = await _telbebexDb.GetPartnersGroupCodesByIdAsync();
                    resolvedGroupName = await _telbebexDb.GetPartnerGroupNameByIdAsync(partnerGroupId);
                }
            }
            catch
            {
                // игнорираме
            }

            var resolved = router.ResolveForObjectAndGroup(
                objectId,
                partnerGroupId,
                groupCodes,
                objectName,
                resolvedGroupName);
            if (!resolved.Ok)
                throw new InvalidOperationException(resolved.Error!);

            using (_telbebexDb.UseConnectionString(resolved.ConnectionString))
                return await action();
        }

        var objRoute = router.ResolveForObject(objectId, objectName);
        if (!objRoute.Ok)
            throw new InvalidOperationException(objRoute.Error!);
        using (_telbebexDb.UseConnectionString(objRoute.ConnectionString))
            return await action();
    }

    private Task<T> WithObjectAndGroupRouteAsync<T>(
        List<CreateOperationLineDto> lines,
        Func<Task<T>> action)
    {
        var objectId = lines[0].ObjectId;
        var partnerId = lines[0].PartnerId ?? 0;
        return WithObjectRouteAsync(objectId, partnerId, action);
    }

    /// <summary>Заменя временните (отрицателни) ID-та на партньори и стоки от бекъпа с ID-тата, получени при записа им в Telbebex.
    /// Подменят се само свойствата <c>partner_id</c> и <c>good_id</c> в JToken дървото, не по низ,
    /// като се обхождат рекурсивно всички вложени обекти и масиви.</summary>
    private static string RemapPayloadJson(
        string payloadJson,
        Dictionary<int, int> partnerMap,
        Dictionary<int, int> goodMap)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
            return payloadJson ?? "";
        if (partnerMap.Count == 0 && goodMap.Count == 0)
            return payloadJson;

        try
        {
            var token = JToken.Parse(payloadJson);
            RemapIds(token, partnerMap, goodMap);
            return token.ToString(Formatting.None);
        }
        catch
        {
            return payloadJson;
        }
    }

    private static void RemapIds(
        JToken token,
        Dictionary<int, int> partnerMap,
        Dictionary<int, int> goodMap)
    {
        if (token is JArray arr)
        {
            foreach (var item in arr)
                RemapIds(item, partnerMap, goodMap);
            return;
        }

        if (token is not JObject obj)
            return;

        // The whole tree is walked, so ids are rewritten at any depth, for example inside line
        // arrays.
        RemapIntProperty(obj, "partner_id", partnerMap);
        RemapIntProperty(obj, "good_id", goodMap);

        foreach (var prop in obj.Properties().ToList())
            RemapIds(prop.Value, partnerMap, goodMap);
    }

    private static void RemapIntProperty(JObject obj, string name, Dictionary<int, int> map)
    {
        if (map.Count == 0)
            return;
        // Only integer tokens are remapped; ids written as strings stay as they are.
        if (obj[name] == null || obj[name]!.Type != JTokenType.Integer)
            return;
        var value = obj.Value<int>(name);
        if (map.TryGetValue(value, out var mapped))
            obj[name] = mapped;
    }

    /// <summary>
    /// Looks for a dictionary key named id (exact spellings first, then any case), then for dynamic
    /// id or ID properties. Returns 0 when none is found, which the callers treat as failure.
    /// </summary>
    private static int ReadDynamicId(dynamic? source)
    {
        if (source is null)
            return 0;

        if (source is IDictionary<string, object?> map)
        {
            foreach (var key in new[] { "id", "ID", "Id" })
            {
                if (map.TryGetValue(key, out var value) && value is not null && value is not DBNull)
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            foreach (var kv in map)
            {
                if (string.Equals(kv.Key, "id", StringComparison.OrdinalIgnoreCase) &&
                    kv.Value is not null &&
                    kv.Value is not DBNull)
                    return Convert.ToInt32(kv.Value, CultureInfo.InvariantCulture);
            }
        }

        try
        {
            return (int)source.id;
        }
        catch
        {
            // опитваме със свойство ID
        }

        try
        {
            return (int)source.ID;
        }
        catch
        {
            // ignore
        }

        return 0;
    }

    /// <summary>
    /// A number clash is recognised only when the message contains requested_acct together with the
    /// Bulgarian or English "already exists" wording.
    /// </summary>
    private static bool IsRequestedAcctAlreadyExists(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        var normalized = message.ToLowerInvariant();
        return normalized.Contains("requested_acct", StringComparison.Ordinal)
               && (normalized.Contains("вече съществува", StringComparison.Ordinal)
                   || normalized.Contains("already exists", StringComparison.Ordinal));
    }

    private static bool IsSaleAlreadyInvoiced(string? message)
    {
        var normalized = (message ?? "").ToLowerInvariant();
        return normalized.Contains("вече е фактурирана", StringComparison.Ordinal)
               || (normalized.Contains("already", StringComparison.Ordinal)
                   && normalized.Contains("invoic", StringComparison.Ordinal));
    }

    private static bool IsCreditNoteAlreadyIssued(string? message)
    {
        var normalized = (message ?? "").ToLowerInvariant();
        return normalized.Contains("вече има издаден документ", StringComparison.Ordinal)
               || (normalized.Contains("кредитно", StringComparison.Ordinal)
                   && normalized.Contains("вече", StringComparison.Ordinal));
    }

    private static bool IsDeliveryInvoiceAlreadyRegistered(string? message)
    {
        var normalized = (message ?? "").ToLowerInvariant();
        return normalized.Contains("вече е регистрирана", StringComparison.Ordinal)
               || normalized.Contains("вече има регистрирана фактура", StringComparison.Ordinal);
    }
}
