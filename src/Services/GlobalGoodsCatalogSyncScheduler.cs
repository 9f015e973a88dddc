/*
 * Runs a full catalog sync through the platform client on a timer. The first check comes
 * StartupDelay after Start and then one comes every Interval, but a sync only runs when the last
 * success is at least SyncEvery old. The last success is the later of the time stored in settings
 * and the one kept in _lastSyncUtcTicks, which NotifySyncSucceeded also sets from syncs made
 * outside the timer. Start arms the timer, while Stop and Dispose disarm it and allow a later
 * Start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Периодичен пълен catalog sync към GlobalGoods, когато последният успешен е по-стар от SyncEvery.
    /// </summary>
    public sealed class GlobalGoodsCatalogSyncScheduler : IDisposable
    {
        private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Interval     = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Suppose a sync succeeds at time T. Every hourly check before T+24h returns early, so the
        /// next sync runs on the first check at or after T+24h.
        /// </summary>
        private static readonly TimeSpan SyncEvery    = TimeSpan.FromHours(24);

        private readonly GlobalGoodsPlatformClient _client;
        private readonly TelbebexDbService _db;
        private Timer? _timer;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically, so concurrent Start calls arm only one timer.
        /// </summary>
        private int _started;
        /// <summary>
        /// Kept as ticks in a long so Interlocked can read and write it from the timer thread and
        /// from other callers. Zero means nothing has been noted yet.
        /// </summary>
        private long _lastSyncUtcTicks;
        /// <summary>
        /// Has a single slot, and ticks take it without waiting, so a slow sync is never overlapped
        /// by the next tick.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public GlobalGoodsCatalogSyncScheduler(GlobalGoodsPlatformClient client, TelbebexDbService db)
        {
            _client = client;
            _db = db;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            // The returned task is discarded, but TickSafeAsync catches everything itself, so no
            // exception goes unobserved.
            _timer = new Timer(
                callback: _ => _ = TickSafeAsync(),
                state: null,
                dueTime: StartupDelay,
                period: Interval);

            Console.WriteLine(
                "[GlobalGoods] Catalog sync scheduler: проверка след "
                + $"{StartupDelay.TotalMinutes:0} мин, после на всеки {Interval.TotalMinutes:0} мин.");
        }

        public void Stop()
        {
            // Errors from an already disposed timer are swallowed, so Stop followed by Dispose is
            // harmless.
            try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            // Clearing the flag lets a later Start create a fresh timer.
            Interlocked.Exchange(ref _started, 0);
        }

        public void Dispose() => Stop();

        /// <summary>Sync извън таймера (напр. при регистрация) — следващият се брои от него.</summary>
        public void NotifySyncSucceeded(DateTime utc)
            => Interlocked.Exchange(ref _lastSyncUtcTicks, utc.Ticks);

        private async Task TickSafeAsync()
        {
            // WaitAsync(0) returns false at once when a tick is still running, and that tick is
            // then simply skipped.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                var cfg = AppSettings.Load();
                // Settings are reloaded and checked on every tick, so configuring the client takes
                // effect without a restart.
                if (!_client.IsConfigured(cfg)) return;
                // The later of the stored time and the last one notified counts.
                var last = new DateTime(Math.Max(Interlocked.Read(ref _lastSyncUtcTicks),
                    cfg.GlobalGoodsCatalogLastSyncUtc?.Ticks ?? 0));
                // When both sources are 0, last is DateTime.MinValue, so the difference is huge
                // and the first tick syncs.
                if (DateTime.UtcNow - last < SyncEvery) return;

                var (ok, message) = await _client.SyncCatalogAsync(cfg, _db).ConfigureAwait(false);
                // A failure leaves the last-success time unchanged, so the next hourly tick tries
                // again.
                if (!ok)
                {
                    Console.WriteLine("[GlobalGoods] Catalog sync: " + message);
                    return;
                }

                // Reload before stamping: the sync may have saved newer settings.
                cfg = AppSettings.Load();
                cfg.GlobalGoodsCatalogLastSyncUtc = DateTime.UtcNow;
                cfg.Save();
                NotifySyncSucceeded(cfg.GlobalGoodsCatalogLastSyncUtc.Value);
            }
            catch (Exception ex)
            {
                // Failures from loading, syncing or saving only log, and the finally block still
                // frees the gate.
                Console.WriteLine("[GlobalGoods] Catalog sync: " + ex.Message);
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
