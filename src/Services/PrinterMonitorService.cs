using ZalreFen.Models;

namespace ZalreFen.Services
{
    /// <summary>
    /// Polls the Windows default print queue and raises HealthChanged, on the timer's thread, only
    /// when IsOk or Message changes.
    /// </summary>
    public sealed partial class PrinterMonitorService
    {
        private readonly object _pollLock = new object();
        private Timer? _timer;

        public PrinterHealth Current { get; private set; } = new PrinterHealth { IsOk = true, Message = "" };

        public event Action<PrinterHealth>? HealthChanged;

        /// <summary>
        /// One reading of the default printer; PrinterMonitorService.Queue.cs asks Windows.
        /// </summary>
        private static partial PrinterHealth ReadHealth();

        public void Start(int intervalMs)
        {
            Stop();
            Current = ReadHealth();
            _timer = new Timer(_ => Poll(), null, intervalMs, intervalMs);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            // A reading that outlasts the interval makes the next tick skip instead of overlapping.
            if (!Monitor.TryEnter(_pollLock)) return;
            PrinterHealth next;
            try
            {
                next = ReadHealth();
                if (next.IsOk == Current.IsOk && next.Message == Current.Message) return;
                Current = next;
            }
            finally { Monitor.Exit(_pollLock); }

            Logger.Info("Printer health changed: " + (next.IsOk ? "OK" : next.Message));
            HealthChanged?.Invoke(next);
        }
    }
}
