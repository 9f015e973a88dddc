/*
 * Periodically asks the GlobalGoods client to upload its queued sales from a timer. Start arms the
 * timer once, and Stop disarms it so Start can arm it again. Each tick reloads settings, skips the
 * upload when the client is not configured, and logs failures instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Периодично тригерира качване на чакащите продажби в GlobalGoods.
    /// </summary>
    public sealed class GlobalGoodsSaleQueueScheduler : IDisposable
    {
        private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Interval      = TimeSpan.FromMinutes(10);

        private readonly GlobalGoodsPlatformClient _client;
        private Timer? _timer;
        /// <summary>
        /// Holds 1 while a timer is armed; it is swapped atomically, so concurrent Start calls
        /// create only one timer.
        /// </summary>
        private int _started;
        /// <summary>
        /// Has a single permit, so a tick that finds it taken returns at once and slow flushes
        /// never overlap.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public GlobalGoodsSaleQueueScheduler(GlobalGoodsPlatformClient client)
        {
            _client = client;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            // The callback discards the task; exceptions from the flush are caught inside
            // TickSafeAsync.
            _timer = new Timer(
                callback: _ => _ = TickSafeAsync(),
                state: null,
                dueTime: StartupDelay,
                period: Interval);

            Console.WriteLine(
                "[GlobalGoods] Sale queue scheduler: първи опит след "
                + $"{StartupDelay.TotalMinutes:0} мин, после на всеки {Interval.TotalMinutes:0} мин.");
        }

        public void Stop()
        {
            try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            // Clearing the flag after disposing lets a later Start create a fresh timer.
            Interlocked.Exchange(ref _started, 0);
        }

        public void Dispose() => Stop();

        private async Task TickSafeAsync()
        {
            if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                // Settings are reloaded on every tick, so configuration changes apply without
                // restarting the scheduler.
                var cfg = AppSettings.Load();
                if (!_client.IsConfigured(cfg)) return;
                await _client.FlushQueueAsync(cfg).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GlobalGoods] Sale queue flush: " + ex.Message);
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
