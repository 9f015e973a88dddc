/*
 * HTTP handler that registers this manager's database with the GlobalGoods platform and then syncs
 * the catalog. It reads an optional JSON body and resolves the database name and a provider key.
 * Missing default operator, object and partner ids, and a company name, are filled in from the
 * local database before EnsurePartnerAsync is called. A returned API key is stored in AppSettings
 * and persisted through _telbebexDb. The catalog sync runs last, and its outcome goes into the
 * response text instead of failing the request.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        private async Task<IResult> HandleSyncGlobalGoodsIdentity(HttpContext context)
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // An empty body is treated as an empty JSON object, so every field falls back to its
            // default. Malformed JSON throws from Parse.
            JObject request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            AppSettings cfg = AppSettings.Load();
            string baseUrl = request.Value<string>("platform_base_url");
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // The base URL changes only the in-memory settings and reaches disk only through
                // the Save calls below.
                cfg.GlobalGoodsBaseUrl = baseUrl.Trim();
            }

            // The database name comes from _telbebexDb first and falls back to the settings.
            // Without either, nothing is registered.
            string dbName = _telbebexDb.GetConfiguredDatabaseName() ?? cfg.SqlDatabase ?? "";
            if (string.IsNullOrWhiteSpace(dbName))
            {
                return Results.BadRequest(new { error = "Мениджърът няма конфигурирана база." });
            }

            string sqlServer = cfg.SqlServer ?? "";
            (_, string providerKey, _) =
                await _telbebexDb.SyncGlobalGoodsIdentityAsync(cfg, sqlServer, dbName);

            // When the sync gives no provider key, the id from GetOrCreateGlobalGoodsInstallId is
            // used with the "mi/" prefix, so registration always carries a key.
            if (string.IsNullOrWhiteSpace(providerKey))
            {
                string legacyInstallId = cfg.GetOrCreateGlobalGoodsInstallId(sqlServer, dbName);
                providerKey = "mi/" + legacyInstallId;
            }

            // Each id takes the plain key first, then the default_ key, then 0. Zero or negative
            // values are looked up from the database below.
            int operatorId = request.Value<int?>("operator_id") ?? request.Value<int?>("default_operator_id") ?? 0;
            int objectId = request.Value<int?>("object_id") ?? request.Value<int?>("default_object_id") ?? 0;
            int partnerId = request.Value<int?>("partner_id") ?? request.Value<int?>("default_partner_id") ?? 0;
            int? localPartnerId = request.Value<int?>("local_partner_id");

            // With no name supplied, the name is "<db> @ <server>". The checks below compare
            // against exactly this string to decide whether to replace it.
            string name = request.Value<string>("name") ?? $"{dbName} @ {sqlServer}";
            string bulstat = request.Value<string>("bulstat");

            try
            {
                // If the caller did not supply a legal entity, fetch it from this
                // manager's registration so the platform shows a real company name
                // instead of falling back to the database name.
                if (string.IsNullOrWhiteSpace(bulstat)
                    || string.Equals(name, $"{dbName} @ {sqlServer}", StringComparison.Ordinal)
                    || string.Equals(name, dbName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        RegistrationInfoResponse? registration = await _telbebexDb.GetRegistrationAsync();
                        if (registration != null)
                        {
                            if (string.IsNullOrWhiteSpace(bulstat) && !string.IsNullOrWhiteSpace(registration.Bulstat))
                            {
                                bulstat = registration.Bulstat!.Trim();
                            }

                            string company = (registration.Company ?? "").Trim();
                            if (company.Length > 0
                                && (string.Equals(name, $"{dbName} @ {sqlServer}", StringComparison.Ordinal)
                                    || string.Equals(name, dbName, StringComparison.OrdinalIgnoreCase)))
                            {
                                // For example, company "X Ltd" and database "Shop" give the name
                                // "X Ltd (Shop)".
                                name = $"{company} ({dbName})";
                            }
                        }
                    }
                    catch
                    {
                        // Registration is optional.
                    }
                }

                if (objectId <= 0)
                {
                    // The first object with a positive id becomes the default. Rows may be
                    // JObjects or other objects, and the others are converted so that "id" can be
                    // read.
                    foreach (object item in (await _telbebexDb.GetObjectsAsync()).ToList())
                    {
                        JObject row = item as JObject ?? JObject.FromObject(item);
                        if (row.Value<int?>("id") is > 0 and var id)
                        {
                            objectId = id;
                            break;
                        }
                    }
                }

                if (partnerId <= 0)
                {
                    // Only the first 50 partners are scanned, and deleted ones are skipped. If
                    // none qualifies, partnerId stays at its incoming value.
                    foreach (object item in (await _telbebexDb.GetPartnersAsync(null, 50)).ToList())
                    {
                        JObject row = item as JObject ?? JObject.FromObject(item);
                        if (row.Value<bool?>("deleted") == true) continue;
                        if (row.Value<int?>("id") is > 0 and var id)
                        {
                            partnerId = id;
                            break;
                        }
                    }
                }

                if (operatorId <= 0)
                {
                    // Same rule as for partners: the first user that is not deleted and has a
                    // positive id becomes the default operator.
                    foreach (object item in (await _telbebexDb.GetUsersAsync()).ToList())
                    {
                        JObject row = item as JObject ?? JObject.FromObject(item);
                        if (row.Value<bool?>("deleted") == true) continue;
                        if (row.Value<int?>("id") is > 0 and var id)
                        {
                            operatorId = id;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Looking up defaults is best effort.
            }

            (bool ok, JObject? ensureResult, string? err) = await _globalGoods.EnsurePartnerAsync(
                cfg, dbName, name, bulstat, defaultPartnerId: partnerId, defaultObjectId: objectId,
                defaultOperatorId: operatorId, localPartnerId: localPartnerId,
                installKey: providerKey);

            // A failed registration ends the request here, so no settings are saved and no catalog
            // sync runs.
            if (!ok || ensureResult == null)
            {
                return Results.BadRequest(new { error = err ?? "Неуспешна регистрация в платформата." });
            }

            // Keys in both camel case and Pascal case are accepted, here and when building the
            // response below.
            string apiKey = ensureResult.Value<string>("apiKey")
                            ?? ensureResult.Value<string>("ApiKey")
                            ?? "";
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                cfg.GlobalGoodsEnabled = true;
                cfg.GlobalGoodsApiKey = apiKey;
                // The settings file is written only when a base URL is known. Otherwise the key
                // lives only in cfg and is used by this request's catalog sync.
                if (!string.IsNullOrWhiteSpace(cfg.GlobalGoodsBaseUrl))
                {
                    cfg.Save();
                }

                try
                {
                    // A failure to persist is written to the console and does not stop the
                    // request.
                    await _telbebexDb.PersistGlobalGoodsIdentityAsync(apiKey, providerKey, dbName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[GlobalGoods] Configuration persist failed: " + ex.Message);
                }
            }

            string? catalogSummary = null;
            try
            {
                (bool catalogOk, string catalogMessage) = await _globalGoods
                    .SyncCatalogAsync(cfg, _telbebexDb);
                catalogSummary = catalogOk ? catalogMessage : "catalog sync failed: " + catalogMessage;

                if (catalogOk)
                {
                    // Settings are reloaded from disk before the sync time is set and saved, so
                    // that save starts from the stored values rather than from this handler's
                    // copy.
                    cfg = AppSettings.Load();
                    cfg.GlobalGoodsCatalogLastSyncUtc = DateTime.UtcNow;
                    cfg.Save();
                    // The scheduler, when present, is told the same time that was just stored.
                    _catalogSyncScheduler?.NotifySyncSucceeded(cfg.GlobalGoodsCatalogLastSyncUtc!.Value);
                }
            }
            catch (Exception ex)
            {
                catalogSummary = "catalog sync error: " + ex.Message;
            }

            // Once registration has succeeded the response always says ok true. Each default id is
            // the platform's value when it returns one, otherwise the id that was sent.
            return Results.Json(
                new
                {
                    ok = true,
                    created = ensureResult.Value<bool?>("created") ?? ensureResult.Value<bool?>("Created") ?? false,
                    key = ensureResult.Value<string>("key") ?? ensureResult.Value<string>("Key"),
                    name = ensureResult.Value<string>("name") ?? ensureResult.Value<string>("Name"),
                    api_key = apiKey,
                    provider_key = providerKey,
                    default_partner_id = ensureResult.Value<int?>("defaultPartnerId") ?? partnerId,
                    default_object_id = ensureResult.Value<int?>("defaultObjectId") ?? objectId,
                    default_operator_id = ensureResult.Value<int?>("defaultOperatorId") ?? operatorId,
                    catalog = catalogSummary
                }
            );
        }
    }
}
