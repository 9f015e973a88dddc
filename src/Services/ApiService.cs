/*
 * Runs the device-facing HTTP API inside the manager program, listening on every interface on a
 * configurable port. StartAsync builds and starts the web host with compression, open CORS, a
 * request gate and the routes, then starts two GlobalGoods schedulers and runs two database
 * warmups in the background. If any start step throws, AbandonFailedStartAsync stops whatever is
 * running and clears the state so StartAsync can be tried again. Every request passes
 * RequestGateAsync, which admits it as a token channel or a licensed mobile device, stores the
 * channel and channel device in HttpContext.Items for the handlers, and then writes a log entry.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Compression;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        private readonly DatabaseService _db;
        private readonly TelbebexDbService _telbebexDb;
        /// <summary>
        /// Read only when StartInternalAsync builds the host, so SetPort must be called before
        /// StartAsync to take effect; the info route reports this field.
        /// </summary>
        private int _port = 18701;
        private string _telbebexBaseUrl = "";
        private readonly MobileAppDistribution _mobileApp = new();
        private readonly GlobalGoodsPlatformClient _globalGoods = new();
        private readonly BarcodeBgLookupClient _barcodeBg = new();
        /// <summary>
        /// A non-null value means a host exists; StartAsync refuses to run while it is set, and
        /// AbandonFailedStartAsync clears it.
        /// </summary>
        private WebApplication? _app;
        /// <summary>
        /// Its token is handed to the host's StartAsync, so cancelling it during startup aborts the
        /// bind.
        /// </summary>
        private CancellationTokenSource? _cts;
        private GlobalGoodsCatalogSyncScheduler? _catalogSyncScheduler;
        private GlobalGoodsSaleQueueScheduler? _saleQueueScheduler;
        private const int OnlineExpiredGraceDays = 3;
        private const int DemoUserId = 1;
        private const int DemoObjectId = 2;
        private const string DemoUserNameFallback = "Users.ID=1";
        private const string DemoObjectNameFallback = "Objects.ID=2";
        private readonly SemaphoreSlim _stopLock = new(1, 1);
        public ApiService(DatabaseService db, TelbebexDbService telbebexDb)
        {
            _db = db;
            _telbebexDb = telbebexDb;
        }

        public void SetPort(int port)
        {
            _port = port;
        }

        public async Task StartAsync()
        {
            // Blocks a second start over a live host; after a failed start the field is null
            // again, so a retry is allowed.
            if (_app != null)
                throw new InvalidOperationException("API вече е стартиран.");

            _cts = new CancellationTokenSource();

            try
            {
                await StartInternalAsync();
                // Started only after the host is up and not awaited, so StartAsync returns at
                // once. Each warmup swallows its own exception, so a failed warmup neither fails
                // the start nor stops the other warmup from running.
                _ = Task.Run(async () =>
                {
                    try { await _telbebexDb.WarmupFastSaleIndexesAsync(); } catch { }
                    try { await _telbebexDb.EnsureVatGroupFiscalNamesAsync(); } catch { }
                });
            }
            catch
            {
                // Cleans up before rethrowing, so the caller sees the original exception and the
                // service is left in a restartable state.
                await AbandonFailedStartAsync();
                throw;
            }

        }
        /// <summary>Изчиства състоянието след неуспешен старт, без да беим останал независим сървър.</summary>
        private async Task AbandonFailedStartAsync()
        {
            // Each stop runs in its own try so one failure cannot skip the rest. For example, if
            // constructing the catalog scheduler throws, the sale-queue scheduler is already
            // running and is stopped here.
            try { _catalogSyncScheduler?.Stop(); } catch { }
            try { _saleQueueScheduler?.Stop(); } catch { }
            _catalogSyncScheduler = null;
            _saleQueueScheduler = null;
            try
            {
                // Works on a local copy; the field is nulled afterwards even if stopping or
                // disposing throws, so the guard in StartAsync never stays stuck.
                var app = _app;
                if (app != null)
                {
                    await app.StopAsync();
                    await app.DisposeAsync();
                }
            }
            catch { }
            _app = null;
            try { _cts?.Cancel(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }

        private async Task StartInternalAsync()
        {
            // Empty Args keeps the process command line out of the host configuration; the content
            // root is the executable's folder rather than the working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory,
            });
            // All interfaces: the devices reach the API over the LAN and from outside.
            builder.WebHost.UseUrls($"http://0.0.0.0:{_port}");
            // Property names go out as written (anonymous objects keep their snake_case/camelCase).
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            // Brotli and gzip (the defaults); gzip at its fastest level.
            builder.Services.AddResponseCompression();
            builder.Services.Configure<GzipCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);
            // Any origin, header and method is accepted; access control is left entirely to the
            // request gate.
            builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

            // Assigned before the start so AbandonFailedStartAsync can release a host that failed to bind.
            _app = builder.Build();
            // Compression comes first so the JSON errors written by the gate are also compressed.
            _app.UseResponseCompression();
            // CORS sits before the gate so browser preflight OPTIONS requests are answered without
            // needing a token or a device id.
            _app.UseCors();
            // The gate runs ahead of every mapped handler; handlers rely on it having filled
            // ctx.Items.
            _app.Use(RequestGateAsync);
            MapRoutes(_app);

            // Throws here when the port cannot be bound; the host is already in _app, so the catch
            // in StartAsync can dispose it.
            await _app.StartAsync(_cts!.Token);

            // The schedulers start only after the host is listening. The sale queue starts before
            // the catalog sync.
            _saleQueueScheduler = new GlobalGoodsSaleQueueScheduler(_globalGoods);
            _saleQueueScheduler.Start();
            _catalogSyncScheduler = new GlobalGoodsCatalogSyncScheduler(_globalGoods, _telbebexDb);
            _catalogSyncScheduler.Start();
        }

        /// <summary>
        /// Пропуск на заявките: канал по Bearer токен (manager/ЕЛМ/gala) или мобилно устройство по X-Device-Id
        /// с валиден лиценз. Всяка заявка се записва в ApiRequestLogs.
        /// </summary>
        private async Task RequestGateAsync(HttpContext ctx, RequestDelegate next)
        {
            // device and error are filled in as the checks proceed and are read by the finally
            // block, so even rejected requests are logged with whatever was known.
            var started = Stopwatch.StartNew();
            var path = ctx.Request.Path.Value ?? "";
            var deviceId = NormalizeDeviceId(ctx.Request.Headers["X-Device-Id"].ToString());
            Device? device = null;
            string? error = null;
            try
            {
                // Called by the program itself without a token: health check, port test, QR links.
                if (HttpMethods.IsGet(ctx.Request.Method)
                    && (path.Equals("/api/manager/info", StringComparison.OrdinalIgnoreCase)
                        || path.Equals("/api/mobile-app/apk", StringComparison.OrdinalIgnoreCase)))
                {
                    await next(ctx);
                    return;
                }

                // Admin routes are for this computer only.
                if (path.StartsWith("/api/admin/", StringComparison.OrdinalIgnoreCase) && !IsLoopbackRequest(ctx))
                {
                    error = "Достъпно само от компютъра на Мениджъра.";
                    await Results.Json(new { error }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                    return;
                }

                var settings = AppSettings.Load();
                var auth = ctx.Request.Headers.Authorization.ToString().Trim();
                // "Bearer " is seven characters, so "Bearer abc" yields "abc"; any other scheme or
                // a missing header gives a null token.
                var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..] : null;
                var channel = ChannelPermissionService.ResolveChannelFromToken(settings, token);

                // Restricted channels must be bound to a channel device. Bootstrap paths pass
                // requireReady false so a channel can register before it is ready. The device is
                // read from Items even on denial so the log names it.
                if (channel != null && ChannelPermissionService.IsRestrictedChannel(channel))
                {
                    var access = await EnsureChannelDeviceAccessAsync(ctx, channel, requireReady: !IsChannelBootstrapPath(path));
                    device = ctx.Items["ChannelDevice"] as Device;
                    if (!access.Allowed)
                    {
                        // The denial payload is serialized into error so the log entry carries the
                        // same content the client received.
                        error = JsonConvert.SerializeObject(access.Payload);
                        await Results.Json(access.Payload, statusCode: access.StatusCode).ExecuteAsync(ctx);
                        return;
                    }
                }
                else if (channel == null || deviceId.Length > 0)
                {
                    // A mobile device: known by X-Device-Id and licensed.
                    device = IsValidNumericDeviceId(deviceId) ? await _db.GetDeviceByIdAsync(deviceId) : null;
                    if (device == null)
                    {
                        error = "Непознато устройство или невалиден API ключ.";
                        await Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized).ExecuteAsync(ctx);
                        return;
                    }

                    var (allowed, message) = await EnsureDeviceLicenseAccessAsync(device, settings);
                    if (!allowed)
                    {
                        error = message;
                        await Results.Json(new { error = message }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                        return;
                    }

                    // LastSeen and the client version are recorded only after the license check
                    // passes.
                    device.LastSeen = DateTime.Now;
                    await _db.AddOrUpdateDeviceAsync(device);
                    await TouchClientAppVersionAsync(device.DeviceId, ctx);

                    if (!HttpMethods.IsGet(ctx.Request.Method))
                    {
                        // Buffering lets the body be read here and then rewound to position 0 for
                        // the handler. leaveOpen keeps the reader from disposing the request
                        // stream.
                        ctx.Request.EnableBuffering();
                        var body = await new StreamReader(ctx.Request.Body, leaveOpen: true).ReadToEndAsync();
                        ctx.Request.Body.Position = 0;
                        // A write that matches one already restored from an offline backup for
                        // this device gets 409 and never reaches the handler.
                        if (OfflineDeviceBackupStore.MatchesRestoredWrite(device.DeviceId, path, body))
                        {
                            error = OfflineDeviceBackupStore.EmergencyRestoreError;
                            await Results.Json(new { error }, statusCode: StatusCodes.Status409Conflict).ExecuteAsync(ctx);
                            return;
                        }
                    }

                    // A plain device request gets the Device channel; a channel that came from an
                    // unrestricted token is kept.
                    channel ??= ApiChannelIds.Device;
                }

                ctx.Items["ApiChannel"] = channel;
                // The ambient channel scope stays open for the whole downstream handler and is
                // disposed when it completes.
                using (ApiChannelAmbient.Enter(channel))
                    await next(ctx);
            }
            catch (ChannelPermissionDeniedException ex)
            {
                error = ex.Message;
                // Once the handler has started writing, the status and headers can no longer
                // change, so the error is only logged and the status already sent is what gets
                // recorded.
                if (!ctx.Response.HasStarted)
                    await Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (!ctx.Response.HasStarted)
                    await Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError).ExecuteAsync(ctx);
            }
            finally
            {
                try
                {
                    // Runs for every outcome, including the exempt paths and early returns. When
                    // no device was resolved, the raw header value is logged instead. A logging
                    // failure is swallowed so it cannot replace the response.
                    await _db.AddApiRequestLogAsync(
                        ctx.Request.Method, path, ctx.Response.StatusCode, started.ElapsedMilliseconds,
                        device?.DeviceId ?? deviceId, device?.UserId, device?.ObjectId,
                        ctx.Connection.RemoteIpAddress?.ToString(), ctx.Request.Headers.UserAgent.ToString(),
                        ctx.TraceIdentifier, error);
                }
                catch { }
            }
        }

        private void MapRoutes(WebApplication app)
        {
            // Reachable without a token; it reports version data, the configured port and the
            // mobile-app payload for this request.
            app.MapGet("/api/manager/info", (HttpContext ctx) =>
            {
                var settings = AppSettings.Load();
                return Results.Json(new
                {
                    ok = true,
                    app = ProductBranding.WindowsApplicationTitle,
                    version = ProductBranding.FormatVersionLabel(ProductBranding.AppVersionLabel, ProductBranding.AppHotfixBuild),
                    versionCode = ProductBranding.AppVersionCode,
                    managerId = settings.LicensePlatformManagerId,
                    mode = settings.ManagerWorkMode,
                    port = _port,
                    mobileApp = BuildMobileAppPayload(ctx.Request),
                });
            });

            app.MapGet("/api/mobile-app/apk", (HttpContext ctx) =>
            {
                var bundle = ResolveMobileAppBundleKey(ctx.Request);
                var info = _mobileApp.LoadInfo(bundle);
                // Returns 404 as JSON when no APK exists for the bundle key resolved from the
                // request, or when the stored info is invalid.
                if (info == null || !info.IsValid)
                    return Results.Json(new { error = $"Няма качен APK за {bundle}." }, statusCode: StatusCodes.Status404NotFound);
                return Results.File(info.ApkFullPath, "application/vnd.android.package-archive", Path.GetFileName(info.ApkFullPath));
            });

            app.MapPost("/api/application_log/offline-discard-log", async (HttpContext ctx) =>
            {
                var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                // An empty or blank body is parsed as "{}", and a null result is replaced, so the
                // request always holds default values at worst.
                var request = JsonConvert.DeserializeObject<OfflineDiscardLogRequest>(string.IsNullOrWhiteSpace(raw) ? "{}" : raw)
                              ?? new OfflineDiscardLogRequest();
                // A null fileName is treated below as "not saved to file"; the database line is
                // still attempted and then carries an empty file name.
                var fileName = OfflineDiscardLogStore.Save(BuildOfflineDiscardLogDocument(request));

                // The file and the line in the ERP's application log are each best effort; the line
                // names the file when there is one.
                string? applicationLogError = null;
                try
                {
                    // When the X-App-Name header gives nothing, the default MessageSource of a
                    // fresh ApplicationLogInsertRequest is used.
                    var source = NormalizeClientAppName(ctx.Request.Headers["X-App-Name"].ToString());
                    await _telbebexDb.InsertApplicationLogAsync(request.UserId,
                        BuildOfflineDiscardApplicationLogMessage(request, fileName ?? ""),
                        string.IsNullOrWhiteSpace(source) ? new ApplicationLogInsertRequest().MessageSource : source);
                }
                catch (Exception ex)
                {
                    applicationLogError = ex.Message;
                    ManagerLog.Warn("Офлайн discard лог — ApplicationLog в базата неуспешен: " + ex.Message);
                }

                // Returns 500 only when both the file and the database write failed. If the file
                // saved but the database failed, the response is ok=true with
                // application_log=false and the error message.
                if (fileName == null && applicationLogError != null)
                    return Results.Json(new { ok = false, error = "Логът не е записан нито във файл, нито в базата: " + applicationLogError }, statusCode: StatusCodes.Status500InternalServerError);
                return Results.Json(new { ok = true, file = fileName, application_log = applicationLogError == null, application_log_error = applicationLogError });
            });

            app.MapPost("/api/manager/channel/register", async (HttpContext ctx) =>
            {
                // Only restricted channels get a ChannelDevice from the gate, so a device or
                // unrestricted-token request gets 400 here.
                if (ctx.Items["ChannelDevice"] is not Device device)
                    return Results.BadRequest(new { error = "Каналът не е ЕЛМ/AI." });
                var channel = (string)ctx.Items["ApiChannel"]!;
                var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                // Malformed JSON makes JObject.Parse throw, and the gate's general catch turns
                // that into a 500.
                var body = JObject.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                // Only the Elm channel stores site data; other channels just receive their status
                // and playbook.
                if (string.Equals(channel, ApiChannelIds.Elm, StringComparison.OrdinalIgnoreCase))
                {
                    // The device name comes from the request hint or the body field, falling back
                    // to the stored device name when neither gives one.
                    ElmChannelCache.UpsertSite(device.DeviceId, device.AndroidId,
                        ChannelDeviceService.ReadDeviceNameHint(ctx.Request, body.Value<string>("device_name")) ?? device.DeviceName,
                        body.Value<string>("site_url"), body.Value<string>("callback_token"), body.Value<string>("note_marker_prefix"));
                }
                return Results.Json(new { ok = true, channel, status = ChannelDeviceService.BuildStatusPayload(device), playbook = ManagerAiPlaybookService.Build(channel) });
            });

            app.MapGet("/api/manager/channel/status", (HttpContext ctx) =>
            {
                if (ctx.Items["ChannelDevice"] is not Device device)
                    return Results.BadRequest(new { error = "Каналът не е ЕЛМ/AI." });
                var channel = (string)ctx.Items["ApiChannel"]!;
                return Results.Json(new { ok = true, channel, status = ChannelDeviceService.BuildStatusPayload(device), playbook = ManagerAiPlaybookService.Build(channel) });
            });

            app.MapGet("/api/manager/channel/capabilities", (HttpContext ctx) =>
            {
                // ApiChannel is set by the gate for every request that reaches this route, so the
                // non-null cast holds here.
                var channel = (string)ctx.Items["ApiChannel"]!;
                return Results.Json(new
                {
                    channel,
                    required_headers = new[] { "Authorization: Bearer <токен на канала>", "X-Channel-Instance-Id", "X-Channel-Name", "X-App-Name" },
                    allowed_oper_types = ChannelPermissionService.GetAllowedOperTypes(channel),
                    readable_columns = ChannelPermissionService.GetReadableColumnsByTable(channel),
                });
            });

            MapGlobalGoodsPushSale(app);
            app.MapPost("/api/global-goods/sync-identity", (Delegate)HandleSyncGlobalGoodsIdentity);
            // The same handler serves both GET and POST.
            app.MapMethods("/api/manager/elm/statuses", new[] { HttpMethods.Get, HttpMethods.Post }, (Delegate)GetElmStatusesAsync);
            // This path falls under /api/admin/, so the gate allows it only from the loopback
            // address.
            app.MapGet("/api/admin/elm-setup", GetAdminElmSetup);
        }
    }
}
