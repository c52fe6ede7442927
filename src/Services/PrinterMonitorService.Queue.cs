/*
 * Reads the Windows default print queue once and reduces it to a PrinterHealth, supplying the body
 * of the partial ReadHealth. The checks run in a fixed order and the first match names the issue,
 * so a printer that is both offline and out of paper reports only Printer offline. Any exception,
 * including one from opening the queue, becomes Printer not available.
 */
using System.Printing;
using ZalreFen.Models;

namespace ZalreFen.Services
{
    public sealed partial class PrinterMonitorService
    {
        private static partial PrinterHealth ReadHealth()
        {
            try
            {
                using var queue = LocalPrintServer.GetDefaultPrintQueue();
                if (queue is null) return Issue("No default printer");

                // Reloads the queue's status properties so the checks below see the current state.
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
