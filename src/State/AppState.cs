/*
 * Holds observable UI state: status, errors, last scan, device, backend, scanner, printer and
 * timing values. Every settable property writes through Set, which raises PropertyChanged only
 * when the value really changes, so bindings refresh without redundant notifications.
 * PrinterStatusLine is computed from PrinterOk and PrinterIssueText and gets its own notification
 * whenever either of them changes.
 */
using System.Runtime.CompilerServices;

namespace ZalreFen.State
{
    public sealed class AppState : System.ComponentModel.INotifyPropertyChanged
    {
        private UiStatus _status;

        private string _lastError = "";
        private string _lastScan = "";
        private string _deviceSerial = "";
        private string _backendBaseUrl = "";
        private bool _scannerConnected = false;
        private string _personCode = "";
        private string _defaultPrinter = "";
        private bool _wsConnected = false;
        /// <summary>
        /// Starts as true, so PrinterStatusLine reads "OK" until a problem is reported.
        /// </summary>
        private bool _printerOk = true;
        private string _printerIssueText = "";
        private int _kioskPrintingScreenMs = 2000;

        public UiStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public string LastError
        {
            get => _lastError;
            set => Set(ref _lastError, value);
        }

        public string LastScan
        {
            get => _lastScan;
            set => Set(ref _lastScan, value);
        }

        public string DeviceSerial
        {
            get => _deviceSerial;
            set => Set(ref _deviceSerial, value);
        }

        public string BackendBaseUrl
        {
            get => _backendBaseUrl;
            set => Set(ref _backendBaseUrl, value);
        }

        public bool ScannerConnected
        {
            get => _scannerConnected;
            set => Set(ref _scannerConnected, value);
        }

        public string PersonCode
        {
            get => _personCode;
            set => Set(ref _personCode, value);
        }

        public string DefaultPrinter
        {
            get => _defaultPrinter;
            set => Set(ref _defaultPrinter, value);
        }

        public bool WsConnected
        {
            get => _wsConnected;
            set => Set(ref _wsConnected, value);
        }

        public bool PrinterOk
        {
            get => _printerOk;
            set => Set(ref _printerOk, value);
        }

        public string PrinterIssueText
        {
            get => _printerIssueText;
            set => Set(ref _printerIssueText, value);
        }

        /// <summary>
        /// Yields "OK" when PrinterOk is true; otherwise it gives the trimmed issue text, or
        /// "Printer issue" when that text is blank.
        /// </summary>
        public string PrinterStatusLine =>
            PrinterOk
                ? "OK"
                : (!string.IsNullOrWhiteSpace(PrinterIssueText) ? PrinterIssueText.Trim() : "Printer issue");

        public int KioskPrintingScreenMs
        {
            get => _kioskPrintingScreenMs;
            set
            {
                // Negative durations are clamped to zero, so -500 is stored as 0.
                if (value < 0) value = 0;
                Set(ref _kioskPrintingScreenMs, value);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so setting an equal string or an unchanged value raises
        /// nothing; the property name comes from the calling setter.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            // PrinterStatusLine has no setter, so it is announced here right after either of its
            // two inputs raises its own event.
            if (name == nameof(PrinterOk) || name == nameof(PrinterIssueText))
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PrinterStatusLine)));
        }
    }
}
