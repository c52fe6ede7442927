/*
 * Initialize must run before any level method, since it sets the shared folder that Write reads,
 * and a failure there leaves logging off. Each call builds one line, with any exception on the
 * lines after it, and appends it under one lock.
 */
using System.IO;
using System.Text;

namespace ZalreFen.Services
{
    /// <summary>
    /// Appends timestamped lines to a daily file under LocalApplicationData/ZalreFen/logs. Nothing
    /// is written before Initialize, and a failed write is dropped so logging never throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static string? _logFolder;

        public static void Initialize()
        {
            try
            {
                var folder = Path.Combine(LocalStorage.Folder, "logs");
                Directory.CreateDirectory(folder);
                _logFolder = folder;
            }
            catch
            {
                // A failed Initialize disables logging instead of keeping an earlier folder.
                _logFolder = null;
            }
        }

        public static void Debug(string message) => Write("DEBUG", message, null);

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warning(string message, Exception? ex = null) => Write("WARN", message, ex);

        public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception? ex)
        {
            // A local copy keeps the null check and the path using the same value.
            var folder = _logFolder;
            if (folder is null) return;

            // One timestamp names both the line and its file, so an entry stamped 23:59:59.999
            // lands in that day's file.
            var now = DateTime.Now;
            var line = new StringBuilder()
                .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(message);
            if (ex is not null)
                line.AppendLine().Append(ex);
            line.AppendLine();

            try
            {
                // Appends from different threads take turns, so their lines do not interleave.
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(folder, $"log-{now:yyyy-MM-dd}.txt"), line.ToString());
                }
            }
            catch
            {
                // A log line that cannot be written is dropped.
            }
        }
    }
}
