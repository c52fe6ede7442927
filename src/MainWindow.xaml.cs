/*
 * Runs a badge kiosk's main window. It loads settings and the device identity, enrolls the device
 * when needed, keeps a web-socket to the backend, watches printer health and keeps reconnecting a
 * serial QR scanner. Each scan, or a code typed into the window, goes through
 * ProcessPersonCodeAsync. That method extracts a person code, drops repeats inside a cooldown,
 * checks the connection and the printer, and fetches a badge from the backend. It then either
 * shows an action result or writes the returned document to the temp folder and prints it.
 * Background threads write shared AppState only through the Dispatcher, and each shown result
 * (action, success, error, blacklist) returns the kiosk to WAITING after four seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalreFen.Models;
using ZalreFen.Services;
using ZalreFen.State;

namespace ZalreFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared view model, bound as DataContext of this window and of every StatusWindow opened, so
    /// both show the same scanner, socket, printer and error fields.
    /// </summary>
    private readonly AppState _state = new();

    private readonly PrinterService _printer = new();
    /// <summary>
    /// Scanner events are hooked in the constructor and unhooked in OnClosed before disposal; the
    /// auto-connect loop polls IsOpen on it from a worker thread.
    /// </summary>
    private readonly ScannerService _scanner = new();

    /// <summary>
    /// Created in the constructor over SharedHttpClient and also handed to EnrollmentWindow, so
    /// enrollment and badge fetches share one HTTP client.
    /// </summary>
    private readonly BackendClient _backend;
    /// <summary>
    /// Replaced on each EnsureWsConnectedAsync call after the previous client is disposed; null
    /// before the first connect and after the window closes.
    /// </summary>
    private DeviceWsClient? _ws;

    /// <summary>
    /// Static so every request from this process reuses one client; each request fails after 30
    /// seconds.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Null until loaded from local storage or returned by enrollment; EnsureWsConnectedAsync does
    /// nothing and badge fetches throw while it is null.
    /// </summary>
    private DeviceIdentity? _identity;

    /// <summary>
    /// Replaced in BootstrapAsync and again after enrollment; the text box and checkbox handlers
    /// change it in place and save the whole object.
    /// </summary>
    private AppSettings _settings = new();

    private StatusWindow? _statusWindow;
    /// <summary>
    /// Only one kiosk window is tracked, and every kiosk update first checks that it is non-null
    /// and visible, so a closed kiosk window is skipped without error.
    /// </summary>
    private KioskStatusWindow? _kioskStatusWindow;

    /// <summary>
    /// Matches a P (either case, because of IgnoreCase) followed by at least five letters or
    /// digits, not preceded by a letter and not followed by a letter or digit. Example: in
    /// "id=pxG53UD&amp;n=1" it matches "pxG53UD"; in "AP12345" the P follows A, so nothing matches.
    /// </summary>
    private static readonly Regex PersonCodeRegex = new Regex(
        @"(?<![A-Za-z])P[A-Za-z0-9]{5,}(?![A-Za-z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Raises HealthChanged, which OnPrinterHealthChanged forwards to AppState and the kiosk;
    /// started in BootstrapAsync and stopped in OnClosed.
    /// </summary>
    private PrinterMonitorService _printerMonitor = new();

    /// <summary>
    /// Last configUpdated message that had a Ui object. Every kiosk call that names a state
    /// (WAITING, CHECKING, PRINTING, SUCCESS, BLACKLIST, action and error states) is skipped while
    /// this is null.
    /// </summary>
    private WsConfigUpdated? _lastConfigUpdated;

    /// <summary>
    /// Wires scanner events and defers all loading to BootstrapAsync on Loaded, so storage,
    /// enrollment and network work start only after the window's controls are loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Setting DataContext right after InitializeComponent lets bindings show AppState defaults
        // before bootstrap fills them in.
        DataContext = _state;
        
        // Initialized before anything else logs.
        Logger.Initialize();
        Logger.Info("MainWindow initializing");

        _backend = new BackendClient(SharedHttpClient);

        _scanner.QrReceived += OnScannerQrReceived;
        _scanner.ScannerError += OnScannerError;

        // BootstrapAsync is awaited inside the Loaded handler, so the enrollment dialog, if
        // needed, can open with this window as its owner.
        Loaded += async (_, __) => await BootstrapAsync();
    }
    
    /// <summary>
    /// Tears down in a fixed order. The auto-connect loop is cancelled first so no further connect
    /// attempt starts, then the scanner is unhooked and disposed, the socket dropped and the
    /// printer monitor stopped. The cancel and monitor steps are wrapped, so a failure there only
    /// logs and the later steps still run.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        Logger.Info("MainWindow closing");
        
        // Scanner auto-connect loop cancel
        try
        {
            _scannerAutoCts?.Cancel();
        }
        catch (Exception ex)
        {
            Logger.Warning("Error canceling scanner auto-connect", ex);
        }
        // The loop itself exits at its next cancellation check or during Task.Delay.
        _scannerAutoCts = null;
        
        // Scanner cleanup
        _scanner.QrReceived -= OnScannerQrReceived;
        _scanner.ScannerError -= OnScannerError;
        // Handlers are removed before Dispose, so events raised from here on no longer reach this
        // closing window.
        _scanner.Dispose();

        // Web-socket cleanup: not awaited, since its events invoke on this dispatcher; the
        // reconnect loop is cancelled before DisposeAsync first yields.
        _ = _ws?.DisposeAsync();
        // Nulled so nothing else in this window reaches the disposing client.
        _ws = null;

        // Printer monitor cleanup
        try
        {
            _printerMonitor.HealthChanged -= OnPrinterHealthChanged;
        }
        catch (Exception ex)
        {
            Logger.Warning("Error removing printer monitor event handler", ex);
        }

        try
        {
            _printerMonitor.Stop();
        }
        catch (Exception ex)
        {
            Logger.Warning("Error stopping printer monitor", ex);
        }

        // The base call comes last, so Closed subscribers run after the devices are released.
        base.OnClosed(e);
    }


    /// <summary>
    /// Startup sequence: settings, then identity (enrolling when the key or serial is missing),
    /// then UI defaults and clamped durations, printer monitor, web-socket, scanner loop and port
    /// list. The socket connect needs the identity, which is why enrollment comes first.
    /// </summary>
    private async Task BootstrapAsync()
    {
        _settings = await LocalStorage.LoadSettingsAsync();

        _identity = await LocalStorage.LoadDeviceAsync();

        if (_identity is null || string.IsNullOrWhiteSpace(_identity.ApiKey) || string.IsNullOrWhiteSpace(_identity.SerialNumber))
        {
            // If the dialog is cancelled, _identity stays null: the serial shows empty,
            // EnsureWsConnectedAsync returns at once and only the printer and scanner parts start.
            // On success, EnsureEnrolledAsync already connects the socket and starts the scanner
            // loop, and the calls below replace both.
            await EnsureEnrolledAsync();
        }
        else
        {
            // A stored identity gets its BaseUrl overwritten with the one from current settings.
            _identity.BaseUrl = _settings.BaseUrl;
        }

        _state.DeviceSerial = _identity?.SerialNumber ?? "";
        _state.BackendBaseUrl = _settings.BaseUrl ?? "";

        // Read once here; later printer changes update PrinterOk and PrinterIssueText, not this
        // name.
        _state.DefaultPrinter = _printer.GetDefaultPrinterName();
        
        // Default to "OK" state when printer may be absent
        // Printer monitor will update this later when printer is detected
        _state.PrinterOk = true;
        _state.PrinterIssueText = "";

        var kioskMs = _settings.KioskPrintingScreenMs;
        // Example: a stored 20000 becomes 15000 and a stored -1 becomes 0. The clamped value goes
        // back into _settings but is only persisted when a later handler saves.
        kioskMs = Math.Clamp(kioskMs, 0, 15000);
        _settings.KioskPrintingScreenMs = kioskMs;
        _state.KioskPrintingScreenMs = kioskMs;

        var sameQrIgnoreMs = _settings.SameQrIgnoreMs;
        // Same clamp pattern with a 0 to 120000 range; 0 turns the duplicate-scan filter off in
        // TryAcceptPersonCodeScan.
        sameQrIgnoreMs = Math.Clamp(sameQrIgnoreMs, 0, 120000);
        _settings.SameQrIgnoreMs = sameQrIgnoreMs;

        // Push loaded value into UI textbox (after InitializeComponent) so it displays immediately
        try
        {
            if (PrintingMsBox is not null)
            {
                PrintingMsBox.Text = kioskMs.ToString();
                // SelectAll leaves the value highlighted, so typing replaces it.
                PrintingMsBox.SelectAll();
            }

            // Set same QR ignore duration textbox
            if (SameQrIgnoreMsBox is not null)
            {
                SameQrIgnoreMsBox.Text = sameQrIgnoreMs.ToString();
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Error setting PrintingMsBox text", ex);
        }

        // Push deactivate printing checkbox state to UI
        try
        {
            if (DeactivatePrintingCheck is not null) DeactivatePrintingCheck.IsChecked = _settings.DeactivatePrinting;
        }
        catch (Exception ex)
        {
            Logger.Warning("Error setting DeactivatePrintingCheck", ex);
        }

        // Start printer monitor
        try
        {
            // Removing before adding keeps at most one subscription, even if bootstrap runs again.
            _printerMonitor.HealthChanged -= OnPrinterHealthChanged;
            _printerMonitor.HealthChanged += OnPrinterHealthChanged;
            // Current is read right after Start, so the optimistic PrinterOk = true set above is
            // replaced by the monitor's first reading.
            _printerMonitor.Start(1200);

            // Set initial state
            _state.PrinterOk = _printerMonitor.Current.IsOk;
            _state.PrinterIssueText = _printerMonitor.Current.Message ?? "";

            Logger.Info("Printer monitor started. Status: " + (_state.PrinterOk ? "OK" : _state.PrinterIssueText));
        }
        catch (Exception ex)
        {
            // On failure the defaults above stay, so the printer counts as OK and scans are not
            // blocked by printer state.
            Logger.Error("Error starting printer monitor", ex);
        }

        // Needs _identity and returns immediately when enrollment was cancelled.
        await EnsureWsConnectedAsync();

        // Start scanner auto-connect loop (continuous connection attempts)
        StartScannerAutoConnect();

        // Fills the port list; the scanner loop also refreshes it on each attempt while
        // disconnected.
        RefreshPorts();
    }

    /// <summary>
    /// True when the user has turned printing off. In this mode printer problems neither block
    /// scans nor show on the kiosk, and a document response is reported as unexpected.
    /// </summary>
    private bool IsWithoutPrintingMode => _settings.DeactivatePrinting;

    /// <summary>
    /// Persists the checkbox. Only when switching into without-printing mode with a visible kiosk
    /// does it drop a displayed printer issue: no connection wins, otherwise WAITING is shown if a
    /// config is cached. Switching back to printing mode does not refresh the kiosk here.
    /// </summary>
    private async void DeactivatePrintingCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the window has loaded, such as those during
        // InitializeComponent.
        if (!IsLoaded) return;
        if (DeactivatePrintingCheck is null) return;

        // A null (indeterminate) check state counts as unchecked.
        _settings.DeactivatePrinting = DeactivatePrintingCheck.IsChecked ?? false;

        try
        {
            await LocalStorage.SaveSettingsAsync(_settings);
            Logger.Info($"Deactivate printing: withoutPrinting={_settings.WithoutPrintingValue}");
        }
        catch (Exception ex)
        {
            Logger.Error("Error saving deactivate printing setting", ex);
        }

        if (!IsWithoutPrintingMode || _kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
            return;

        try
        {
            if (!_state.WsConnected)
            {
                await _kioskStatusWindow.ShowNoConnectionAsync();
                return;
            }

            await _kioskStatusWindow.ClearPrinterIssueAsync();
            if (_lastConfigUpdated is not null)
                await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
        }
        catch (Exception ex)
        {
            Logger.Warning("Error updating kiosk after deactivate printing toggle", ex);
        }
    }

    // Event handler for same QR ignore duration change
    private async void SameQrIgnoreMsBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Avoid reacting before MainWindow initialization is complete
        if (!IsLoaded) return;

        // Empty or non-numeric text is ignored and leaves the previous setting in place, so a
        // half-typed value does not reset the cooldown. Example: typing -5 parses, is clamped to 0
        // and the box is rewritten to 0, which disables duplicate filtering.
        if (SameQrIgnoreMsBox is null) return;
        if (string.IsNullOrWhiteSpace(SameQrIgnoreMsBox.Text)) return;

        if (!int.TryParse(SameQrIgnoreMsBox.Text, out var ignoreMs)) return;

        ignoreMs = Math.Clamp(ignoreMs, 0, 120000);

        // If we change the text (e.g., 999999 -> 120000), then write it back so the user sees it directly
        if (ignoreMs.ToString() != SameQrIgnoreMsBox.Text)
        {
            // Rewriting Text re-enters this handler. That nested pass sees matching text and does
            // not rewrite again, so there is no loop.
            SameQrIgnoreMsBox.Text = ignoreMs.ToString();
            // Moves the caret to the end, because replacing Text would otherwise move it to the
            // start.
            SameQrIgnoreMsBox.CaretIndex = SameQrIgnoreMsBox.Text.Length;
        }

        // TryAcceptPersonCodeScan re-reads and re-clamps this value on every scan, so the new
        // window applies from the next scan on.
        _settings.SameQrIgnoreMs = ignoreMs;

        try
        {
            await LocalStorage.SaveSettingsAsync(_settings);
            Logger.Debug($"Same QR ignore duration updated to {ignoreMs}ms");
        }
        catch (Exception ex)
        {
            Logger.Error("Error saving same QR ignore settings", ex);
        }
    }

    /// <summary>
    /// Duplicate filter: returns false only when the code equals the last accepted one (ignoring
    /// case) and less than the ignore window has passed since that acceptance. Rejected scans do
    /// not move the timestamp. With 3000 ms, a code accepted at 0 s is dropped at 2 s and accepted
    /// again at 3.5 s, while a different code is accepted at once and becomes the new reference.
    /// </summary>
    private bool TryAcceptPersonCodeScan(string cleaned)
    {
        // Same QR ignore: 0 (or less) = disabled
        var ignoreMs = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000);
        if (ignoreMs <= 0) return true;

        // The lock makes the compare-and-update atomic, since scanner events and the Check button
        // both call ProcessPersonCodeAsync.
        lock (_scanDedupeLock)
        {
            // If same value within ignore window -> ignore
            if (!string.IsNullOrWhiteSpace(_lastAcceptedPersonCode) &&
                string.Equals(_lastAcceptedPersonCode, cleaned, StringComparison.OrdinalIgnoreCase))
            {
                var elapsedMs = (DateTime.UtcNow - _lastAcceptedUtc).TotalMilliseconds;

                if (elapsedMs < ignoreMs)
                    return false; // Within cooldown -> ignore
            }

            // Accept: update state
            _lastAcceptedPersonCode = cleaned;
            // UtcNow keeps elapsed times unaffected by local time-zone or daylight-saving shifts.
            _lastAcceptedUtc = DateTime.UtcNow;
            return true;
        }
    }

    // Event handler for printing time change
    private async void PrintingMsBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Avoid reacting before MainWindow initialization is complete
        if (!IsLoaded) return;

        // Same parse, clamp and write-back steps as the ignore-duration box, with a 0 to 15000
        // range; for example 20000 becomes 15000. Unlike that box, it also updates AppState so
        // bound views show the new duration.
        if (PrintingMsBox is null) return;
        if (string.IsNullOrWhiteSpace(PrintingMsBox.Text)) return;

        if (!int.TryParse(PrintingMsBox.Text, out var ms)) return;

        // Limit value (0..15000ms as per requirement)
        ms = Math.Clamp(ms, 0, 15000);

        // If we change the text (e.g., 99999 -> 15000), then write it back so the user sees it directly
        if (ms.ToString() != PrintingMsBox.Text)
        {
            PrintingMsBox.Text = ms.ToString();
            PrintingMsBox.CaretIndex = PrintingMsBox.Text.Length;
        }

        _state.KioskPrintingScreenMs = ms;
        _settings.KioskPrintingScreenMs = ms;

        try
        {
            await LocalStorage.SaveSettingsAsync(_settings);
            Logger.Debug($"Kiosk printing screen duration updated to {ms}ms");
        }
        catch (Exception ex)
        {
            Logger.Error("Error saving settings", ex);
        }
    }

    /// <summary>
    /// Cancelled by StartScannerAutoConnect before a new loop starts, and by OnClosed. Each loop
    /// captures its own token, so cancelling an old source stops only that loop.
    /// </summary>
    private CancellationTokenSource? _scannerAutoCts;

    /// <summary>
    /// Last code that passed the duplicate filter and its acceptance time; both are read and
    /// written only under _scanDedupeLock, and MinValue makes the first comparison irrelevant.
    /// </summary>
    private string? _lastAcceptedPersonCode;
    private DateTime _lastAcceptedUtc = DateTime.MinValue;
    private readonly object _scanDedupeLock = new object();

    /// <summary>
    /// Runs a background loop that, while the scanner is closed, calls TryAutoConnect with the
    /// saved port and baud rate and reports the result on the UI thread. It waits 10 s between
    /// checks while connected and 3 s while disconnected. A found port is written to
    /// _settings.ComPort, selected in PortBox and saved, so it is the saved port on the next
    /// attempt.
    /// </summary>
    private void StartScannerAutoConnect()
    {
        // Cancels an earlier loop so it stops at its next delay; a cancel failure is only logged.
        try { _scannerAutoCts?.Cancel(); } catch (Exception ex) { Logger.Warning("Error canceling previous scanner auto-connect", ex); }
        _scannerAutoCts = new CancellationTokenSource();
        var ct = _scannerAutoCts.Token;

        // The token given to Task.Run only prevents a start if already cancelled; inside, the
        // while check and Task.Delay observe it.
        _ = Task.Run(async () =>
        {
            Logger.Info("Scanner auto-connect loop started");
            
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // TryAutoConnect runs on the worker thread, which keeps port probing off the
                    // UI thread; only UI updates go through the Dispatcher.
                    if (!_scanner.IsOpen)
                    {
                        // Preferred: last used port; fallback: scan all ports
                        var ok = _scanner.TryAutoConnect(_settings.ComPort, _settings.BaudRate, out var usedPort, out var err);

                        // The lambda uses ok, usedPort and err captured from this iteration.
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            // Always refresh the UI list so ports appear automatically
                            RefreshPorts();

                            if (ok)
                            {
                                _state.ScannerConnected = true;
                                _state.LastError = "";
                                
                                Logger.Info("Scanner connected on port: " + usedPort);

                                // If many ports are on the system: automatically select found port in dropdown and save
                                if (!string.IsNullOrWhiteSpace(usedPort))
                                {
                                    _settings.ComPort = usedPort;

                                    if (PortBox is not null)
                                        PortBox.SelectedItem = usedPort;

                                    // Saved from the UI thread after the dropdown shows the port.
                                    await LocalStorage.SaveSettingsAsync(_settings);
                                }
                            }
                            else
                            {
                                _state.ScannerConnected = false;

                                // Only show error when something is wrong
                                if (!string.IsNullOrWhiteSpace(err))
                                {
                                    // Without error text the previous LastError is kept, so a
                                    // failure with no message does not overwrite another message.
                                    _state.LastError = "Scanner not connected: " + err;
                                    Logger.Debug("Scanner auto-connect failed: " + err);
                                }
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from TryAutoConnect or the UI update are caught here, so a failed
                    // attempt does not end the loop.
                    Logger.Warning("Scanner auto-connect error", ex);
                    
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _state.ScannerConnected = false;
                        _state.LastError = "Scanner auto-connect failed: " + ex.Message;
                    });
                }

                // Retry intervals: faster when disconnected, slower when connected (less load)
                var delay = _scanner.IsOpen ? 10000 : 3000;

                // Cancellation during the wait ends the loop through break rather than an escaping
                // exception.
                try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            }
            
            Logger.Info("Scanner auto-connect loop stopped");

        }, ct);
    }





    /// <summary>
    /// Brings a visible kiosk in line with a socket change. Disconnected shows the no-connection
    /// screen. Connected clears it, then shows a printer issue if printing is on and the printer is
    /// not OK, or WAITING when a config is cached. Failures are only logged.
    /// </summary>
    private async Task UpdateKioskForWsStateAsync(bool connected)
    {
        try
        {
            if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
                return;

            if (!connected)
            {
                await _kioskStatusWindow.ShowNoConnectionAsync();
                Logger.Debug("Kiosk: Showing no connection");
            }
            else
            {
                await _kioskStatusWindow.ClearNoConnectionAsync();

                if (!IsWithoutPrintingMode && !_state.PrinterOk)
                {
                    await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                    Logger.Debug("Kiosk: Showing printer issue: " + _state.PrinterIssueText);
                }
                else
                {
                    if (_lastConfigUpdated is not null)
                        await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Error updating kiosk for WS state", ex);
        }
    }

    /// <summary>
    /// Builds a fresh DeviceWsClient with the device serial and key, disposing any previous client
    /// first. ConnectedChanged sets WsConnected synchronously on the UI thread, so
    /// ProcessPersonCodeAsync and the kiosk logic read the new value.
    /// </summary>
    private async Task EnsureWsConnectedAsync()
    {
        if (_identity is null) return;

        try
        {
            if (_ws is not null)
                await _ws.DisposeAsync();
            _ws = new DeviceWsClient();

            _ws.ConnectedChanged += connected =>
            {
                Dispatcher.Invoke(() => _state.WsConnected = connected);
                // Queued with InvokeAsync after the synchronous Invoke, so the kiosk logic runs
                // once WsConnected already holds the new value.
                _ = Dispatcher.InvokeAsync(async () => await UpdateKioskForWsStateAsync(connected));
            };

            _ws.Error += msg => Dispatcher.Invoke(() => _state.LastError = msg);

            // Server messages are parsed on the UI thread by OnWsServerMessage.
            _ws.ServerMessage += OnWsServerMessage;

            await _ws.ConnectAsync(_settings.BaseUrl, _identity.SerialNumber, _identity.ApiKey);
        }
        catch (Exception ex)
        {
            // On a failed connect, state shows disconnected and the kiosk update goes through the
            // Dispatcher; a failure of that UI step is only logged, so it does not escape startup.
            _state.WsConnected = false;
            _state.LastError = $"WS connect failed: {ex.Message}";

            try
            {
                await Dispatcher.InvokeAsync(async () => await UpdateKioskForWsStateAsync(false));
            }
            catch (Exception uiEx)
            {
                Logger.Warning("Error updating kiosk after WS connect failure", uiEx);
            }
        }
    }

    /// <summary>
    /// Dispatches server JSON on the UI thread by its type field, trimmed and compared ignoring
    /// case. scanAck goes to HandleScanAckAsync, configUpdated is cached and applied, and anything
    /// else, or a message with no type, is dropped. A visible kiosk shows a printer issue first,
    /// then no connection, and only when both are fine is the config applied and WAITING shown.
    /// Malformed JSON or a non-string type is caught and logged.
    /// </summary>
    private void OnWsServerMessage(string json)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("type", out var typeEl))
                    return;

                var type = (typeEl.GetString() ?? "").Trim();
                if (type.Equals("scanAck", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleScanAckAsync(doc.RootElement);
                    return;
                }

                if (!type.Equals("configUpdated", StringComparison.OrdinalIgnoreCase))
                    return;

                // The whole message is deserialized again into WsConfigUpdated; one without a Ui
                // object is ignored and does not replace the cached config.
                var msg = System.Text.Json.JsonSerializer.Deserialize<WsConfigUpdated>(json);
                if (msg?.Ui is null) return;

                // Cached before the kiosk checks, so a kiosk opened later, or a later reconnect,
                // can still use it.
                _lastConfigUpdated = msg;

                if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible)
                {
                    if (!IsWithoutPrintingMode && !_state.PrinterOk)
                    {
                        await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                        return;
                    }

                    if (!_state.WsConnected)
                    {
                        await _kioskStatusWindow.ShowNoConnectionAsync();
                        return;
                    }

                    await _kioskStatusWindow.ApplyConfigUpdatedAsync(msg);

                    if (_state.WsConnected)
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error parsing WS server message", ex);
            }
        });
    }

    /// <summary>
    /// Server lehnt Scan als Fehler ab (z. B. Teilnehmertyp nicht in Blacklist von print-settings).
    /// Muss am WS erfolgen — kein Druck-Screen am Kiosk.
    /// </summary>
    private async Task HandleScanAckAsync(System.Text.Json.JsonElement root)
    {
        // Acks for a ui.mode other than SELF_CHECKIN are ignored, while a missing or empty mode
        // passes. Example: mode OTHER returns here, mode "" continues.
        if (root.TryGetProperty("ui", out var uiPeek) &&
            uiPeek.ValueKind == System.Text.Json.JsonValueKind.Object &&
            uiPeek.TryGetProperty("mode", out var modePeek))
        {
            var m = (modePeek.GetString() ?? "").Trim();
            if (m.Length > 0 && !m.Equals("SELF_CHECKIN", StringComparison.OrdinalIgnoreCase))
                return;
        }

        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        string? denialReason = null;
        string? msg = null;
        string? lottieUrl = null;
        if (root.TryGetProperty("ui", out var uiEl) && uiEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (uiEl.TryGetProperty("denialReason", out var drEl))
                denialReason = drEl.GetString();
            if (uiEl.TryGetProperty("message", out var msgEl))
                msg = msgEl.GetString();
            if (uiEl.TryGetProperty("lottieUrl", out var lotEl))
                lottieUrl = lotEl.GetString();
            if (uiEl.TryGetProperty("participant", out var pEl) &&
                pEl.ValueKind == System.Text.Json.JsonValueKind.Object &&
                pEl.TryGetProperty("participantTypeId", out var ptIdEl))
            {
                // The participant type id is only logged at debug level and does not change the
                // outcome.
                var ptId = ptIdEl.GetString();
                if (!string.IsNullOrWhiteSpace(ptId))
                    Logger.Debug($"scanAck PARTICIPANT_TYPE_BLACKLIST participantTypeId={ptId}");
            }
        }

        // Only a blacklist denial, named either in code or in ui.denialReason, leads to any
        // action; every other ack is read and then dropped.
        var blacklist =
            string.Equals(code, "PARTICIPANT_TYPE_BLACKLIST", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(denialReason, "PARTICIPANT_TYPE_BLACKLIST", StringComparison.OrdinalIgnoreCase);
        if (!blacklist)
            return;

        // LastError is set even without a visible kiosk, so the main window shows the denial in
        // any case.
        var text = string.IsNullOrWhiteSpace(msg)
            ? "participant type not allowed for badge printing"
            : msg.Trim();
        _state.LastError = text;

        if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible || _lastConfigUpdated is null)
            return;

        try
        {
            // The lottieUrl from the ack, possibly null, is passed through.
            await _kioskStatusWindow.ShowKioskStateAsync("BLACKLIST", _lastConfigUpdated, lottieUrl);
        }
        catch (Exception ex)
        {
            Logger.Warning("Error showing BLACKLIST kiosk state (scanAck)", ex);
        }

        // After four seconds the kiosk returns to WAITING. Visibility and config are checked again
        // on the UI thread, since the window may have been closed meanwhile.
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            try
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
                        await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                });
            }
            catch (Exception ex)
            {
                Logger.Warning("Error showing WAITING after scanAck blacklist", ex);
            }
        });
    }

    /// <summary>
    /// Invoke finishes updating AppState before the kiosk work is queued, so scans see the new
    /// health. On the kiosk, a lost connection outranks printer state. In printing mode a bad
    /// printer shows its message and a good one clears the issue, then WAITING is shown if a config
    /// is cached. In without-printing mode a health change only refreshes WAITING.
    /// </summary>
    private void OnPrinterHealthChanged(PrinterHealth h)
    {
        Dispatcher.Invoke(() =>
        {
            _state.PrinterOk = h.IsOk;
            _state.PrinterIssueText = h.Message ?? "";
        });

        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
                    return;

                if (!_state.WsConnected)
                {
                    await _kioskStatusWindow.ShowNoConnectionAsync();
                    return;
                }

                if (!IsWithoutPrintingMode && !h.IsOk)
                {
                    await _kioskStatusWindow.ShowPrinterIssueAsync(h.Message);
                    return;
                }

                if (!IsWithoutPrintingMode)
                    await _kioskStatusWindow.ClearPrinterIssueAsync();

                if (_lastConfigUpdated is not null)
                    await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error updating kiosk after printer health change", ex);
            }
        });
    }

    /// <summary>
    /// Returns the first regex match in the raw scan, trimmed and with a lowercase leading p made
    /// uppercase, or null for blank input or no match. Example: "x=p1a2b3" gives "P1a2b3".
    /// </summary>
    private static string? ExtractPersonCode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var m = PersonCodeRegex.Match(raw);
        if (!m.Success)
        {
            Logger.Debug("No PersonCode found in QR: " + raw);
            return null;
        }

        var code = m.Value.Trim();

        // Backend rejects lowercase-prefixed codes like "pxG53UD"; uppercase the leading P.
        if (code.Length > 0 && code[0] == 'p')
            code = "P" + code.Substring(1);

        // Minimum length should match backend PERSON_CODE_REGEX ({5,} after P)
        if (code.Length < 6)
        {
            Logger.Debug($"PersonCode too short: {code} (from: {raw})");
            return null;
        }

        Logger.Debug("Extracted PersonCode: " + code + " from QR: " + raw);
        return code;
    }

    /// <summary>
    /// When no code is found, the raw text is passed on. ProcessPersonCodeAsync extracts again and
    /// falls back the same way, so a scan without a match is looked up as is.
    /// </summary>
    private void OnScannerQrReceived(string qr)
    {
        // QR code can be raw string or full URL; we only take PersonCode
        var extracted = ExtractPersonCode(qr) ?? qr;
        
        // Invoke blocks the calling thread until the UI shows the scan and clears the previous
        // error.
        Dispatcher.Invoke(() =>
        {
            _state.LastScan = qr;
            _state.LastError = "";

            _state.PersonCode = extracted;
        });

        // Not awaited, so this handler returns while processing continues; ProcessPersonCodeAsync
        // reports its own errors through LastError and the kiosk.
        _ = ProcessPersonCodeAsync(extracted);
        Logger.Info("QR scanned: " + qr + " -> extracted: " + extracted);
    }

    private void OnScannerError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            _state.LastError = message;
        });
        Logger.Warning("Scanner error: " + message);
    }

    /// <summary>
    /// Steps in order: extract and trim the code, reject blanks, apply the duplicate filter,
    /// require a live socket, require a working printer unless printing is off, show CHECKING and
    /// fetch from the backend. The fetch result is then shown as an action, stopped in
    /// without-printing mode, or saved and printed with PRINTING and then SUCCESS. An exception
    /// inside the try becomes an error state mapped from its message.
    /// </summary>
    private async Task ProcessPersonCodeAsync(string personCode)
    {
        // Extraction runs again because this method also receives typed text from the Check
        // button; null input becomes empty and is rejected below.
        var cleaned = ExtractPersonCode(personCode) ?? personCode ?? string.Empty;
        cleaned = cleaned.Trim();

        if (string.IsNullOrWhiteSpace(cleaned))
        {
            await Dispatcher.InvokeAsync(() => _state.LastError = "Please enter a person code.");
            return;
        }

        // Runs before the connection and printer checks, so a repeat inside the cooldown is
        // dropped even when those checks would fail. A first scan rejected later for no connection
        // still counts as accepted.
        if (!TryAcceptPersonCodeScan(cleaned))
        {
            var ignoreMs = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000);
            await Dispatcher.InvokeAsync(() =>
                _state.LastError = $"Same code ignored ({ignoreMs} ms cooldown).");

            Logger.Debug($"Ignored duplicate scan for {cleaned} within {ignoreMs}ms");
            return;
        }

        try
        {
            // WsConnected is read here without the Dispatcher; no backend call is made while it is
            // false.
            if (!_state.WsConnected)
            {
                await Dispatcher.InvokeAsync(() => _state.LastError = "Lost connection");
                
                if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible)
                {
                    try
                    {
                        await _kioskStatusWindow.ShowNoConnectionAsync();
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing no connection in kiosk", ex);
                    }
                }
                
                return;
            }

            // The printer gate is skipped in without-printing mode; a null issue text reads as
            // Unknown.
            if (!IsWithoutPrintingMode && !_state.PrinterOk)
            {
                await Dispatcher.InvokeAsync(() => _state.LastError =
                    "Printer issue: " + (_state.PrinterIssueText ?? "Unknown"));

                if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible)
                {
                    try
                    {
                        await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing printer issue in kiosk", ex);
                    }
                }
                return;
            }
              
            // Fetch phase: "Checking badge" only (no print)
            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
            {
                // CHECKING is queued without waiting, so the backend fetch starts at once.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync("CHECKING", _lastConfigUpdated);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing CHECKING state in kiosk", ex);
                    }
                });
            }

            // Thrown inside the try, so a missing identity ends up as an error state on the kiosk
            // and in LastError.
            if (_identity is null)
                throw new Exception("Device not enrolled (identity missing).");

            // The result is inspected by reflection in TryExtractAction and TryExtractDocument, so
            // any object with the expected property names, or a (bytes, name, type) tuple, is
            // handled.
            var fetch = await _backend.FetchBadgeAsync(_identity, _settings, cleaned);

            if (TryExtractAction(fetch, out var actionState, out var actionMsg, out var actionLottieUrl))
            {
                // actionState may be any object; its ToString output is normalized together with
                // the message.
                var uiState = KioskStateNormalizer.NormalizeKioskState(actionState?.ToString(), actionMsg); 
                var normalizedForLeadDetection = KioskStateNormalizer.NormalizeState(uiState);

                // With an empty message, the five listed states keep their own screen and any
                // other state is shown as LEAD_CREATED with the status text Lead Created. Example:
                // an empty message with a state normalized to DENIED stays DENIED, and any
                // non-empty message keeps the normalized state and shows that message.
                var isLeadMessageWithoutUiState =
                    string.IsNullOrWhiteSpace(actionMsg)
                    && (normalizedForLeadDetection == "BLACKLIST"
                        || normalizedForLeadDetection == "DOUBLEBADGE"
                        || normalizedForLeadDetection == "REQUIRESFULLPAYMENT"
                        || normalizedForLeadDetection == "DENIED"
                        || normalizedForLeadDetection == "ATTENDANCE");

                var isLeadCreatedMessage = string.IsNullOrWhiteSpace(actionMsg) && !isLeadMessageWithoutUiState;

                if (isLeadCreatedMessage)
                {
                    uiState = "LEAD_CREATED";
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    _state.LastError = isLeadCreatedMessage ? "Lead Created." : actionMsg;
                });

                if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
                {
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            await _kioskStatusWindow.ShowKioskStateAsync(uiState, _lastConfigUpdated, actionLottieUrl);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Error showing kiosk state", ex);
                        }
                    });

                    // WAITING follows after four seconds, checked again on the UI thread because
                    // the kiosk may have been closed meanwhile.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(4000);
                        try
                        {
                            await Dispatcher.InvokeAsync(async () =>
                            {
                                if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
                                    await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Error showing WAITING state after action", ex);
                        }
                    });
                }

                // Also written to the console. The method ends here, so an action response is
                // never printed.
                Console.WriteLine($"[ACTION] state={uiState} msg={actionMsg ?? "-"} lottieUrl={actionLottieUrl ?? "-"}");
                return;
            }

            // In without-printing mode, a non-action response is only reported; nothing is written
            // or printed.
            if (IsWithoutPrintingMode)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _state.LastError =
                        "Printing is deactivated (withoutPrinting=yes). Expected lead response from backend.";
                });
                Logger.Warning("Badge document response while withoutPrinting=yes for " + cleaned);
                return;
            }

            // A shape without Bytes becomes an exception carrying the extractor's message, which
            // the catch turns into an error state.
            if (!TryExtractDocument(fetch, out var pdfBytes, out var fileName, out var contentType, out var fetchError))
            {
                throw new Exception(fetchError ?? "badge-document failed (unknown response shape).");
            }

            // Null bytes are allowed and produce an empty file.
            pdfBytes ??= Array.Empty<byte>();
            // The name is cut to its last path segment, and a blank name, . or .. becomes
            // badge.bin. Example: ..\..\x\a.pdf becomes a.pdf.
            fileName = string.IsNullOrWhiteSpace(fileName) ? "badge.bin" : Path.GetFileName(fileName.Trim());
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                fileName = "badge.bin";

            // The full path is rebuilt and its directory compared with the temp folder, ignoring
            // case and trailing separators. A mismatch falls back to badge.bin, so the write stays
            // inside the temp folder.
            var tempDir = Path.GetFullPath(Path.GetTempPath());
            var pdfPath = Path.GetFullPath(Path.Combine(tempDir, fileName));

            if (!string.Equals(Path.GetDirectoryName(pdfPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    tempDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                pdfPath = Path.Combine(tempDir, "badge.bin");
            }

            // A later badge with the same name overwrites this file.
            File.WriteAllBytes(pdfPath, pdfBytes);

            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync("PRINTING", _lastConfigUpdated);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing PRINTING state in kiosk", ex);
                    }
                });
            }

            // PrintDefault receives the path and the settings; if it throws, the catch shows an
            // error state instead of SUCCESS.
            _printer.PrintDefault(pdfPath, _settings);

            // Wait before transitioning to SUCCESS
            var waitMs = Math.Clamp(_settings.KioskPrintingScreenMs, 0, 15000);
            // Keeps PRINTING on screen for the configured time, and 0 queues SUCCESS right away.
            // Example: 2500 holds PRINTING for about 2.5 s after PrintDefault returns.
            if (waitMs > 0)
                await Task.Delay(waitMs);

            await Dispatcher.InvokeAsync(() => _state.LastError = "Badge sent to printer.");

            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync("SUCCESS", _lastConfigUpdated);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing SUCCESS state in kiosk", ex);
                    }
                });
                _ = Task.Run(async () =>
                {
                    await Task.Delay(4000);
                    try
                    {
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
                                await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing WAITING state after SUCCESS", ex);
                    }
                });
            }

            Logger.Info($"Badge for {cleaned} sent to printer successfully. ContentType: {contentType ?? "-"}");
        }
        catch (Exception ex)
        {
            // The error text goes to LastError. For a visible kiosk with a cached config,
            // MapErrorToKioskState turns the message into a suggested state, NormalizeKioskState
            // settles it, and WAITING follows after four seconds.
            await Dispatcher.InvokeAsync(() => _state.LastError = "Error: " + ex.Message);

            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
            {
                var stateSuggestion = KioskStateNormalizer.MapErrorToKioskState(ex.Message);
                var normalizedState = KioskStateNormalizer.NormalizeKioskState(stateSuggestion, ex.Message);
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync(normalizedState, _lastConfigUpdated, null);
                    }
                    catch (Exception ex2)
                    {
                        Logger.Warning("Error showing DENIED state in kiosk", ex2);
                    }
                });

                _ = Task.Run(async () =>
                {
                    await Task.Delay(4000);
                    try
                    {
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated is not null)
                                await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                        });
                    }
                    catch (Exception ex3)
                    {
                        Logger.Warning("Error showing WAITING state after DENIED", ex3);
                    }
                });
            }

            Logger.Error("Error processing badge for " + cleaned, ex);
        }
    }

    /// <summary>
    /// Typed text goes through the same pipeline as scans, including extraction and the duplicate
    /// filter.
    /// </summary>
    private async void CheckPersonCode_Click(object sender, RoutedEventArgs e)
    {
        var personCode = PersonCodeBox.Text;
        await ProcessPersonCodeAsync(personCode);
    }

    /// <summary>
    /// Reuses a visible status window. A closed one is replaced, because a closed WPF window cannot
    /// be shown again.
    /// </summary>
    private void OpenStatus_Click(object sender, RoutedEventArgs e)
    {
        if (_statusWindow is null || !_statusWindow.IsVisible)
        {
            _statusWindow = new StatusWindow { Owner = this, DataContext = _state };
            _statusWindow.Show();
            return;
        }

        _statusWindow.Activate();
    }

    /// <summary>
    /// Opens a new kiosk window when none is visible, applies the cached config, and shows no
    /// connection if the socket is down. Otherwise it shows a printer issue when printing is on and
    /// the printer is not OK. It never calls ShowKioskStateAsync itself; that waits for the next
    /// config, socket, printer or scan event.
    /// </summary>
    private void OpenKioskStatusWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
        {
            _kioskStatusWindow = new KioskStatusWindow();
            _kioskStatusWindow.Show();

            if (_lastConfigUpdated is not null)
            {
                // Not awaited; the no-connection and printer updates below are queued through the
                // Dispatcher and run after this handler returns.
                _ = _kioskStatusWindow.ApplyConfigUpdatedAsync(_lastConfigUpdated);
            }

            if (!_state.WsConnected)
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowNoConnectionAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing no connection when opening kiosk", ex);
                    }
                });
            }

            if (!IsWithoutPrintingMode && _state.WsConnected && !_state.PrinterOk)
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error showing printer issue when opening kiosk", ex);
                    }
                });
                return;
            }
        }
        else
        {
            _kioskStatusWindow.Activate();
        }
    }

    private void RefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        RefreshPorts();
    }

    /// <summary>
    /// Selects the saved port when it is still listed, or else the first port; with an empty list
    /// nothing is selected.
    /// </summary>
    private void RefreshPorts()
    {
        if (PortBox is null) return;

        var ports = ScannerService.ListPorts();
        PortBox.ItemsSource = ports;

        if (!string.IsNullOrWhiteSpace(_settings.ComPort) && ports.Contains(_settings.ComPort))
            PortBox.SelectedItem = _settings.ComPort;
        else if (ports.Length > 0)
            PortBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Manual connect: on success the port becomes the saved default, and if Connect throws nothing
    /// is saved and the message is shown. The auto-connect loop sees IsOpen and leaves an open port
    /// alone.
    /// </summary>
    private async void ConnectScanner_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PortBox is null)
            {
                _state.LastError = "Port selection not available.";
                return;
            }

            var selected = PortBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected))
            {
                _state.LastError = "No COM port selected.";
                return;
            }

            _scanner.Connect(selected, _settings.BaudRate);
            _state.ScannerConnected = true;
            _state.LastError = "";

            _settings.ComPort = selected;
            await LocalStorage.SaveSettingsAsync(_settings);
            
            Logger.Info($"Scanner connected on {selected} @ baud {_settings.BaudRate}");
        }
        catch (Exception ex)
        {
            _state.ScannerConnected = false;
            _state.LastError = ex.Message;
            Logger.Error("Scanner connect failed", ex);
        }
    }

    /// <summary>
    /// Only closes the port. The auto-connect loop keeps running and tries to reconnect on its next
    /// pass, up to ten seconds later.
    /// </summary>
    private void DisconnectScanner_Click(object sender, RoutedEventArgs e)
    {
        _scanner.Disconnect();
        _state.ScannerConnected = false;
        Logger.Info("Scanner disconnected");
    }

    /// <summary>
    /// Shows the modal enrollment dialog. Cancelling, or a dialog without a Result, leaves
    /// _identity as it was and sets a failure status. On success it stores the identity, re-reads
    /// settings, re-applies the clamped durations and the checkbox to the UI, connects the socket
    /// and restarts the scanner loop.
    /// </summary>
    private async Task EnsureEnrolledAsync()
    {
        _state.Status = UiStatus.LOADING;

        var dlg = new EnrollmentWindow(_backend, _settings) { Owner = this };
        // ShowDialog blocks until the dialog closes, and only an explicit true counts as success.
        var ok = dlg.ShowDialog() == true;

        if (!ok || dlg.Result is null)
        {
            _state.Status = UiStatus.PRINT_FAILED;
            _state.LastError = "Enrollment abgebrochen. App kann nicht arbeiten.";
            return;
        }

        _identity = dlg.Result;

        // Settings are re-read after the dialog, replacing the instance that was passed to it.
        _settings = await LocalStorage.LoadSettingsAsync();

        _state.Status = UiStatus.WELCOME;
        _state.LastError = "";

        var kioskMs = _settings.KioskPrintingScreenMs;
        kioskMs = Math.Clamp(kioskMs, 0, 15000);
        _settings.KioskPrintingScreenMs = kioskMs;
        _state.KioskPrintingScreenMs = kioskMs;

        try
        {
            if (PrintingMsBox is not null)
            {
                PrintingMsBox.Text = kioskMs.ToString();
            }
            if (SameQrIgnoreMsBox is not null)
            {
                SameQrIgnoreMsBox.Text = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000).ToString();
            }
            if (DeactivatePrintingCheck is not null)
                DeactivatePrintingCheck.IsChecked = _settings.DeactivatePrinting;
        }
        catch (Exception ex)
        {
            Logger.Warning("Error setting UI after enrollment", ex);
        }
        await EnsureWsConnectedAsync();

        // Re-apply auto-connect (important when device was not enrolled on startup)
        StartScannerAutoConnect();
    }

    /// <summary>
    /// Clears the stored device, the identity and the socket before enrolling again. Serial and
    /// base URL in AppState are updated only if enrollment succeeds; on cancel the old values stay
    /// visible.
    /// </summary>
    private async void ReEnroll_Click(object sender, RoutedEventArgs e)
    {
        LocalStorage.ClearDevice();
        _identity = null;
        if (_ws is not null)
            await _ws.DisposeAsync();

        _state.WsConnected = false;

        await EnsureEnrolledAsync();

        if (_identity is not null)
        {
            _state.DeviceSerial = _identity.SerialNumber;
            _state.BackendBaseUrl = _settings.BaseUrl;
        }
    }


    // ------------------------
    // Helpers (reflection so we don't depend on exact FetchBadge response type)
    // ------------------------

    private static bool TryExtractAction(
        object? fetch,
        out object? stateRaw,
        out string? uiMessage,
        out string? uiLottieUrl)
    {
        // Decides whether the fetch result is an action rather than a document. An explicit
        // IsAction true wins. Otherwise any object with UiState or Action set and no non-empty
        // Bytes counts as an action. The state comes from UiState, else Action, and the message
        // from UiMessage, else Message.
        stateRaw = null;
        uiMessage = null;
        uiLottieUrl = null;

        if (fetch is null) return false;

        // If legacy DLL returns tuple (bytes, name, type), we never treat it as action.
        if (fetch is ValueTuple<byte[], string, string>) return false;

        if (TryGetBool(fetch, "IsAction", out var isAction) && isAction)
        {
            TryGetObject(fetch, "UiState", out stateRaw);
            if (stateRaw is null)
                TryGetObject(fetch, "Action", out stateRaw);

            // TryGetString succeeds for a present property even when its value is null, so Message
            // is read only when the type has no UiMessage property at all.
            if (TryGetString(fetch, "UiMessage", out var msg)) uiMessage = msg;
            else if (TryGetString(fetch, "Message", out msg)) uiMessage = msg;

            if (TryGetString(fetch, "UiLottieUrl", out var lottie)) uiLottieUrl = lottie;
            return true;
        }

        // Heuristic: if there is a state/action state and no PDF bytes, treat as action.
        TryGetObject(fetch, "UiState", out var stateObj);
        TryGetObject(fetch, "Action", out var actionObj);
        // Reached when IsAction is missing or false. Example: UiState "DENIED" with empty Bytes is
        // an action, while the same result with 10 bytes is treated as a document.
        if (stateObj is null && actionObj is null) return false;

        if (TryGetBytes(fetch, "Bytes", out var bytes) && bytes is not null && bytes.Length > 0)
            return false;

        stateRaw = stateObj ?? actionObj;

        if (TryGetString(fetch, "UiMessage", out var msg2)) uiMessage = msg2;
        else if (TryGetString(fetch, "Message", out msg2)) uiMessage = msg2;

        if (TryGetString(fetch, "UiLottieUrl", out var lottie2)) uiLottieUrl = lottie2;
        return true;
    }

    private static bool TryExtractDocument(
        object? fetch,
        out byte[]? bytes,
        out string? fileName,
        out string? contentType,
        out string? error)
    {
        // Returns true with whatever Bytes holds, null included; FileName and ContentType are
        // optional and stay null when missing. It returns false only for a null result, or when
        // Bytes is missing or not a byte array.
        bytes = null;
        fileName = null;
        contentType = null;
        error = null;

        if (fetch is null)
        {
            error = "Fetch result is null.";
            return false;
        }

        // legacy tuple compatibility
        if (fetch is ValueTuple<byte[], string, string> legacy)
        {
            // Tuple items are read in the order bytes, file name, content type.
            bytes = legacy.Item1;
            fileName = legacy.Item2;
            contentType = legacy.Item3;
            return true;
        }

        if (!TryGetBytes(fetch, "Bytes", out bytes))
        {
            error = "Result has no Bytes.";
            return false;
        }

        TryGetString(fetch, "FileName", out fileName);
        TryGetString(fetch, "ContentType", out contentType);
        return true;
    }

    /// <summary>
    /// The lookup covers public instance properties and ignores case. It returns false only when
    /// the property does not exist; a null value returns true with value null, and any other value
    /// is converted with ToString.
    /// </summary>
    private static bool TryGetString(object obj, string prop, out string? value)
    {
        value = null;
        if (obj is null) return false;
        var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p is null) return false;
        var v = p.GetValue(obj);
        if (v is null) return true;
        value = v.ToString();
        return true;
    }

    /// <summary>
    /// A null value returns true with false. A bool, or text that parses as a bool, sets the value;
    /// anything else returns false. Example: "True" gives true, while the number 1 gives a false
    /// return.
    /// </summary>
    private static bool TryGetBool(object obj, string prop, out bool value)
    {
        value = false;
        if (obj is null) return false;
        var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p is null) return false;
        var v = p.GetValue(obj);
        if (v is null) return true;
        if (v is bool b) { value = b; return true; }
        if (bool.TryParse(v.ToString(), out var pb)) { value = pb; return true; }
        return false;
    }

    /// <summary>
    /// A non-byte[] value returns false, but a null value returns true with bytes null;
    /// TryExtractDocument relies on this difference.
    /// </summary>
    private static bool TryGetBytes(object obj, string prop, out byte[]? bytes)
    {
        bytes = null;
        if (obj is null) return false;
        var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p is null) return false;
        var v = p.GetValue(obj);
        if (v is null) return true;
        if (v is byte[] b) { bytes = b; return true; }
        return false;
    }

    /// <summary>
    /// Returns true whenever the property exists, with its raw value, null included.
    /// </summary>
    private static bool TryGetObject(object obj, string prop, out object? value)
    {
        value = null;
        if (obj is null) return false;
        var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p is null) return false;
        value = p.GetValue(obj);
        return true;
    }
}
