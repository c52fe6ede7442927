using System.Diagnostics;
using System.IO;
using System.Printing;
using ZalreFen.Models;

namespace ZalreFen.Services
{
    public sealed class PrinterService
    {
        /// <summary>
        /// The Windows default print queue's name, or "" when there is none.
        /// </summary>
        public string GetDefaultPrinterName()
        {
            try
            {
                using var queue = LocalPrintServer.GetDefaultPrintQueue();
                return queue?.FullName ?? "";
            }
            catch (Exception ex)
            {
                Logger.Warning("Default printer could not be read", ex);
                return "";
            }
        }

        /// <summary>
        /// Hands the file to the application registered for its type through the shell verb
        /// "printto", on settings.DefaultPrinter or else the default printer.
        /// </summary>
        public void PrintDefault(string filePath, AppSettings settings)
        {
            var printer = string.IsNullOrWhiteSpace(settings.DefaultPrinter)
                ? GetDefaultPrinterName()
                : settings.DefaultPrinter.Trim();
            if (string.IsNullOrWhiteSpace(printer))
                throw new InvalidOperationException("No printer available.");

            var psi = new ProcessStartInfo(filePath)
            {
                UseShellExecute = true,
                Verb = "printto",
                Arguments = $"\"{printer}\"",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(psi);
            Logger.Info($"Print job for {Path.GetFileName(filePath)} sent to {printer}");
        }
    }
}
