using System;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using MobileDeviceManager.Data;
using Dapper;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        private readonly DatabaseService _db;
        private readonly TelbebexDbService _telbebexDb;
        private int _port = 18701;
        private string _telbebexBaseUrl = "";
        private readonly MobileAppDistribution _mobileApp = new();
        private readonly GlobalGoodsPlatformClient _globalGoods = new();
        private readonly BarcodeBgLookupClient _barcodeBg = new();
        private WebApplication? _app;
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

        /// <summary>
        /// Takes effect only on the next start.
        /// </summary>
        public void SetPort(int port)
        {
            _port = port;
        }

        public async Task StartAsync()
        {
            // Only one running instance is allowed; a second start without a stop fails here.
            if (_app != null)
                throw new InvalidOperationException("API вече е стартиран.");

            _cts = new CancellationTokenSource();

            try
            {
                await StartInternalAsync();
                // Database preparation runs in the background after the server is up, so a slow or
                // failing warmup never delays or fails the start. Each step is caught on its own,
                // so the second still runs if the first throws.
                _ = Task.Run(async () =>
                {
                    try { await _telbebexDb.WarmupFastSaleIndexesAsync(); } catch { }
                    try { await _telbebexDb.EnsureVatGroupFiscalNamesAsync(); } catch { }
                });
            }
            catch
            {
                // Releases whatever the failed start left behind, then rethrows so the caller
                // still sees the original error.
                await AbandonFailedStartAsync();
                throw;
            }

        }
        /// <summary>Изчиства състоянието след неуспешен старт, без да беим останал независим сървър.</summary>
        private async Task AbandonFailedStartAsync()
        {
            // Schedulers are stopped before the web app so they cannot keep using it while it
            // shuts down. Every step swallows its own error so a failure in one never skips the
            // rest.
            try { _catalogSyncScheduler?.Stop(); } catch { }
            try { _saleQueueScheduler?.Stop(); } catch { }
            _catalogSyncScheduler = null;
            _saleQueueScheduler = null;
            try
            {
                var app = _app;
                if (app != null)
                {
                    await app.StopAsync();
                    await app.DisposeAsync();
                }
            }
            catch { }
            // Cleared even if stopping threw, so a later StartAsync is not refused by the guard.
            _app = null;
            try { _cts?.Cancel(); } catch { }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }

    }
}
