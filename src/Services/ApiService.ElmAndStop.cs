/*
 * Refreshes and reports ELM statuses, lists each stored device with its cached ELM channel for
 * admins, pushes sales in the background, and shuts down the hosted web app. The status endpoint
 * first checks the caller's API channel. It then takes a device id from the query string, the JSON
 * body or the single cached channel, and asks ElmChannelCache to refresh. StopAsync holds
 * _stopLock while it stops both schedulers, gives the app ten seconds to stop, then disposes it
 * and the token source. DisposeAppAsync only disposes and clears state, without the lock or the
 * schedulers.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Data.Common;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        private static async Task<IResult> GetElmStatusesAsync(HttpContext context)
        {
            // The ambient channel wins, and the request item is used only when the ambient value
            // is null. An item that is not a string becomes null and fails both checks below.
            var apiChannel = ApiChannelAmbient.Channel ?? context.Items["ApiChannel"] as string;
            if (!string.Equals(apiChannel, "draftmanager", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(apiChannel, "elm", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Json(new { error = "Само DraftManager / ЕЛМ." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            var deviceId = context.Request.Query["device_id"].ToString();

            // Без device_id в заявката: търси се в JSON тялото.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                try
                {
                    // Read or parse failures, such as malformed JSON or a non-object root, are
                    // swallowed and leave deviceId empty, so the channel fallback below decides.
                    var reader = new StreamReader(context.Request.Body);
                    var body = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(body))
                        deviceId = JObject.Parse(body).Value<string>("device_id");
                }
                catch { }
            }

            // Без device_id: само при един канал.
            var channels = ElmChannelCache.List();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                // With exactly one cached channel, its DeviceId is used. With none the request
                // gets 404, and with two or more it gets 400.
                if (channels.Count == 1)
                {
                    deviceId = channels[0].DeviceId;
                }
                else if (channels.Count == 0)
                {
                    return Results.Json(new { error = "Няма ЕЛМ канал за опресняване." },
                        statusCode: StatusCodes.Status404NotFound);
                }
                else
                {
                    return Results.Json(new { error = "Подайте device_id." },
                        statusCode: StatusCodes.Status400BadRequest);
                }
            }

            // A failed refresh still returns whatever is cached, but with status 502. A null
            // cached entry makes device_id, statuses_synced_at and statuses null.
            var (refreshOk, message, cached) = await ElmChannelCache.RefreshStatusesAsync(deviceId);
            return Results.Json(new
            {
                ok = refreshOk,
                message,
                device_id = cached?.DeviceId,
                statuses_synced_at = cached?.StatusesSyncedAt?.ToString("o"),
                statuses = cached?.Statuses.Select(s => new { key = s.Key, label = s.Label }).ToList(),
            }, statusCode: refreshOk ? StatusCodes.Status200OK : StatusCodes.Status502BadGateway);
        }

        /// <summary>Admin: кеширани ЕЛМ канали по устройство.</summary>
        private static IResult GetAdminElmSetup()
        {
            var cached = ElmChannelCache.List();
            using var db = new AppDbContext();
            // All devices are loaded into memory first, so matching against the cached channels
            // runs in-process.
            var rows = db.Devices
                .ToList()
                .Select(d =>
                {
                    // A channel matches on device id or on its instance id equal to the Android
                    // id, ignoring case. When several qualify, the first one wins.
                    var ch = cached.FirstOrDefault(x =>
                        string.Equals(x.DeviceId, d.DeviceId, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.InstanceId, d.AndroidId, StringComparison.OrdinalIgnoreCase));
                    // Devices with no matching channel are still listed, with an empty site URL,
                    // token_ok false and zero statuses.
                    return new
                    {
                        device_id = d.DeviceId,
                        android_id = d.AndroidId,
                        device_name = d.DeviceName,
                        nickname = d.Nickname,
                        site_url = ch?.SiteUrl ?? "",
                        token_ok = !string.IsNullOrWhiteSpace(ch?.CallbackToken),
                        statuses_count = ch?.Statuses?.Count ?? 0,
                        statuses_synced_at = ch?.StatusesSyncedAt?.ToString("o"),
                        last_error = ch?.LastError,
                    };
                })
                .ToList();
            return Results.Json(new
            {
                rows,
            });
        }

        private void PushSaleInBackground(int acct, List<CreateOperationLineDto> lines)
        {
            // The caller does not wait for the push. Exceptions are only written to the console,
            // and no cancellation token is passed.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Settings are reloaded on every push, so a changed setting applies to the
                    // next sale.
                    var settings = AppSettings.Load();
                    await _globalGoods.EnqueueOrPushSaleAsync(settings, _telbebexDb, acct, lines, default);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[GlobalGoods] " + ex.Message);
                }
            });
        }

        private async Task DisposeAppAsync()
        {
            try
            {
                if (_app != null)
                {
                    try
                    {
                        await _app.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // The finally clears the app and cancels, then disposes, _cts even if disposal
                // threw. Each step is wrapped so one failure does not skip the rest.
                _app = null;
                try { _cts?.Cancel(); } catch { }
                try { _cts?.Dispose(); } catch { }
                _cts = null;
            }
        }

        public async Task StopAsync()
        {
            // Concurrent callers are serialized. A second caller finds _app already null and
            // returns without disposing anything twice.
            await _stopLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var app = _app;
                if (app == null)
                    return;

                try
                {
                    try
                    {
                        // The shared token is cancelled before the schedulers are stopped and
                        // cleared.
                        _cts?.Cancel();
                        try { _catalogSyncScheduler?.Stop(); } catch { }
                        _catalogSyncScheduler = null;
                        try { _saleQueueScheduler?.Stop(); } catch { }
                        _saleQueueScheduler = null;
                        // Host stop is capped at ten seconds. A timeout or any other error is
                        // swallowed, and disposal still runs in the finally.
                        using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        await app.StopAsync(stopCts.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    try
                    {
                        await app.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                    // _app is cleared only if it still refers to the instance stopped here, so an
                    // app assigned in the meantime is kept.
                    if (_app == app)
                        _app = null;
                    _cts?.Dispose();
                    _cts = null;
                }
            }
            finally
            {
                // Releasing in the outer finally frees the lock even on the early return when no
                // app is running.
                _stopLock.Release();
            }
        }
    }
}
