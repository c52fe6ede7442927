using System.Text.Json.Serialization;

namespace ZalreFen.Models
{
    public sealed class AppSettings
    {
        public string BaseUrl { get; set; } = "";

        // Scanner "prefix mode"
        public int ScannerBurstMaxDurationMs { get; set; } = 150;
        /// <summary>
        /// Window in which a prefix burst must be followed by the rest of the scan; 2000 ms by
        /// default.
        /// </summary>
        public int ScannerPrefixWindowMs { get; set; } = 2000;
        public int ScannerVerifyDelayMs { get; set; } = 350;

        // Optional API hints (if backend expects them)
        public string PreferredAccept { get; set; } = "";
        /// <summary>
        /// Sent as a string in the enrollment body, the badge request body and the ping query
        /// string.
        /// </summary>
        public string WithoutPrintingValue { get; set; } = "1";
        
        // Dry-run mode: if true, only valid badges are printed
        public bool DryRun { get; set; } = false;

        public int KioskPrintingScreenMs { get; set; } = 2000;

        public string DefaultPrinter { get; set; } = "";

        public int SameQrIgnoreMs { get; set; } = 3000;

        public string ComPort { get; set; } = "";

        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// Lead mode: stored as WithoutPrintingValue, which the backend reads ("yes" = no badge
        /// is printed).
        /// </summary>
        [JsonIgnore]
        public bool DeactivatePrinting
        {
            get => WithoutPrintingValue == "yes";
            set => WithoutPrintingValue = value ? "yes" : "no";
        }
    }
}
