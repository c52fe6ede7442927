using System.Printing;
using ZalreFen.Models;

namespace ZalreFen.Services
{
    /// <summary>
    /// Polls the Windows default print queue and raises HealthChanged, on the timer's thread, only
    /// when IsOk or Message changes.
    /// </summary>
    public sealed class PrinterMonitorService
    {
        private readonly object _pollLock = new object();
        private Timer? _timer;

        public PrinterHealth Current { get; private set; } = new PrinterHealth { IsOk = true, Message = "" };

        public event Action<PrinterHealth>? HealthChanged;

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

        private static PrinterHealth ReadHealth()
        {
            try
            {
                using var queue = LocalPrintServer.GetDefaultPrintQueue();
                if (queue is null) return Issue("No default printer");

                queue.Refresh();
                if (queue.IsOffline) return Issue("Printer offline");
                if (queue.IsOutOfPaper) return Issue("Out of paper");
                if (queue.IsPaperJammed) return Issue("Paper jam");
                if (queue.IsDoorOpened) return Issue("Printer door open");
                if (queue.IsInError) return Issue("Printer error");
                if (queue.NeedUserIntervention) return Issue("Printer needs attention");
                return new PrinterHealth { IsOk = true, Message = "" };
            }
            catch (Exception ex)
            {
                Logger.Debug("Printer health read failed: " + ex.Message);
                return Issue("Printer not available");
            }
        }

        private static PrinterHealth Issue(string message) => new PrinterHealth { IsOk = false, Message = message };
    }
}
