/*
 * Pushes goods, sale documents and product and partner link changes from the local database to a
 * remote platform over HTTP, and reads inbox mappings, link lists and barcode suggestions back
 * from it. Most public methods first check IsConfigured, then build a JSON body and call
 * PostJsonAsync or GetAsync. Those two send the per-manager key in an X-Api-Key header and return
 * an (ok, body, err) tuple instead of throwing. The catalog sync and sale methods first refresh
 * the platform identity through the db service and reload settings from disk, so the configuration
 * check sees any key that step wrote. Sales that fail for a transient reason go into a JSON file
 * queue guarded by one static lock, and FlushQueueAsync resends them and merges the result with
 * records queued in the meantime.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using MobileDeviceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>
/// Изходящ клиент към Global Goods платформата (per-manager API key).
/// </summary>
public sealed class GlobalGoodsPlatformClient
{
    /// <summary>URL на платформата по подразбиране.</summary>
    public const string EmbeddedGlobalGoodsBaseUrl = "https://platform.example";

    /// <summary>
    /// One static client is shared by every instance and call. The 60 second timeout applies to
    /// each request, and a timeout surfaces as an exception that PostJsonAsync, GetAsync and the
    /// enrolment methods turn into an err string.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// Serialises access to the queue file within this process. It is held only around LoadQueue
    /// and SaveQueue and never across an await, so FlushQueueAsync sends with the lock released and
    /// re-reads the file afterwards.
    /// </summary>
    private static readonly object QueueLock = new();

    /// <summary>
    /// Ключ за регистрация през <c>/api/partners/ensure</c>; вж. <see cref="ResolveEnsureApiKey"/>.
    /// </summary>
    private const string EmbeddedGlobalGoodsEnrollApiKey =
        "YOUR_GLOBAL_GOODS_ENROLL_API_KEY_PLACEHOLDER";

    /// <summary>
    /// Recomputed on every access from AppSettings.AppDataDir. LoadQueue, SaveQueue and Enqueue all
    /// go through it.
    /// </summary>
    private static string QueuePath =>
        Path.Combine(AppSettings.AppDataDir, "globalgoods-sale-queue.json");

    /// <summary>
    /// All three conditions must hold. PostJsonAsync and GetAsync call Trim on the base URL and the
    /// API key without a null check, so every public caller runs this first.
    /// </summary>
    public bool IsConfigured(AppSettings settings)
        => settings.GlobalGoodsEnabled
           && !string.IsNullOrWhiteSpace(settings.GlobalGoodsBaseUrl)
           && !string.IsNullOrWhiteSpace(settings.GlobalGoodsApiKey);

    /// <summary>Пълен catalog sync: всички стоки от Telbebex.</summary>
    public async Task<(bool ok, string message)> SyncCatalogAsync(
        AppSettings settings,
        TelbebexDbService db,
        CancellationToken ct = default)
    {
        // A failure here is swallowed. If it succeeds, the local settings variable is replaced by
        // a fresh AppSettings.Load(), so unsaved changes on the caller's instance are not seen
        // from here on.
        try
        {
            // Falls back from the configured database name to settings.SqlDatabase, then to an
            // empty string.
            var dbName = db.GetConfiguredDatabaseName() ?? settings.SqlDatabase ?? "";
            await db.SyncGlobalGoodsIdentityAsync(settings, settings.SqlServer, dbName).ConfigureAwait(false);
            settings = AppSettings.Load();
        }
        catch
        {
            // Регистрацията при нужда ще си я довърши.
        }

        // If the identity step failed and no key was saved earlier, this returns before any
        // request is sent.
        if (!IsConfigured(settings))
            return (false, "Global Goods не е конфигуриран (Enabled + BaseUrl + ApiKey).");

        // No filters are applied and 20000 is passed as the third argument. Location demand is
        // switched off because only catalog fields are read below.
        var items = (await db.GetGoodsAsync(null, null, 20000, includeLocationDemand: false)
            .ConfigureAwait(false)).ToList();

        var products = new List<object>();
        foreach (var row in items)
        {
            // Rows that are not already JObject are converted with FromObject, so their property
            // names must match the keys read below, such as "id" and "name".
            var jo = row as JObject ?? JObject.FromObject(row);
            // A missing or null id becomes 0 and is skipped by the next check.
            var goodId = jo.Value<int?>("id") ?? 0;
            var name = (jo.Value<string>("name") ?? "").Trim();

            if (goodId <= 0 || name.Length == 0)
                continue; // без ID или без име — няма какво да се синхронизира

            // barcode1 falls back to "barcode" and measure falls back from "measure1" to "measure"
            // through First. quantity is always null. vatGroup is read in snake case first, then
            // camel case.
            products.Add(new
            {
                goodId,
                code = jo.Value<string>("code"),
                barcode1 = First(jo, "barcode1", "barcode"),
                barcode2 = jo.Value<string>("barcode2"),
                barcode3 = jo.Value<string>("barcode3"),
                catalog1 = jo.Value<string>("catalog1"),
                catalog2 = jo.Value<string>("catalog2"),
                catalog3 = jo.Value<string>("catalog3"),
                name,
                measure = First(jo, "measure1", "measure"),
                quantity = (double?)null,
                vatGroup = jo.Value<string>("vat_group") ?? jo.Value<string>("vatGroup")
            });
        }

        // The full sync sends only {products}, without the upsertOnly flag that
        // SyncSelectedGoodsAsync adds. An empty product list is still posted.
        var body = JsonConvert.SerializeObject(new { products });
        var (ok, responseBody, err) = await PostJsonAsync(settings, "/api/catalog/sync", body, ct).ConfigureAwait(false);
        // On failure, err holds either "HTTP {code}: {body}" or an exception message; the raw body
        // is used only when err is null.
        return ok ? (true, responseBody) : (false, err ?? responseBody);
    }

    /// <summary>
    /// Частичен sync на избрани <c>GoodID</c>-та до платформения каталог.
    /// Данните идват директно от <see cref="TelbebexDbService.GetGoodByIdAsync"/>.
    /// </summary>
    public async Task<(bool ok, string message)> SyncSelectedGoodsAsync(
        AppSettings settings,
        TelbebexDbService db,
        IEnumerable<int> localGoodIds,
        CancellationToken ct = default)
    {
        // This is the same identity refresh and settings reload as in SyncCatalogAsync, with the
        // same effect on the settings variable.
        try
        {
            var dbName = db.GetConfiguredDatabaseName() ?? settings.SqlDatabase ?? "";
            await db.SyncGlobalGoodsIdentityAsync(settings, settings.SqlServer, dbName).ConfigureAwait(false);
            settings = AppSettings.Load();
        }
        catch
        {
            // Регистрацията при нужда ще си я довърши.
        }

        if (!IsConfigured(settings))
            return (false, "Global Goods не е конфигуриран (Enabled + BaseUrl + ApiKey).");

        // Drops ids of 1 or less and removes duplicates. For example, [1, 5, 5, 0, 7] becomes [5,
        // 7], so the service good with ID 1 is never sent.
        var ids = (localGoodIds ?? Array.Empty<int>()).Where(id => id > 1).Distinct().ToList();
        // An empty id list after filtering counts as success, and no request is sent.
        if (ids.Count == 0)
            return (true, "Няма стоки за sync.");

        var products = new List<object>();
        foreach (var id in ids)
        {
            JObject? jo = null;
            try
            {
                // An exception from the lookup leaves jo null, so that id is skipped the same way
                // as one that was not found.
                jo = await db.GetGoodByIdAsync(id).ConfigureAwait(false);
            }
            catch
            {
                // ще се брои като липсващ
            }

            if (jo is null)
                continue;

            // A good with a blank name is skipped, just as in the full sync.
            var name = (jo.Value<string>("name") ?? "").Trim();
            if (name.Length == 0)
                continue;

            products.Add(new
            {
                goodId = id,
                code = jo.Value<string>("code"),
                barcode1 = First(jo, "barcode1", "barcode"),
                barcode2 = jo.Value<string>("barcode2"),
                barcode3 = jo.Value<string>("barcode3"),
                catalog1 = jo.Value<string>("catalog1"),
                catalog2 = jo.Value<string>("catalog2"),
                catalog3 = jo.Value<string>("catalog3"),
                name,
                measure = First(jo, "measure1", "measure"),
                quantity = (double?)null,
                vatGroup = jo.Value<string>("vat_group") ?? jo.Value<string>("vatGroup")
            });
        }

        // If none of the requested goods could be read, this is a failure and nothing is posted.
        if (products.Count == 0)
            return (false, "Стоките не са намерени в Telbebex.");

        // upsertOnly = true marks this as a partial sync. Products are otherwise built exactly as
        // in SyncCatalogAsync, except that goodId comes from the requested id.
        var body = JsonConvert.SerializeObject(new { products, upsertOnly = true });
        var (ok, responseBody, err) = await PostJsonAsync(settings, "/api/catalog/sync", body, ct).ConfigureAwait(false);
        return ok
            ? (true, responseBody)
            : (false, err ?? responseBody);
    }

    /// <summary>
    /// Потвърждава продуктов линк от бекофиса; при липсващ каталогов ред прави пълен sync
    /// на каталога и повтаря потвърждаването.
    /// </summary>
    public async Task<(bool ok, string body, string? err)> ConfirmProductLinkEnsuringCatalogAsync(
        AppSettings settings,
        TelbebexDbService db,
        string sellerTenantKey,
        int sellerLocalGoodId,
        int buyerLocalGoodId,
        CancellationToken ct = default)
    {
        // These checks repeat those in ConfirmProductLinkByLocalAsync, so invalid input returns
        // before any catalog sync can be triggered.
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        if (buyerLocalGoodId == 1)
            return (false, "", "Служебна стока (ID=1) не се записва в платформата.");
        if (string.IsNullOrWhiteSpace(sellerTenantKey) || sellerLocalGoodId <= 0 || buyerLocalGoodId <= 0)
            return (false, "", "sellerTenantKey / GoodID са задължителни.");

        // Only one retry happens, and only when the error text matches one of the missing-catalog
        // heuristics below. Any other failure is returned as is.
        var (ok, body, err) = await ConfirmProductLinkByLocalAsync(settings, sellerTenantKey, sellerLocalGoodId, buyerLocalGoodId, ct)
            .ConfigureAwait(false);

        // При липсващ каталогов ред — пълен sync в платформата, после retry на самия confirm.
        if (!ok && (LooksLikeMissingBuyerCatalog(err ?? body) || LooksLikeMissingSellerCatalog(err ?? body)))
        {
            Console.WriteLine("[GlobalGoods] confirm-local: липсва стока в каталога — пълен sync и retry…");
            // A full catalog sync may take a while; its own identity refresh can rewrite the
            // settings file.
            var (cs, cm) = await SyncCatalogAsync(settings, db, ct).ConfigureAwait(false);
            if (cs)
            {
                // Settings are reloaded before the sync time is stamped, so the saved file keeps
                // whatever the sync's identity step wrote. The retry then uses the reloaded
                // instance.
                settings = AppSettings.Load();
                settings.GlobalGoodsCatalogLastSyncUtc = DateTime.UtcNow;
                settings.Save();
                (ok, body, err) = await ConfirmProductLinkByLocalAsync(settings, sellerTenantKey, sellerLocalGoodId, buyerLocalGoodId, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                // When the sync fails, the first confirm failure is returned unchanged.
                Console.WriteLine("[GlobalGoods] full catalog sync failed: " + cm);
            }
        }

        return (ok, body, err);
    }

    /// <summary>
    /// Detects the platform's message about a missing buyer-side catalog row. It lowercases the
    /// text, then requires the Bulgarian stem for "missing" together with either "buyer" or the
    /// stem of "synchronise".
    /// </summary>
    private static bool LooksLikeMissingBuyerCatalog(string? err)
    {
        if (string.IsNullOrWhiteSpace(err))
            return false;
        var e = err.ToLowerInvariant();
        return e.Contains("липсва", StringComparison.Ordinal)
               && (e.Contains("купувач", StringComparison.Ordinal) || e.Contains("синхрониз", StringComparison.Ordinal));
    }

    /// <summary>
    /// Same approach as the buyer check, but pairs "missing" with the Bulgarian word for
    /// "supplier".
    /// </summary>
    private static bool LooksLikeMissingSellerCatalog(string? err)
    {
        if (string.IsNullOrWhiteSpace(err))
            return false;
        var e = err.ToLowerInvariant();
        return e.Contains("липсва", StringComparison.Ordinal)
               && e.Contains("доставчик", StringComparison.Ordinal);
    }

    /// <summary>
    /// Продажба към партньор → изпращане към платформата; при временна грешка — в опашката.
    /// </summary>
    public async Task EnqueueOrPushSaleAsync(
        AppSettings settings,
        TelbebexDbService db,
        int documentNumber,
        IReadOnlyList<CreateOperationLineDto> lines,
        CancellationToken ct = default)
    {
        // A null or empty line list returns silently, with no log entry.
        if (lines is null || lines.Count == 0)
            return;

        // The first line decides for the whole document. Only operation types 2 and 16 are pushed.
        var opType = lines[0].OperationType;
        if (opType != 2 && opType != 16)
            return;
        // Both null and false skip the push, because only an explicit true passes.
        if (lines[0].ElectronicDelivery != true)
            return;

        // Identity refresh and settings reload, swallowing errors, as in SyncCatalogAsync.
        try
        {
            var dbName = db.GetConfiguredDatabaseName() ?? settings.SqlDatabase ?? "";
            await db.SyncGlobalGoodsIdentityAsync(settings, settings.SqlServer, dbName).ConfigureAwait(false);
            settings = AppSettings.Load();
        }
        catch
        {
            // Регистрацията при нужда ще си я довърши.
        }

        // A null PartnerId becomes 0 and is logged as a failure instead of being queued.
        var partnerId = lines[0].PartnerId ?? 0;
        if (partnerId <= 0 || documentNumber <= 0)
        {
            GlobalGoodsLog.SendFailed(documentNumber, null, "Липсва партньор или номер на документ.");
            return;
        }

        if (!IsConfigured(settings))
        {
            GlobalGoodsLog.SendFailed(documentNumber, null,
                "Мениджърът няма включен Global Goods (enabled + URL + API ключ). Провери DraftManager → Запази.");
            return;
        }

        // The partner's bulstat is only known after this payload is built from the partner lookup,
        // which is why the missing-EIK check comes after it.
        var item = await BuildSalePayloadAsync(db, documentNumber, opType, partnerId, lines).ConfigureAwait(false);
        if (item is null)
        {
            GlobalGoodsLog.SendFailed(documentNumber, null, "Не можах да подготвя данните за платформата.");
            return;
        }

        // The bulstat is read back from the built payload, so the same value goes to the log and
        // decides whether the sale is sent.
        var bulstat = item.Value<string>("partnerBulstat");
        if (IsMissingPartnerBulstat(bulstat))
        {
            // Без ЕИК платформата връща 400 — не го слагаме в опашката за вечни retry-та.
            GlobalGoodsLog.SendFailed(documentNumber, bulstat,
                "Липсва ЕИК на партньора — електронната доставка не се праща.");
            return;
        }

        // The compact JSON of the same JObject is what Enqueue stores if this attempt fails
        // transiently.
        var (ok, responseBody, err) = await PostJsonAsync(settings, "/api/documents/sale", item.ToString(Formatting.None), ct).ConfigureAwait(false);
        if (ok)
        {
            // Статусът и publicId от отговора отиват в лога.
            var publishStatus = TryExtract(responseBody, "status", "Status");
            // Builds the log detail from the reply. Status "published" with publicId "abc" gives
            // "статус published, id abc", only the id gives "id abc", and neither gives null. A
            // reply that is not JSON yields null for both values.
            var publicId = TryExtract(responseBody, "publicId", "PublicId");
            GlobalGoodsLog.SendOk(documentNumber, bulstat,
                string.IsNullOrWhiteSpace(publishStatus)
                    ? (string.IsNullOrWhiteSpace(publicId) ? null : "id " + publicId)
                    : "статус " + publishStatus + (string.IsNullOrWhiteSpace(publicId) ? "" : ", id " + publicId));
        }
        else
        {
            // The humanized text is used both for the log and as one input to the
            // permanent-failure check.
            var humanized = HumanizePlatformError(err);
            // Permanent failures are logged and dropped. Everything else, including timeouts and
            // exceptions, goes to the queue.
            if (IsPermanentSaleFailure(humanized, err, responseBody))
            {
                GlobalGoodsLog.SendFailed(documentNumber, bulstat, humanized);
                Console.WriteLine("[GlobalGoods] sale push dropped (permanent): " + err);
            }
            else
            {
                // Enqueue replaces any earlier queued record for the same document number, so only
                // the newest payload is resent.
                Enqueue(item);
                GlobalGoodsLog.SendQueued(documentNumber, bulstat, humanized);
                Console.WriteLine("[GlobalGoods] sale push queued: " + err);
            }
        }
    }

    /// <summary>
    /// Unlike the push path, this uses the settings exactly as passed, with no identity refresh or
    /// reload.
    /// </summary>
    public async Task FlushQueueAsync(AppSettings settings, CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return;

        // The snapshot is taken under the lock. Sending happens outside it, so Enqueue can add
        // records while the flush is running.
        List<JObject> pending;
        lock (QueueLock)
        {
            // Duplicates in the file are collapsed first, keeping the last record for each
            // document number.
            pending = DedupeByDocumentNumber(LoadQueue());
            if (pending.Count == 0)
                return;
        }

        // Махни записите без ЕИК от опашката — платформата ги отхвърля с 400 и retry не помага.
        var withBulstat = new List<JObject>();
        // Counts records removed for a blank bulstat. It feeds the log lines and the final
        // "rejected" total.
        var droppedNoEik = 0;
        // This holds every record handled in this pass by document number, whether sent, dropped or
        // kept. The final merge uses it so records re-read from the file are not counted twice,
        // while a newer payload queued meanwhile for the same document is kept.
        var processedDocNos = new Dictionary<int, JObject>();
        // The first pass only separates records with a bulstat; nothing is sent yet.
        foreach (var item in pending)
        {
            // A missing documentNumber becomes 0. Such records are never added to processedDocNos,
            // so the final merge cannot match them by document.
            var docNo = item.Value<int?>("documentNumber") ?? 0;
            var bulstat = item.Value<string>("partnerBulstat");
            if (IsMissingPartnerBulstat(bulstat))
            {
                // Recording the dropped record lets the final merge discard its copy re-read from
                // the file.
                if (docNo > 0)
                    processedDocNos[docNo] = item;
                droppedNoEik++;
                GlobalGoodsLog.SendFailed(docNo, bulstat,
                    "Липсва ЕИК на партньора — премахната от опашката.");
                continue;
            }

            withBulstat.Add(item);
        }

        // Nothing is left to send. The file is rewritten without any blank-bulstat record, and
        // records queued since the snapshot with a bulstat are kept.
        if (withBulstat.Count == 0)
        {
            // The file is re-read under the lock rather than saving the snapshot, so concurrent
            // enqueues are not lost.
            lock (QueueLock)
                SaveQueue(LoadQueue().Where(x => !IsMissingPartnerBulstat(x.Value<string>("partnerBulstat"))).ToList());
            if (droppedNoEik > 0)
                GlobalGoodsLog.Info($"Опашка: отхвърлени {droppedNoEik} (без ЕИК).");
            return;
        }

        // From here on only records with a bulstat are sent.
        pending = withBulstat;

        GlobalGoodsLog.Info(
            $"Препращане на опашка: {pending.Count} продажби" +
            (droppedNoEik > 0 ? $" (вече отхвърлени без ЕИК: {droppedNoEik})" : "") + "…");

        // Collects the records that failed transiently; they are written back at the end.
        var remaining = new List<JObject>();
        var okCount = 0;
        var droppedPermanent = 0;
        string? lastTransient = null;

        // Records are posted one at a time. A cancellation or timeout comes back from
        // PostJsonAsync as err, is not a permanent failure, and so keeps the record queued.
        foreach (var item in pending)
        {
            var docNo = item.Value<int?>("documentNumber") ?? 0;
            var bulstat = item.Value<string>("partnerBulstat");
            // The record is noted before the post so that the merge treats every outcome, whether
            // sent, dropped or kept, as already handled.
            if (docNo > 0)
                processedDocNos[docNo] = item;

            // Each record is sent exactly as stored, the same JSON the push path would have
            // posted.
            var (ok, respBody, err) = await PostJsonAsync(settings, "/api/documents/sale", item.ToString(Formatting.None), ct).ConfigureAwait(false);
            if (ok)
            {
                okCount++;
                GlobalGoodsLog.FlushOk(docNo, bulstat);
                continue;
            }

            // Classification uses the same rules as EnqueueOrPushSaleAsync, so a record is never
            // queued by one path and dropped by the other for the same reply.
            var humanized = HumanizePlatformError(err);
            // Постоянен отказ — повторното препращане е безсмислено.
            if (IsPermanentSaleFailure(humanized, err, respBody))
            {
                droppedPermanent++;
                GlobalGoodsLog.SendFailed(docNo, bulstat, humanized);
                continue;
            }

            // Временна грешка — записът остава в опашката.
            remaining.Add(item);
            // Only the most recent transient message is kept, as an example for the warning below.
            lastTransient = humanized;
        }

        // Запиши оставащите плюс записите, добавени в опашката междувременно (без вече обработените документи).
        lock (QueueLock)
        {
            // Survivors start as the records kept in this pass, followed by whatever the file
            // holds now.
            var survivors = new List<JObject>(remaining);
            // The file is re-read under the lock because Enqueue may have written to it while the
            // posts were running.
            foreach (var item in LoadQueue())
            {
                var docNo = item.Value<int?>("documentNumber") ?? 0;
                // A file record is skipped only when its JSON equals what this pass handled for
                // that document. For example, if document 42 was sent but a changed payload for 42
                // was queued during the flush, the changed one differs and is kept.
                if (docNo > 0 && processedDocNos.TryGetValue(docNo, out var handled) && JToken.DeepEquals(handled, item))
                    continue;
                // Blank-bulstat records that arrived during the flush are dropped here rather than
                // kept.
                if (IsMissingPartnerBulstat(item.Value<string>("partnerBulstat")))
                    continue;
                survivors.Add(item);
            }
            // A kept transient record and its identical copy from the file collapse into one here.
            // For a changed payload queued during the flush, the file's copy comes later in the
            // list and wins.
            SaveQueue(DedupeByDocumentNumber(survivors));
        }

        // The rejected count adds the missing-EIK drops to the permanent failures. The remaining
        // count covers only this pass's transient failures, not records added meanwhile.
        GlobalGoodsLog.Info(
            $"Опашка резултат: OK={okCount}, отхвърлени={droppedNoEik + droppedPermanent} (без ЕИК/купувач), остават={remaining.Count} (временна грешка).");
        // The warning appears only if something stayed in the queue and a non-blank message was
        // recorded for it.
        if (remaining.Count > 0 && !string.IsNullOrWhiteSpace(lastTransient))
            GlobalGoodsLog.Warn("Опашка — временна грешка (пример): " + lastTransient);
    }

    /// <summary>
    /// Постоянен отказ от платформата — retry не помага.
    /// Кандидати: партньор без ЕИК / ненамерен купувач / 401 / отказан достъп.
    /// </summary>
    internal static bool IsPermanentSaleFailure(string humanized, string? err = null, string? rawBody = null)
    {
        // Null err or rawBody concatenate as empty text. All three parts are searched together, so
        // a match in the humanized text, the raw error or the body is enough.
        var combined = (humanized + " " + err + " " + rawBody).Trim();
        // Empty input means no evidence of a permanent refusal, so the record is treated as
        // transient.
        if (combined.Length == 0)
            return false;

        // The checks are case-insensitive substring matches. For example, "HTTP 404: Buyer not
        // found" is permanent, while "HTTP 500: timeout" falls through to false.
        if (combined.Contains("не е намерен по ЕИК", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("not found by bulstat", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("not found by eik", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("partner not found", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("buyer not found", StringComparison.OrdinalIgnoreCase))
            return true;
        // HumanizePlatformError rewrites any 401 into text containing "Отказан достъп", so a 401
        // counts as permanent even when the body does not say "Unauthorized".
        if (combined.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("Отказан достъп", StringComparison.OrdinalIgnoreCase))
            return true;
        if (combined.Contains("HTTP 401", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Продажба без ЕИК на купувача не се праща към платформата и не влиза в опашката.
    /// </summary>
    private static bool IsMissingPartnerBulstat(string? bulstat)
        => string.IsNullOrWhiteSpace(bulstat);

    /// <summary>
    /// Оставя по един запис (последния) за всеки номер на документ.
    /// </summary>
    private static List<JObject> DedupeByDocumentNumber(List<JObject> items)
    {
        // An empty or single-item list is returned as the same instance, not a copy.
        if (items.Count <= 1)
            return items;

        // A later record for the same document number overwrites an earlier one in the map.
        var map = new Dictionary<int, JObject>();
        var extra = new List<JObject>();

        foreach (var item in items)
        {
            var docNo = item.Value<int?>("documentNumber") ?? 0;
            // Records without a positive document number cannot be grouped, so all of them are
            // kept and appended after the grouped ones.
            if (docNo <= 0)
            {
                extra.Add(item);
                continue;
            }

            map[docNo] = item;
        }

        // Without ungrouped records, the result is just the map values.
        if (extra.Count == 0)
            return map.Values.ToList();

        return map.Values.Concat(extra).ToList();
    }

    /// <summary>
    /// Returns the first key whose value is not blank, trimmed. Null or blank input, text that is
    /// not JSON, and a top-level array all give null.
    /// </summary>
    private static string? TryExtract(string? json, params string[] keys)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // JObject.Parse throws for anything but an object, and the catch below turns that into
            // null.
            var jo = JObject.Parse(json);
            foreach (var key in keys)
            {
                var v = jo.Value<string>(key);
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
        }
        catch
        {
            // не е JSON — връщаме null
        }

        return null;
    }

    /// <summary>
    /// Превръща грешката от платформата в човешко съобщение за диагностиката.
    /// </summary>
    private static string HumanizePlatformError(string? err)
    {
        // The input is the err string from PostJsonAsync, an exception message, or null.
        var e = (err ?? "").Trim();
        if (e.Length == 0)
            return "Неизвестна грешка от платформата.";
        // Only this exact Bulgarian platform message ("buyer not found by EIK") gets a more
        // specific explanation.
        if (e.Contains("Купувачът не е намерен по ЕИК", StringComparison.OrdinalIgnoreCase))
            return "Купувачът не е намерен по ЕИК в платформата (разминаване на ЕИК).";
        // "HTTP 401" is the start of the "HTTP {code}: {body}" error built in PostJsonAsync and
        // GetAsync, so digits 401 inside the body of another status do not count.
        if (e.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            e.StartsWith("HTTP 401", StringComparison.Ordinal))
            return "Отказан достъп (401) — провери API ключа / регистрацията.";
        // Other errors are capped at 240 characters. A 600-character error becomes its first 240
        // characters plus an ellipsis.
        if (e.Length > 240)
            return e[..240] + "…";
        return e;
    }

    /// <summary>
    /// При loopback Global Goods: <c>/api/install/bootstrap</c> връща ключ само при празна БД.
    /// Връща <c>false</c>, ако платформата вече е bootstrap-ната и локалният ключ е изчезнал.
    /// </summary>
    public async Task<(bool ok, string? err)> TryBootstrapAdminKeyAsync(AppSettings settings, CancellationToken ct = default)
    {
        // A stored key of at least 32 characters that is not the literal "change-me-admin-key"
        // counts as present, and the method returns success without a request.
        var current = (settings.GlobalGoodsAdminApiKey ?? "").Trim();
        if (current.Length >= 32 && !string.Equals(current, "change-me-admin-key", StringComparison.Ordinal))
            return (true, null);

        // The trailing slash is trimmed so that the path below does not produce a double slash.
        var baseUrl = (settings.GlobalGoodsBaseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
            return (false, "Липсва Global Goods URL.");
        // Returns false with a null error, so a non-loopback URL is not reported as a problem.
        // EnsurePartnerAsync ignores this result anyway.
        if (!IsLocalPlatformUrl(baseUrl))
            return (false, null); // остави празен ключ → fallback на embedded/enroll в EnsurePartnerAsync

        try
        {
            // The bootstrap request carries no API key header.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/install/bootstrap");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, $"Bootstrap: HTTP {(int)resp.StatusCode}: {body}");

            // An empty body is parsed as an empty object and then fails the key length check. A
            // body that is not an object throws and comes back as the exception message.
            var jo = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var key = (jo.Value<string>("adminApiKey") ?? jo.Value<string>("AdminApiKey") ?? "").Trim();
            // The accepted key needs at least 16 characters. The key is read in camel case first,
            // then Pascal case.
            if (key.Length < 16)
                return (false, "Bootstrap не върна валиден ключ.");

            // The key is written on the passed settings instance and saved to disk, so
            // ResolveEnsureApiKey can use it immediately.
            settings.GlobalGoodsAdminApiKey = key;
            settings.Save();
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static bool IsLocalPlatformUrl(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return false;
        var host = uri.Host ?? "";
        // For IPv6 literals, Uri.Host keeps the brackets, which is why the comparison uses
        // "[::1]".
        return host == "localhost" || host == "127.0.0.1" || host == "[::1]";
    }

    /// <summary>
    /// Ключ за регистрация: първо вградения enroll ключ, иначе локално зададения admin ключ
    /// (ако е зададен и не е default).
    /// </summary>
    private static string ResolveEnsureApiKey(AppSettings settings)
    {
        // The embedded key is used only if it has at least 32 characters after trimming.
        var embedded = EmbeddedGlobalGoodsEnrollApiKey.Trim();
        if (embedded.Length >= 32)
            return embedded;

        // Falls back to the admin key if it has at least 16 characters and is not the literal
        // "change-me-admin-key".
        var legacy = (settings.GlobalGoodsAdminApiKey ?? "").Trim();
        if (legacy.Length >= 16 && !string.Equals(legacy, "change-me-admin-key", StringComparison.Ordinal))
            return legacy;

        // An empty result makes EnsurePartnerAsync fail without sending a request.
        return "";
    }

    /// <summary>Регистрация/обновяване на фирма в Global Goods (без per-manager API ключ).</summary>
    public async Task<(bool ok, JObject? data, string? err)> EnsurePartnerAsync(
        AppSettings settings,
        string databaseName,
        string? displayName = null,
        string? bulstat = null,
        int defaultPartnerId = 0,
        int defaultObjectId = 0,
        int defaultOperatorId = 0,
        int? localPartnerId = null,
        string? adminApiKeyOverride = null,
        string? installKey = null,
        CancellationToken ct = default)
    {
        // A blank URL falls back to the embedded one. It is set on the settings object but reaches
        // disk only if a later step in this method saves the settings.
        var baseUrl = (settings.GlobalGoodsBaseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            baseUrl = EmbeddedGlobalGoodsBaseUrl;
            settings.GlobalGoodsBaseUrl = baseUrl;
        }

        // The database name is required because it is part of both the install key and the body.
        var dbName = (databaseName ?? "").Trim();
        if (dbName.Length == 0)
            return (false, null, "Липсва име на базата.");

        // A non-blank override other than the literal "change-me-admin-key" is trimmed, stored and
        // saved before the key is resolved, so it takes part in ResolveEnsureApiKey.
        if (!string.IsNullOrWhiteSpace(adminApiKeyOverride) &&
            !string.Equals(adminApiKeyOverride, "change-me-admin-key", StringComparison.Ordinal))
        {
            settings.GlobalGoodsAdminApiKey = adminApiKeyOverride.Trim();
            settings.Save();
        }

        // При празна платформена БД вземи admin ключа автоматично (bootstrap само за loopback).
        if (IsLocalPlatformUrl(baseUrl))
            _ = await TryBootstrapAdminKeyAsync(settings, ct).ConfigureAwait(false);

        // Enrolment uses this key, not the per-manager GlobalGoodsApiKey, which is why the request
        // below does not go through PostJsonAsync.
        var apiKey = ResolveEnsureApiKey(settings);
        if (apiKey.Length == 0)
            return (false, null, "Липсва enroll/admin ключ към платформата.");

        // A caller-supplied install key wins; otherwise it is built from the SQL server and
        // database name.
        var key = (installKey ?? "").Trim();
        if (key.Length == 0)
        {
            // GetOrCreateGlobalGoodsInstallId is called with the SQL server and database name, and
            // its result is prefixed as "mi/{id}".
            var id = settings.GetOrCreateGlobalGoodsInstallId(settings.SqlServer, dbName);
            key = $"mi/{id}";
        }

        // partnerName falls back to the database name. A null bulstat or localPartnerId is
        // serialised as JSON null.
        var body = JsonConvert.SerializeObject(new
        {
            installKey = key,
            databaseName = dbName,
            localPartnerId,
            partnerName = string.IsNullOrWhiteSpace(displayName) ? dbName : displayName.Trim(),
            bulstat,
            defaultPartnerId,
            defaultObjectId,
            defaultOperatorId
        });

        try
        {
            // The request is built by hand so that it can carry the enrolment key instead of the
            // per-manager key.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/partners/ensure");
            // TryAddWithoutValidation adds the header even if the key contains characters that
            // strict header validation would reject.
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, null, $"HTTP {(int)resp.StatusCode}: {text}");

            // An empty success body becomes an empty object, so callers always get a non-null data
            // value when ok is true.
            var jo = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            return (true, jo, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// publicId is inserted into the path as given, without escaping.
    /// </summary>
    public async Task<(bool ok, string body, string? err)> GetInboxMappingAsync(
        AppSettings settings,
        string publicId,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        // The return value is the (ok, body, err) tuple from GetAsync.
        return await GetAsync(settings, $"/api/inbox/{publicId}/mapping", ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string body, string? err)> MapInboxLineAsync(
        AppSettings settings,
        string publicId,
        int rowNumber,
        int buyerLocalGoodId,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        // Only the service good ID 1 is rejected here; other non-positive ids are passed through
        // to the platform.
        if (buyerLocalGoodId == 1)
            return (false, "", "Служебна стока (ID=1) не се записва в платформата.");

        // The line is identified by its row number inside the inbox document.
        var body = JsonConvert.SerializeObject(new { rowNumber, buyerLocalGoodId });
        return await PostJsonAsync(settings, $"/api/inbox/{publicId}/map-line", body, ct).ConfigureAwait(false);
    }

    /// <summary>Дефакто линк seller × buyer по локални Номенклатура.GoodID.</summary>
    public async Task<(bool ok, string body, string? err)> ConfirmProductLinkByLocalAsync(
        AppSettings settings,
        string sellerTenantKey,
        int sellerLocalGoodId,
        int buyerLocalGoodId,
        CancellationToken ct = default)
    {
        // The checks match ConfirmProductLinkEnsuringCatalogAsync, so direct callers get the same
        // early errors.
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        if (buyerLocalGoodId == 1)
            return (false, "", "Служебна стока (ID=1) не се записва в платформата.");
        if (string.IsNullOrWhiteSpace(sellerTenantKey) || sellerLocalGoodId <= 0 || buyerLocalGoodId <= 0)
            return (false, "", "sellerTenantKey / GoodID са задължителни.");

        // The link is stated by local good ids on both sides. The platform resolves them through
        // the catalog rows that the sync methods upload.
        var body = JsonConvert.SerializeObject(new
        {
            sellerTenantKey,
            sellerLocalGoodId,
            buyerLocalGoodId
        });
        return await PostJsonAsync(settings, "/api/matching/confirm-local", body, ct).ConfigureAwait(false);
    }

    /// <summary>Развързва продуктови линкове по списък локални Номенклатура.GoodID.</summary>
    public async Task<(bool ok, string body, string? err)> UnlinkBuyerLocalGoodsAsync(
        AppSettings settings,
        IReadOnlyList<int> localGoodIds,
        string? sellerTenantKey = null,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");

        // Ids of 1 or less are dropped and duplicates removed, the same rule as
        // SyncSelectedGoodsAsync.
        var ids = (localGoodIds ?? Array.Empty<int>())
            .Where(id => id > 1)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
            return (false, "", "Няма валидни GoodID.");

        // sellerTenantKey is sent only when it is not blank, so a blank value leaves the property
        // out of the body.
        object payload = !string.IsNullOrWhiteSpace(sellerTenantKey)
            ? new { localGoodIds = ids, sellerTenantKey = sellerTenantKey.Trim() }
            : new { localGoodIds = ids };
        var body = JsonConvert.SerializeObject(payload);
        return await PostJsonAsync(settings, "/api/matching/unlink-local", body, ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string body, string? err)> ListBuyerProductLinksAsync(
        AppSettings settings,
        string? sellerTenantKey = null,
        int limit = 2000,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        // The limit is clamped to between 1 and 2000. For example, 0 becomes 1 and 5000 becomes
        // 2000.
        var query = new List<string> { $"limit={Math.Clamp(limit, 1, 2000)}" };
        if (!string.IsNullOrWhiteSpace(sellerTenantKey))
            query.Add("sellerTenantKey=" + Uri.EscapeDataString(sellerTenantKey.Trim()));
        return await GetAsync(settings, "/api/matching/product-links?" + string.Join("&", query), ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string body, string? err)> ListBuyerPartnerBridgesAsync(
        AppSettings settings,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");
        return await GetAsync(settings, "/api/partners/bridges", ct).ConfigureAwait(false);
    }

    public async Task<(bool ok, string body, string? err)> UnlinkBuyerPartnerBridgesAsync(
        AppSettings settings,
        IReadOnlyList<int> bridgeIds,
        CancellationToken ct = default)
    {
        if (!IsConfigured(settings))
            return (false, "", "Global Goods не е конфигуриран.");

        // Unlike the good id lists, bridge ids only need to be positive, so 1 is allowed.
        var ids = (bridgeIds ?? Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
            return (false, "", "Няма валидни bridgeIds.");

        // The body is {bridgeIds: [...]} with the filtered, de-duplicated ids.
        var body = JsonConvert.SerializeObject(new { bridgeIds = ids });
        return await PostJsonAsync(settings, "/api/partners/unlink-bridges", body, ct).ConfigureAwait(false);
    }

    private async Task<JObject?> BuildSalePayloadAsync(
        TelbebexDbService db,
        int documentNumber,
        int opType,
        int partnerId,
        IReadOnlyList<CreateOperationLineDto> lines)
    {
        // Both stay null if the lookup fails or the partner is not found. A null bulstat then
        // makes the caller log a failure instead of sending.
        string? bulstat = null;
        string? email = null;
        try
        {
            // Partners are fetched with an int.MaxValue argument and scanned for the matching id;
            // the first match wins.
            var partners = (await db.GetPartnersAsync(null, int.MaxValue).ConfigureAwait(false)).ToList();
            foreach (var row in partners)
            {
                var jo = row as JObject ?? JObject.FromObject(row);
                var pid = jo.Value<int?>("id") ?? 0;
                // Rows are converted to JObject as in SyncCatalogAsync before their id is
                // compared.
                if (pid != partnerId)
                    continue;
                bulstat = jo.Value<string>("bulstat");
                // Полето за имейл е `email`, `eMail` или `e_mail` в зависимост от версията.
                email = First(jo, "email", "eMail", "e_mail");
                break;
            }
        }
        catch
        {
            // игнорираме: платформата ще върне грешка, ако липсват данни за партньора
        }

        // Holds metadata for the sale's goods, keyed by good id.
        var goodsById = new Dictionary<int, JObject>();
        try
        {
            // Goods metadata is read for the sale's own goods; a deleted good keeps no metadata.
            foreach (var gid in lines.Select(l => l.GoodId).Where(id => id > 0).Distinct())
            {
                // An exception stops the whole loop. Goods read before it keep their metadata, and
                // the rest fall back to the defaults below.
                var jo = await db.GetGoodByIdAsync(gid).ConfigureAwait(false);
                // A good flagged as deleted is left out, so its line goes out with a placeholder
                // name.
                if (jo != null && jo.Value<bool?>("deleted") != true)
                    goodsById[gid] = jo;
            }
        }
        catch
        {
            // без метаданни — редовете се пращат само с GoodID
        }

        // Every input line produces one output line, in the same order, whether or not metadata
        // was found.
        var outLines = new JArray();
        foreach (var l in lines)
        {
            // Without metadata, code, barcode, catalog and measure are null and the name becomes
            // "Good {id}".
            goodsById.TryGetValue(l.GoodId, out var meta);
            // The VAT rate is read as vat_rate or vatRate. A missing rate stays null and becomes
            // 0.2 in ToTelbebexVatCoefficient.
            var vat = meta?.Value<double?>("vat_rate") ?? meta?.Value<double?>("vatRate");
            outLines.Add(new JObject
            {
                ["goodId"] = l.GoodId,
                ["code"] = meta?.Value<string>("code"),
                ["barcode1"] = meta is null ? null : First(meta, "barcode1", "barcode"),
                ["catalog1"] = meta?.Value<string>("catalog1"),
                ["name"] = meta?.Value<string>("name") ?? $"Good {l.GoodId}",
                ["measure"] = meta is null ? null : First(meta, "measure1", "measure"),
                ["quantity"] = l.Qtty,
                ["priceIn"] = l.PriceIn,
                ["priceOut"] = l.PriceOut,
                ["discount"] = 0d,
                ["vatValue"] = ToTelbebexVatCoefficient(vat),
                ["vatFlag"] = 1,
                ["lotName"] = l.Lot,
                ["lotId"] = l.LotId ?? 1,
                ["serialNo"] = l.LotSerialNo,
                ["endDate"] = l.LotEndDate,
                ["productionDate"] = l.LotProductionDate
            });
        }

        // documentNumber is also the key that Enqueue and DedupeByDocumentNumber use to replace
        // older queued copies.
        return new JObject
        {
            ["documentNumber"] = documentNumber,
            ["operationType"] = opType,
            ["partnerId"] = partnerId,
            ["partnerBulstat"] = bulstat,
            ["partnerEmail"] = email,
            ["lines"] = outLines
        };
    }

    /// <summary>
    /// ДДС ставка като коефициент: проценти (20) → 0.2; стойност под 1 остава.
    /// Без валидна стойност — 0.2.
    /// </summary>
    internal static double ToTelbebexVatCoefficient(double? raw)
    {
        // Null, NaN and infinite values give 0.2.
        if (raw is null || double.IsNaN(raw.Value) || double.IsInfinity(raw.Value))
            return 0.2;

        // The sign is dropped, so -20 is treated like 20 and gives 0.2.
        var d = Math.Abs(raw.Value);
        // A zero rate stays 0.
        if (d <= 0)
            return 0d;
        // Проценти (20) → коефициент (0.2)
        if (d > 1)
            return d / 100d;
        // Values up to and including 1 are taken as coefficients already. For example, 0.09 stays
        // 0.09 and 1 stays 1, while 20 becomes 0.2.
        return d;
    }

    /// <summary>
    /// Never throws. Any exception, including cancellation, gives ok=false, an empty body and the
    /// exception message as err.
    /// </summary>
    private async Task<(bool ok, string body, string? err)> PostJsonAsync(AppSettings settings, string path, string json, CancellationToken ct)
    {
        try
        {
            // This requires IsConfigured to have passed, since a null base URL or key would throw
            // here and come back as err.
            var baseUrl = settings.GlobalGoodsBaseUrl.Trim().TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + path);
            req.Headers.TryAddWithoutValidation("X-Api-Key", settings.GlobalGoodsApiKey.Trim());
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The "HTTP {code}: {body}" format is what HumanizePlatformError and
            // IsPermanentSaleFailure match against, for example "HTTP 401: ...".
            if (!resp.IsSuccessStatusCode)
                return (false, body, $"HTTP {(int)resp.StatusCode}: {body}");
            return (true, body, null);
        }
        catch (Exception ex)
        {
            // The empty body lets callers that fall back from err to body still get a string.
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Same contract and error format as PostJsonAsync, without a request body.
    /// </summary>
    private async Task<(bool ok, string body, string? err)> GetAsync(AppSettings settings, string path, CancellationToken ct)
    {
        try
        {
            var baseUrl = settings.GlobalGoodsBaseUrl.Trim().TrimEnd('/');
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + path);
            req.Headers.TryAddWithoutValidation("X-Api-Key", settings.GlobalGoodsApiKey.Trim());
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, body, $"HTTP {(int)resp.StatusCode}: {body}");
            return (true, body, null);
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Returns the first key whose value is not blank, without trimming. It gives null if none is
    /// set.
    /// </summary>
    private static string? First(JObject jo, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = jo.Value<string>(k);
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }

        return null;
    }

    public async Task<object?> SuggestBarcodeAsync(AppSettings settings, string barcode, CancellationToken ct = default)
    {
        // Returns null for anything other than a confirmed match: not configured, blank barcode,
        // request failure, empty or non-JSON body, or found not true.
        if (!IsConfigured(settings) || string.IsNullOrWhiteSpace(barcode)) return null;
        var path = "/api/catalog/barcode-suggest?barcode=" + Uri.EscapeDataString(barcode.Trim());
        var (ok, body, err) = await GetAsync(settings, path, ct).ConfigureAwait(false);
        // A failed request and an empty body both return null, so the caller cannot tell them
        // apart.
        if (!ok || string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            var jo = JObject.Parse(body);
            // A missing found flag counts as false.
            if (!(jo.Value<bool?>("found") ?? false)) return null;
            return new
            {
                found = true,
                barcode = jo.Value<string>("barcode"),
                suggestedName = jo.Value<string>("suggestedName") ?? jo.Value<string>("SuggestedName"),
                suggestedMeasure = jo.Value<string>("suggestedMeasure") ?? jo.Value<string>("SuggestedMeasure"),
                adminName = jo.Value<string>("adminName") ?? jo.Value<string>("AdminName"),
                topName = jo.Value<string>("topName") ?? jo.Value<string>("TopName"),
                topMeasure = jo.Value<string>("topMeasure") ?? jo.Value<string>("TopMeasure"),
                source = jo.Value<string>("source") ?? jo.Value<string>("Source")
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The read, replace and write happen under one lock, so concurrent enqueues cannot drop each
    /// other's records.
    /// </summary>
    private static void Enqueue(JObject item)
    {
        lock (QueueLock)
        {
            var items = LoadQueue();
            var doc = item.Value<int?>("documentNumber") ?? 0;
            // A newer payload replaces every queued record with the same positive document number.
            // Records without one are always appended.
            if (doc > 0)
                items.RemoveAll(x => (x.Value<int?>("documentNumber") ?? 0) == doc);
            items.Add(item);
            SaveQueue(items);
        }
    }

    /// <summary>
    /// A missing file, unreadable text or invalid JSON all give an empty list, and the next
    /// SaveQueue then overwrites the file.
    /// </summary>
    private static List<JObject> LoadQueue()
    {
        try
        {
            if (!File.Exists(QueuePath))
                return new List<JObject>();
            var text = File.ReadAllText(QueuePath);
            var arr = JArray.Parse(text);
            // Only object entries are kept; other array elements are dropped.
            return arr.OfType<JObject>().ToList();
        }
        catch
        {
            // On any read or parse error the queue is treated as empty.
            return new List<JObject>();
        }
    }

    /// <summary>
    /// Callers hold QueueLock around this. The whole list is written at once, replacing the file's
    /// previous content.
    /// </summary>
    private static void SaveQueue(List<JObject> items)
    {
        Directory.CreateDirectory(AppSettings.AppDataDir);
        var arr = new JArray(items);
        // The items are written as one compact JSON array, the format LoadQueue parses.
        File.WriteAllText(QueuePath, arr.ToString(Formatting.None));
    }
}
