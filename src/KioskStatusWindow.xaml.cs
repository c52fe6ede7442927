/*
 * Drives a WPF kiosk status window whose whole display is an HTML page inside a WebView2 control,
 * rendering Lottie animations, a banner and a status text for self check-in states. Loaded creates
 * the browser environment, maps the local Assets folder to a virtual host and loads the page built
 * by BuildShellHtml. NavigationCompleted then marks the page ready and replays whatever arrived
 * early. Public methods decide which state, text and animation to show and reach the page only
 * through small ExecuteScriptAsync wrappers that call window functions defined in that page. Two
 * flags let the no-connection and printer-issue screens hold the display against ordinary state
 * updates. A page button and F11/Escape switch a borderless fullscreen mode.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen
{
    public partial class KioskStatusWindow : Window
    {
        /// <summary>
        /// Binary semaphore that serialises ShowNoConnectionAsync, ShowPrinterIssueAsync and
        /// ShowKioskStateAsync, so their script calls do not interleave. It is not reentrant: a
        /// method already holding it must not call another gated method, or it waits on itself
        /// forever. ApplyConfigUpdatedAsync and the two Clear methods run without it.
        /// </summary>
        private readonly SemaphoreSlim _uiGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True between EnterFullscreen and ExitFullscreen; it also selects the 1-tap or 3-tap hint
        /// on the page button and whether a page button tap enters or counts toward leaving.
        /// </summary>
        private bool _isFullscreen = false;
        /// <summary>
        /// Set only by the first NavigationCompleted after the shell page loads. Every script
        /// wrapper returns without doing anything while it is false, so early calls either queue
        /// their work in the pending fields or are dropped.
        /// </summary>
        private bool _webReady = false;
        /// <summary>
        /// Latest config received before the page was ready; each new early config replaces the
        /// previous one, so only the newest is replayed.
        /// </summary>
        private WsConfigUpdated? _pendingConfig = null;
        /// <summary>
        /// Records that a no-connection screen was requested before the page loaded;
        /// NavigationCompleted clears it when it replays the screen.
        /// </summary>
        private bool _pendingNoConnection = false;
        private bool _pendingPrinterIssue = false;
        /// <summary>
        /// Printer text captured while the page was not ready. ShowKioskStateAsync also passes it
        /// along for a PRINTERISSUE state, where null makes the page show the default "Printer
        /// issue".
        /// </summary>
        private string? _pendingPrinterIssueText = null;
        /// <summary>
        /// Last UI payload seen, kept so banner and messages can be redrawn after a no-connection
        /// or printer screen without waiting for a new config.
        /// </summary>
        private WsUiPayload? _lastUi = null;
        /// <summary>
        /// Precedence rule: no-connection outranks printer issue. ShowNoConnectionAsync clears the
        /// printer flags, and ShowPrinterIssueAsync does nothing while this flag is set. Only
        /// ClearNoConnectionAsync and ClearPrinterIssueAsync reset them, and while either is set
        /// normal updates still refresh text and banner but never start an animation.
        /// </summary>
        private bool _forceNoConnection = false;  // KRITISCH: Blockiert alle Renders wenn gesetzt
        private bool _forcePrinterIssue = false;  // KRITISCH: Blockiert alle Renders wenn gesetzt
        /// <summary>
        /// Identity of the animation currently loaded, as "STATE|url" or an inline marker.
        /// ShowKioskStateAsync skips reloading when the new key matches. The inline markers and the
        /// null reset in the Clear methods make sure the next normal state always differs and
        /// reloads.
        /// </summary>
        private string? _lastRenderKey;
        /// <summary>
        /// Prevents a second Loaded event from creating another environment and navigating again.
        /// </summary>
        private bool _initDone = false;
        
        // ✅ Vorheriger Fensterzustand für das Verlassen des Vollbilds
        private System.Windows.WindowStyle _prevStyle;
        private System.Windows.ResizeMode _prevResize;
        private System.Windows.WindowState _prevState;
        /// <summary>
        /// Window geometry and style captured by EnterFullscreen and restored by ExitFullscreen;
        /// position and size are only written back when the saved state was Normal.
        /// </summary>
        private double _prevLeft, _prevTop, _prevWidth, _prevHeight;
        /// <summary>
        /// Counts page button taps while fullscreen; three taps in a row, each within 3 seconds of
        /// the previous one, leave fullscreen.
        /// </summary>
        private int _fullscreenExitTapCount = 0;
        private DateTime _lastFullscreenExitTapUtc = DateTime.MinValue;
        /// <summary>
        /// Normalised state last rendered by ShowKioskStateAsync and its UTC start time, used to
        /// enforce minimum display times. They are updated only when that method runs to its end,
        /// not on its early returns or from ShowClosedAsync.
        /// </summary>
        private string? _currentState;  // Aktueller angezeigter State
        private DateTime _currentStateSince;  // Zeitpunkt, wann der aktuelle State angezeigt wurde

        public KioskStatusWindow()
        {
            InitializeComponent();
            // WebView2 setup is deferred to Loaded because it is asynchronous and needs the
            // control from InitializeComponent to exist.
            Loaded += KioskStatusWindow_Loaded;
        }

        // =========================
        // Init WebView
        // =========================
        private async void KioskStatusWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the first await, so a second Loaded arriving during
            // initialisation returns here too.
            if (_initDone) return;
            _initDone = true;

            try
            {
                // Try to initialize WebView2 with explicit environment to avoid runtime issues
                try
                {
                    // ✅ Erstelle Environment mit benutzerdefiniertem UserData-Verzeichnis
                    // LocalAppData statt Program Files, um Acces Denied zu vermeiden
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZalreFen",
                        "WebView2"
                    );
                    // CreateDirectory does nothing if the folder already exists, so this is
                    // harmless on every start.
                    Directory.CreateDirectory(userDataFolder);

                    // A null browser folder makes WebView2 use the installed runtime; the explicit
                    // user data folder is where the browser keeps its profile.
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        null,  // browserExecutableFolder = null (default)
                        userDataFolder  // userDataFolder
                    );
                    // Binds the environment to the control; after this CoreWebView2 is non-null
                    // and can be configured.
                    await LottieWebView.EnsureCoreWebView2Async(env);
                }
                catch (Exception ex)
                {
                    // On this path no handlers are attached and _webReady stays false.
                    // No-connection, printer and config calls are then only queued, and normal
                    // state requests are dropped.
                    Logger.Error($"WebView2 konnte nicht initialisiert werden: {ex.Message}");
                    Logger.Error("Bitte installiere Microsoft Edge WebView2 Runtime von: https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                    
                    // Zeige Benutzer-freundliche Fehlermeldung
                    if (LoadingTextBlock != null)
                    {
                        LoadingTextBlock.Text = "WebView2 Runtime fehlt!\n\n" +
                                              "Bitte installiere Microsoft Edge WebView2 Runtime\n" +
                                              "und starte die Anwendung neu.\n\n" +
                                              "Download:\n" +
                                              "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
                        LoadingTextBlock.FontSize = 16;
                    }
                    // The overlay stays visible with the runtime instructions as the window's only
                    // content, and the method returns before navigation.
                    LoadingOverlay.Visibility = Visibility.Visible;
                    return;
                }

                // Virtual host für Assets (lottie.min.js lokal)
                try
                {
                    // ✅ Verwende Assets-Ordner statt Program Files
                    var assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                    // The folder is created even if empty so the host mapping does not fail on a
                    // missing path. A missing animation file then shows up later as a "Missing
                    // asset" text instead.
                    Directory.CreateDirectory(assetsPath);
                    
                    LottieWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "appassets",
                        assetsPath,
                        Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow
                    );
                }
                catch
                {
                    // Falls irgendwas blockiert: ensureLottie() nutzt dann CDN-Fallback
                }

                // ✅ Setze WebView-Hintergrund (verhindert schwarzen Rand)
                try
                {
                    // White matches the page while it paints, so no dark frame appears around the
                    // content during navigation.
                    LottieWebView.DefaultBackgroundColor = System.Drawing.Color.White;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error setting WebView background color", ex);
                }

                // ✅ CRITICAL: Remove any existing handler first to prevent multiple registrations
                try
                {
                    // Unsubscribing a handler that was never added is a no-op, so remove-then-add
                    // guarantees exactly one registration and one handling per page message.
                    LottieWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error removing WebMessageReceived handler", ex);
                }
                
                // ✅ Fullscreen (Button im WebView -> kein Popup/keine JS-Security-Probleme)
                LottieWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // ✅ CRITICAL: Remove any existing handler first
                try
                {
                    LottieWebView.NavigationCompleted -= LottieWebView_NavigationCompleted;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error removing NavigationCompleted handler", ex);
                }
                
                // Same remove-then-add pattern; a duplicate subscription would run the ready and
                // replay logic twice per navigation.
                LottieWebView.NavigationCompleted += LottieWebView_NavigationCompleted;

                // Reset before navigating so nothing reaches the page until NavigationCompleted
                // confirms the shell's window functions exist.
                _webReady = false;
                LottieWebView.NavigateToString(BuildShellHtml());
            }
            catch (Exception ex)
            {
                // Any failure after the browser started also ends on the overlay with the error
                // text, and the page is not used.
                Logger.Error($"Fehler beim Laden des Kiosk-Status-Fensters: {ex.Message}", ex);
                LoadingOverlay.Visibility = Visibility.Visible;
                if (LoadingTextBlock != null)
                {
                    LoadingTextBlock.Text = $"Fehler beim Laden:\n{ex.Message}\n\nBitte starte die Anwendung neu.";
                    LoadingTextBlock.FontSize = 16;
                }
            }
        }

        /// <summary>
        /// Runs on every completed navigation, whether or not it succeeded. Only the first one,
        /// while _webReady is false, marks the page ready and replays early requests in this order:
        /// header first, then no-connection, else printer issue, else the queued config. Only one
        /// of the three branches runs.
        /// </summary>
        private async void LottieWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // ✅ Hide loading overlay - message display window starts without animation
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Logger.Warning("Error hiding loading overlay", ex);
            }

            // ✅ Mark WebView as ready
            if (_webReady)
                return;
            
            // Setting the flag before any await lets the replayed calls below pass their own
            // _webReady checks.
            _webReady = true;

            // ✅ Set initial header from stored UI (already loaded in MainWindow)
            try
            {
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header on navigation completed", ex);
            }

            // ✅ Apply pending payloads after load (IMMER anwenden, auch wenn NoConnection aktiv ist)
            // Das gewährleistet, dass das Banner/Logo-Bild afterher immer korrekt geladen wird
            if (_pendingNoConnection || _forceNoConnection)
            {
                // The force flag alone also triggers this branch, so no-connection set by any path
                // wins over a queued printer issue or config.
                _pendingNoConnection = false;
                await ShowNoConnectionAsync();
                return;
            }
            if (_pendingPrinterIssue || _forcePrinterIssue)
            {
                _pendingPrinterIssue = false;
                // Uses the text captured while the page was loading; null makes
                // ShowPrinterIssueAsync fall back to "Printer issue".
                await ShowPrinterIssueAsync(_pendingPrinterIssueText);
                return;
            }
            if (_pendingConfig != null)
            {
                // The field is cleared before applying so the queued config is not applied a
                // second time by a later replay.
                var cfg = _pendingConfig;
                _pendingConfig = null;
                await ApplyConfigUpdatedAsync(cfg);
            }
        }

        /// <summary>
        /// The only page message handled is the fullscreen button's "toggleFullscreen", compared
        /// case-insensitively. Other strings are ignored, and any exception is logged instead of
        /// leaving the event handler.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A null result is turned into an empty string so the comparison below simply
                // fails.
                var msg = e.TryGetWebMessageAsString() ?? "";
                if (string.Equals(msg, "toggleFullscreen", StringComparison.OrdinalIgnoreCase))
                {
                    // Fullscreen-Button im WebView bedient (3× beenden)
                    HandleToggleFullscreenFromButton();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error handling WebView message", ex);
            }
        }

        // =========================
        // Public: einmalig neue Config anwenden (z.B. nach WS config_updated)
        // =========================
        public async Task ApplyConfigUpdatedAsync(WsConfigUpdated msg)
        {
            // Applies a new config. Payloads without self check-in UI are ignored entirely, even
            // before _lastUi is updated. Otherwise the payload is remembered, queued if the page
            // is not ready, or used to refresh text and banner and then to show the default state.
            var ui = msg?.Ui;
            if (ui?.SelfCheckinUi == null)
                return;

            // Stored before the readiness check so later header refreshes use the newest banner
            // even when this call only queues.
            _lastUi = ui;

            // Wenn Seite noch nicht geladen -> queue
            if (!_webReady)
            {
                // Overwrites any earlier queued config; NavigationCompleted applies just the
                // latest one.
                _pendingConfig = msg;
                return;
            }

            // ✅ IMMER Texte und Header anwenden (auch wenn NoConnection/PrinterIssue aktiv ist)
            // Das gewährleistet, dass das Banner/Logo-Bild afterher immer korrekt geladen wird
            try
            {
                // Messages go first because the page's setState reads texts from the stored
                // message object; a header error is logged but does not stop the state update.
                await SetMessagesAsync(ui.SelfCheckinUi.Messages);
                await SetHeaderAsync(ui.Config?.Name, ui.SelfCheckinUi.BannerUrl);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error setting messages/header in ApplyConfigUpdated", ex);
            }

            // KRITISCH: Wenn NoConnection oder PrinterIssue aktiv ist, blockiere NUR Lottie-Animation
            // Banner/Texte wurden oben bereits aktualisiert, aber Lottie-Animation darf nicht starten
            if (_forceNoConnection)
            {
                // While a blocking screen is up, only the texts and banner above change; its
                // animation and status text stay until the matching Clear method runs.
                return;
            }
            if (_forcePrinterIssue)
            {
                return;
            }

            // ApplyUiAsync ends in ShowKioskStateAsync, which takes the gate. That is why this
            // method must stay outside the gate.
            await ApplyUiAsync(ui);
        }

        // =========================
        // Public: Verbindungsproblem-Screen (Noconnection.json)
        // =========================
        public async Task ShowNoConnectionAsync()
        {
            // Shows the built-in no-connection animation from the local Assets folder, so it works
            // without network access. The flag is set even when the page is not ready, and it
            // blocks every later normal render until ClearNoConnectionAsync.
            await _uiGate.WaitAsync();
            try
            {
                // KRITISCH: Setze NoConnection-Flag IMMER, auch wenn WebView noch nicht bereit ist
                _forceNoConnection = true;
                // Clearing the printer state here gives no-connection full precedence; the printer
                // screen is not restored automatically when the connection returns.
                _forcePrinterIssue = false;
                _pendingPrinterIssue = false;

                // WebView noch nicht fertig geladen -> queue UND Flag ist gesetzt
                if (!_webReady)
                {
                    // The return inside try still releases the gate through finally.
                    _pendingNoConnection = true;
                    return;
                }

                // Header (Banner/Name) im NoConnection-Screen anzeigen
                await RefreshHeaderFromLastUiAsync();

                // Verbindungsfehler: inline laden (kein Netz nötig)
                _lastRenderKey = "NOCONNECTION|INLINE";
                // The marker key cannot equal any "STATE|url" key, so the first normal state
                // afterwards always reloads its animation.
                await LoadLocalJsonAndShowInlineAsync("Noconnection.json");

                // Verbindungsfehler: zuerst Animation setzen, dann Text
                // Reihenfolge ist wichtig: Animation wird von JS asynchron geladen, Text wird gesetzt
                await SetStateAsync("NOCONNECTION");
            }
            finally { _uiGate.Release(); }
        }

        /// <summary>
        /// Lifts the no-connection block without taking the gate and without drawing a state. The
        /// screen keeps the no-connection animation and text until the next config or
        /// ShowKioskStateAsync call renders something.
        /// </summary>
        public async Task ClearNoConnectionAsync()
        {
            // KRITISCH: Setze Flag SOFORT, bevor WebView-Operationen
            _forceNoConnection = false;
            _pendingNoConnection = false;
            // Forgetting the render key forces the next normal state to load its animation even if
            // it matches the one shown before the outage.
            _lastRenderKey = null;

            // Keine Ladeanimation: Zustand sofort übernehmen
            try
            {
                // Nach NoConnection: Header wieder anzeigen (falls Banner existiert)
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header in ClearNoConnection", ex);
            }
        }

        /// <summary>
        /// Shows the built-in printer animation with a custom text, unless no-connection is active,
        /// in which case the call is discarded entirely, message included.
        /// </summary>
        public async Task ShowPrinterIssueAsync(string? message)
        {
            await _uiGate.WaitAsync();
            try
            {
                // KRITISCH: Prüfe ZUERST ob NoConnection aktiv ist - wenn ja, blockiere sofort
                if (_forceNoConnection)
                {
                    // NoConnection ist aktiv -> blockiere sofort, kein UI-Update
                    return;
                }

                // Set before the readiness check so normal updates are blocked even while the page
                // is still loading.
                _forcePrinterIssue = true;

                // WebView noch nicht fertig geladen -> queue UND Flag ist gesetzt
                if (!_webReady)
                {
                    // WICHTIG: Flag ist gesetzt, also blockiert ApplyUiAsync/ApplyConfigUpdatedAsync bereits
                    _pendingPrinterIssue = true;
                    // Only this early path stores the text. When the page is ready the message is
                    // used directly and not kept.
                    _pendingPrinterIssueText = message;
                    return;
                }

                // Header (Banner/Name) im PrinterIssue-Screen anzeigen
                await RefreshHeaderFromLastUiAsync();

                // Druckerproblem: inline laden (kein Netz nötig)
                _lastRenderKey = "PRINTERISSUE|INLINE";
                // On a missing or unreadable file the page shows an error text instead. The state
                // and custom text below then overwrite it.
                await LoadLocalJsonAndShowInlineAsync("Printerissue.json");

                // Druckerproblem: erst Animation, dann Text
                await SetStateAsync("PRINTERISSUE");
                // The page's setState already writes the default "Printer issue". This custom text
                // is set afterwards so it is not overwritten, and blank input keeps the same
                // default.
                var txt = string.IsNullOrWhiteSpace(message) ? "Printer issue" : message.Trim();
                await SetCustomTextAsync(txt);
            }
            finally { _uiGate.Release(); }
        }

        /// <summary>
        /// Lifts the printer block like ClearNoConnectionAsync does, without the gate and without
        /// drawing a new state.
        /// </summary>
        public async Task ClearPrinterIssueAsync()
        {
            _forcePrinterIssue = false;
            _pendingPrinterIssue = false;
            _pendingPrinterIssueText = null;
            // Forces the next normal state to reload its animation.
            _lastRenderKey = null; // Reset render key

            // KEIN automatisches IDLE von hier – wir warten auf neue Config

            // Nach PrinterIssue: Header wieder anzeigen (falls Banner existiert)
            try
            {
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header in ClearPrinterIssue", ex);
            }
        }

        // =========================
        // Lottie Loading
        // =========================
        public async Task ShowKioskStateAsync(string state, WsConfigUpdated? lastConfig, string? customLottieUrl = null)
        {
            // ✅ DEBUG: Logge empfangenen State
            if (state != null && (state.ToUpperInvariant().Contains("LEAD") || state.ToUpperInvariant().Contains("CREATED")))
            {
                Logger.Debug($"ShowKioskStateAsync called with state: '{state}', customLottieUrl: '{customLottieUrl ?? "NULL"}'");
            }

            // Main state renderer. It normalises the name, diverts the two blocking states before
            // taking the gate, waits out a minimum display time, refreshes texts and banner, and
            // then picks an animation URL and status text. Requests made before the page is ready
            // are dropped, not queued.
            var sNorm = KioskStateNormalizer.NormalizeState(state);

            // Diese zwei kommen NICHT aus config.json -> immer inline
            if (sNorm == "NOCONNECTION") { await ShowNoConnectionAsync(); return; }
            // Routed here before the gate is taken, because the target methods take the gate
            // themselves; this also means these two states never wait for a minimum display time.
            if (sNorm == "PRINTERISSUE") { await ShowPrinterIssueAsync(_pendingPrinterIssueText); return; }
            
            // ✅ Normalisiere UNDEFINED-STATES auf veröffentlichte Status
            // Mapping für Varianten:
            if (sNorm == "NOTFULLYPAID") sNorm = "REQUIRESFULLPAYMENT";
            // Folds spelling variants into the names used by the URL switch and by the page's text
            // switch; "DOUBLEBADGED" becomes "DOUBLEBADGE".
            if (sNorm == "DOUBLEBADGE" || sNorm == "DOUBLEBADGED") sNorm = "DOUBLEBADGE";
            // Also matches on the raw input, so for example "Lead-Created" becomes LEADCREATED
            // whatever the normaliser returned for it.
            if (sNorm == "LEADCREATED" || (state != null && state.ToUpperInvariant().Contains("LEAD") && state.ToUpperInvariant().Contains("CREATED")))
                sNorm = "LEADCREATED";
            
            // ✅ Normalisiere BLACKLIST-Varianten auf einheitlichen State
            if (sNorm == "BLACKLISTED" || sNorm == "PARTICIPANTTYPEBLACKLISTED")
                sNorm = "BLACKLIST";

            // Everything below, including the minimum-time wait, holds the gate, so a queued
            // no-connection or printer request waits behind a pending delay.
            await _uiGate.WaitAsync();
            try
            {
                // Unlike the no-connection and printer paths, nothing is queued here; a state
                // requested before the page loads is lost.
                if (!_webReady) return;

                // Mindestanzeigezeit für bestimmte Zustände (damit sie nicht zu schnell überschrieben werden)
                var now = DateTime.UtcNow;
                // Applies only when switching to a different state; repeating the current one
                // never waits. For example, DENIED drawn at t=0 and SUCCESS requested at t=1.2 s
                // gives elapsed 1.2 s against a 4 s minimum, so the call waits 2.8 s before
                // rendering.
                if (!string.IsNullOrWhiteSpace(_currentState) &&
                    !string.Equals(_currentState, sNorm, StringComparison.OrdinalIgnoreCase))
                {
                    // Prüfe, ob der vorherige State eine Mindestanzeigezeit hat
                    if (NeedsMinDisplayDuration(_currentState, out var minMs))
                    {
                        var minDuration = TimeSpan.FromMilliseconds(minMs);
                        var elapsed = now - _currentStateSince;
                        if (elapsed < minDuration)
                        {
                            // Warte die verbleibende Zeit, bevor der neue State angezeigt wird
                            var remaining = minDuration - elapsed;
                            if (remaining > TimeSpan.Zero)
                            {
                                // The wait happens before the config is checked, so a call that
                                // later returns early for a null config has still waited.
                                await Task.Delay(remaining);
                            }
                        }
                    }
                }

                var ui = lastConfig?.Ui;
                // A payload without self check-in UI ends the call without drawing anything and
                // without updating _currentState.
                if (ui?.SelfCheckinUi == null) return;

                // Keeps the header source current for later RefreshHeaderFromLastUiAsync calls.
                _lastUi = ui;

                // ✅ IMMER Texte und Header anwenden (auch wenn NoConnection/PrinterIssue aktiv ist)
                // Das gewährleistet, dass das Banner/Logo-Bild afterher immer korrekt geladen wird
                try
                {
                    // Texts must reach the page before setState, which reads them. Failures here
                    // are logged and rendering continues.
                    await SetMessagesAsync(ui.SelfCheckinUi.Messages);
                    await SetHeaderAsync(ui.Config?.Name, ui.SelfCheckinUi.BannerUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error setting messages/header in ShowKioskState", ex);
                }

                // KRITISCH: Wenn NoConnection oder PrinterIssue aktiv ist, blockiere NUR Lottie-Animation
                // Banner/Texte wurden oben bereits aktualisiert, aber Lottie-Animation darf nicht starten
                if (_forceNoConnection)
                {
                    // Blocking screens keep their animation and text; only messages and banner
                    // were updated above.
                    return;
                }
                if (_forcePrinterIssue)
                {
                    return;
                }

                // Config deaktiviert -> GESCHLOSSEN wird ERZWUNGEN, Rest ist egal
                if (ui.Config?.IsActive == false)
                {
                    // An inactive config always shows CLOSED, whatever state was requested.
                    // ShowClosedAsync does not update _currentState.
                    await ShowClosedAsync(ui);
                    return;
                }

                // ✅ Wenn Lottie in der Config leer ist, zeige nur Text ohne Animation (keine Fehlermeldung)
                var lottie = ui.SelfCheckinUi?.Lottie;
                // Without any Lottie config only the status text changes and the animation already
                // on screen stays; this return also skips recording _currentState.
                if (lottie == null)
                {
                    // Keine Lottie-Config: zeige nur Text ohne Animation
                    await SetStateAsync(sNorm);
                    // Für BLACKLIST: Setze Text nochmal nach setState, um sicherzustellen dass er nicht überschrieben wird
                    if (sNorm == "BLACKLIST")
                    {
                        await ApplyBlacklistMessageFromConfigAsync(ui.SelfCheckinUi.Messages);
                    }
                    return;
                }

                // Bestimme welche Lottie-URL verwendet werden soll
                // Priorität: customLottieUrl > config-spezifische URL > null
                // ✅ Wenn keine Lottie-URL vorhanden ist, wird nur Text angezeigt (keine Fehlermeldung)
                string? url;
                
                // ✅ KRITISCH: Für BLACKLIST hat die blacklistUrl aus der Config Vorrang
                // customLottieUrl wird für BLACKLIST nur verwendet, wenn keine blacklistUrl vorhanden ist
                if (sNorm == "BLACKLIST")
                {
                    // ✅ BLACKLIST/Blacklisted/Participanttypeblacklisted -> verwende blacklistUrl aus config.json
                    // Fallback: Wenn keine blacklistUrl vorhanden ist, versuche customLottieUrl, dann deniedUrl
                    url = lottie.BlacklistUrl;
                    // BLACKLIST order: the config's blacklist URL, then the caller's custom URL,
                    // then the denied URL. All other states prefer the custom URL.
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        // Fallback: customLottieUrl nur wenn keine blacklistUrl vorhanden ist
                        url = customLottieUrl;
                    }
                    // If all three are blank, url stays blank and only the text changes.
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        // Letzter Fallback: deniedUrl
                        url = lottie.DeniedUrl;
                    }
                }
                else
                {
                    // Für alle anderen States: verwende customLottieUrl wenn vorhanden, sonst config-spezifische URL
                    url = customLottieUrl;
                    
                    // No custom URL: choose by state. Unknown states map to null and therefore
                    // show text only.
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        // Verwende config-spezifische URL basierend auf State
                        url = sNorm switch
                        {
                            "CLOSED"   => lottie.ClosedUrl,
                            "WAITING"  => lottie.WaitingUrl,
                            "CHECKING" => lottie.CheckingUrl,
                            "PRINTING" => lottie.PrintingUrl,
                            "CREATING" => lottie.CreatingUrl,
                            "SUCCESS"  => lottie.SuccessUrl,
                            "LEADCREATED" => lottie.LeadCreatedUrl,
                            "DENIED"   => lottie.DeniedUrl,
                            "DOUBLEBADGE" => lottie.DoubleBadgeUrl,
                            "REQUIRESFULLPAYMENT" => lottie.RequiresFullPaymentUrl,
                            _          => null
                        };
                        
                        // ✅ DEBUG: Prüfe Lead Created URL speziell
                        if (sNorm == "LEADCREATED")
                        {
                            Logger.Debug($"Lead Created State detected. LeadCreatedUrl from config: {lottie.LeadCreatedUrl ?? "NULL"}");
                        }
                        
                        // ✅ Fallback für DOUBLEBADGE, REQUIRESFULLPAYMENT und LEADCREATED wenn keine specific URL vorhanden ist
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            // These two reuse the denied animation when they have none of their
                            // own.
                            if (sNorm == "DOUBLEBADGE" || sNorm == "REQUIRESFULLPAYMENT")
                            {
                                // Fallback auf DeniedUrl für DOUBLEBADGE und REQUIRESFULLPAYMENT
                                url = lottie.DeniedUrl;
                            }
                            // Reached only when LeadCreatedUrl is blank. SuccessUrl is used, and
                            // if that is null the blank lead URL remains, which leads to text
                            // only.
                            if (sNorm == "LEADCREATED")
                            {
                                // ✅ Fallback für LEADCREATED: Verwende success.json als Fallback
                                url = lottie.SuccessUrl ?? lottie.LeadCreatedUrl;
                            }
                            // An explicit CLOSED with an active config and no ClosedUrl guesses
                            // closed.json next to the first configured URL, in the same order as
                            // ShowClosedAsync.
                            if (sNorm == "CLOSED" && string.IsNullOrWhiteSpace(url))
                            {
                                // Für CLOSED: Versuche closed.json aus anderen URLs abzuleiten
                                url =
                                    DeriveSiblingLottieUrl(lottie.WaitingUrl) ??
                                    DeriveSiblingLottieUrl(lottie.CheckingUrl) ??
                                    DeriveSiblingLottieUrl(lottie.PrintingUrl) ??
                                    DeriveSiblingLottieUrl(lottie.SuccessUrl) ??
                                    DeriveSiblingLottieUrl(lottie.DeniedUrl);
                            }
                            // ✅ Wenn keine URL vorhanden ist, wird nur Text angezeigt (keine Fehlermeldung)
                        }
                    }
                }

                // KEIN Netz / kein Update -> nur Text setzen, sonst schicken
                var renderKey = $"{sNorm}|{url ?? ""}";
                var shouldLoadLottie = !string.IsNullOrWhiteSpace(url) && renderKey != _lastRenderKey;
                if (shouldLoadLottie)
                {
                    // Recorded before the script call; the page's setLottie is asynchronous, so a
                    // failed download still leaves this key in place.
                    _lastRenderKey = renderKey;
                    await SetLottieAsync(url);
                }

                // Runs after setLottie so the text matches the new state even while the animation
                // is still downloading.
                await SetStateAsync(sNorm);
                
                // ✅ Für BLACKLIST: Apply custom message from config NACH setState und NACH SetLottie
                // Dies stellt sicher, dass der Text nicht von setState oder der Lottie-Animation überschrieben wird
                if (sNorm == "BLACKLIST")
                {
                    // Only applies when the config's blacklist text is non-blank; otherwise the
                    // page's own text from setState remains.
                    await ApplyBlacklistMessageFromConfigAsync(ui.SelfCheckinUi.Messages);
                }

                // ✅ Speichere State und Zeitpunkt für Mindestanzeigezeit
                _currentState = sNorm;
                // The start time is taken after all script calls finished, so the minimum time
                // counts from when rendering completed.
                _currentStateSince = DateTime.UtcNow;
            }
            finally { _uiGate.Release(); }
        }

        /// <summary>
        /// Returns the minimum time a state stays on screen before a different state may replace
        /// it: 1000 ms for CHECKING, 4000 ms for the rejection states and LEADCREATED, and no
        /// minimum (false, 0) for everything else, including null or blank.
        /// </summary>
        private static bool NeedsMinDisplayDuration(string state, out int minMs)
        {
            minMs = 0;
            if (string.IsNullOrWhiteSpace(state))
                return false;

            // The input is already normalised by ShowKioskStateAsync, so only names without
            // underscores match, as "REQUIRESFULLPAYMENT".
            var stateUpper = state.ToUpperInvariant();

            // CHECKING: 1 Sekunde
            if (stateUpper == "CHECKING")
            {
                minMs = 1000;
                return true;
            }

            // BLACKLIST, DENIED, NOT_FULLY_PAID, DOUBLE_BADGE, LEADCREATED: 4 Sekunden
            if (stateUpper == "REQUIRESFULLPAYMENT" || stateUpper == "DOUBLEBADGE" || 
                stateUpper == "DENIED" || stateUpper == "BLACKLIST" || stateUpper == "LEADCREATED")
            {
                minMs = 4000;
                return true;
            }

            return false;
        }

        // =========================
        // Header Refresh
        // =========================
        private async Task RefreshHeaderFromLastUiAsync()
        {
            // Redraws messages and banner from the remembered payload. It does nothing before the
            // page loads or before any config with self check-in UI arrived, and failures are
            // logged, not thrown.
            if (!_webReady) return;
            if (_lastUi?.SelfCheckinUi == null) return;

            try
            {
                await SetMessagesAsync(_lastUi.SelfCheckinUi.Messages);
                await SetHeaderAsync(_lastUi.Config?.Name, _lastUi.SelfCheckinUi.BannerUrl);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header from last UI", ex);
            }
        }

        // =========================
        // Config anwenden und Standardzustand anzeigen
        // =========================
        private async Task ApplyUiAsync(WsUiPayload ui)
        {
            // KRITISCH: Prüfe ZUERST NoConnection-Flag - wenn gesetzt, blockiere sofort
            if (_forceNoConnection)
            {
                // Applies a config's messages, banner and default state; blocking screens stop it
                // before any script call, unlike ApplyConfigUpdatedAsync.
                return; // Verhindert überschreibende Renders nach ShowNoConnectionAsync()
            }
            // KRITISCH: Prüfe ZUERST PrinterIssue-Flag - wenn gesetzt, blockiere sofort
            if (_forcePrinterIssue)
            {
                return; // Verhindert überschreibende Renders nach ShowPrinterIssueAsync()
            }

            // Self check-in UI may be null here, so the texts reset to an empty message object and
            // the banner is hidden.
            var self = ui.SelfCheckinUi;

            await SetMessagesAsync(self?.Messages);
            await SetHeaderAsync(ui.Config?.Name, self?.BannerUrl);

            // An inactive config shows CLOSED instead of the waiting state.
            if (ui.Config?.IsActive == false)
            {
                await ShowClosedAsync(ui);
                return;
            }

            // Standardzustand: wartet auf Scan
            await ShowKioskStateAsync("WAITING", new WsConfigUpdated { Ui = ui });
        }

        /// <summary>
        /// Reads an animation file from the Assets folder and hands its text to the page's inline
        /// loader. Missing files and read errors are reported as on-screen text, not as exceptions,
        /// so callers never see a failure.
        /// </summary>
        private async Task LoadLocalJsonAndShowInlineAsync(string fileName)
        {
            try
            {
                // ✅ Verwende Assets-Ordner statt Program Files
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName);
                // The message includes the full expected path so the missing file can be located
                // on the kiosk.
                if (!File.Exists(path))
                {
                    await SetCustomTextAsync($"Missing asset: {fileName}\nPath:\n{path}");
                    return;
                }

                // No network is involved, which is why the blocking screens use this path.
                var jsonText = await File.ReadAllTextAsync(path);
                await SetLottieInlineAsync(jsonText);
            }
            catch (Exception ex)
            {
                await SetCustomTextAsync($"Asset load failed: {ex.Message}");
            }
        }

        // ✅ KRITISCH: Nur für CLOSED verwenden, NICHT für andere States wie PRINTING!
        // Dies verhindert, dass falsche Lottie-Dateien angezeigt werden
        private static string? DeriveSiblingLottieUrl(string? anyUrl)
        {
            if (string.IsNullOrWhiteSpace(anyUrl))
                return null;

            try
            {
                var uri = new Uri(anyUrl);
                var path = uri.AbsolutePath; // e.g. /u/123/waiting.json
                var lastSlash = path.LastIndexOf('/');
                if (lastSlash < 0) return null;

                // Keeping the trailing slash means the new file name is appended straight onto the
                // directory path.
                var dir = path.Substring(0, lastSlash + 1);
                var replaced = new UriBuilder(uri) { Path = dir + "closed.json" };
                return replaced.Uri.ToString();
            }
            catch
            {
                // Reached when the string is not an absolute URI, for example
                // "assets/waiting.json", which becomes "assets/closed.json". Text without any
                // slash gives null.
                var lastSlash = anyUrl.LastIndexOf('/');
                if (lastSlash < 0) return null;

                var dir = anyUrl.Substring(0, lastSlash + 1);
                return dir + "closed.json";
            }
        }

        /// <summary>
        /// Shows CLOSED for an inactive config. The animation comes from ClosedUrl or, failing
        /// that, closed.json derived from the first non-blank URL among waiting, checking,
        /// printing, success and denied. Blocking screens stop it before any script call.
        /// </summary>
        private async Task ShowClosedAsync(WsUiPayload ui)
        {
            // KRITISCH: Prüfe ZUERST NoConnection-Flag - wenn gesetzt, blockiere sofort
            if (_forceNoConnection)
                return; // Verhindert überschreibende Renders nach ShowNoConnectionAsync()

            // KRITISCH: Prüfe ZUERST PrinterIssue-Flag - wenn gesetzt, blockiere sofort
            if (_forcePrinterIssue)
                return; // Verhindert überschreibende Renders nach ShowPrinterIssueAsync()

            // ✅ KRITISCH: Für CLOSED verwende closedUrl oder leite aus anderen URLs ab
            // NIEMALS deny.json verwenden!
            // WICHTIG: Wenn keine URL vorhanden ist, wird nur Text angezeigt (keine Fehlermeldung)
            var lottie = ui.SelfCheckinUi?.Lottie;
            // Both the Lottie block and its URLs may be null; the null-conditional accesses carry
            // that into the blank check.
            var url = lottie?.ClosedUrl;
            
            // Keine closedUrl: closed.json aus dem Ordner der anderen URLs ableiten
            if (string.IsNullOrWhiteSpace(url))
            {
                url =
                    DeriveSiblingLottieUrl(lottie?.WaitingUrl) ??
                    DeriveSiblingLottieUrl(lottie?.CheckingUrl) ??
                    DeriveSiblingLottieUrl(lottie?.PrintingUrl) ??
                    DeriveSiblingLottieUrl(lottie?.SuccessUrl) ??
                    DeriveSiblingLottieUrl(lottie?.DeniedUrl);
            }
            
            // ✅ Nur laden wenn eine URL vorhanden ist
            if (!string.IsNullOrWhiteSpace(url))
            {
                // The key is set unconditionally, so a later CLOSED from ShowKioskStateAsync with
                // the same URL does not reload the animation.
                _lastRenderKey = $"CLOSED|{url}";
                await SetLottieAsync(url);
            }

            // ✅ Normalisiere CLOSED explizit (nicht aus Config ableiten)
            await SetStateAsync("CLOSED");
        }

        // =========================
        // JS Calls
        // =========================
        private async Task SetLottieAsync(string? lottieJsonUrl)
        {
            // Calls the page's setLottie. On the page each call takes a new token and aborts the
            // previous download, and results belonging to an older token are discarded, so the
            // last call wins. An HTML response or a failed download shows an error text, while
            // aborted downloads stay silent.
            if (!_webReady) return;
            // Serialising produces a quoted, escaped JSON literal that is also valid JavaScript,
            // so quotes in the URL cannot end the argument early. A null URL becomes null, and the
            // page returns at once after only invalidating earlier loads.
            var arg = JsonSerializer.Serialize(lottieJsonUrl);
            var script = $"window.setLottie({arg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Calls the page's setLottieInline with the full animation JSON as a string. It shares the
        /// token with setLottie, so a later URL load supersedes it. Empty text or text starting
        /// with "&lt;" shows "Animation failed".
        /// </summary>
        private async Task SetLottieInlineAsync(string jsonText)
        {
            if (!_webReady) return;
            var arg = JsonSerializer.Serialize(jsonText ?? string.Empty);
            var script = $"window.setLottieInline({arg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// The page ignores the name argument and uses only the banner. A non-blank URL shows the
        /// header, and layout then moves the content below it when its height is under half the
        /// screen. For example, a 180 px banner on a 1080 px screen gives a ratio of 0.17, so the
        /// content starts at 180 px with 24 px padding. Taller banners leave the content
        /// full-screen, and a load error hides the header.
        /// </summary>
        private async Task SetHeaderAsync(string? configName, string? bannerUrl)
        {
            if (!_webReady) return;

            var nameArg = JsonSerializer.Serialize(configName ?? string.Empty);
            var bannerArg = JsonSerializer.Serialize(bannerUrl ?? string.Empty);

            var script = $"window.setHeader({nameArg},{bannerArg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// A null argument sends an empty message object, so the page's setState falls back to its
        /// built-in default text for every state.
        /// </summary>
        private async Task SetMessagesAsync(WsSelfCheckinMessages? messages)
        {
            if (!_webReady) return;
            var arg = JsonSerializer.Serialize(messages ?? new WsSelfCheckinMessages());
            var script = $"window.setMessages({arg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// The name is normalised again because the page matches exact upper-case names. The page's
        /// setState only changes the text; unknown states produce an empty text.
        /// </summary>
        private async Task SetStateAsync(string state)
        {
            if (!_webReady) return;
            var norm = KioskStateNormalizer.NormalizeState(state);
            var arg = JsonSerializer.Serialize(norm);
            var script = $"window.setState({arg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Overwrites the status text with a plain string; the page writes it as textContent, so
        /// markup in it shows literally.
        /// </summary>
        private async Task SetCustomTextAsync(string text)
        {
            if (!_webReady) return;
            var arg = JsonSerializer.Serialize(text ?? string.Empty);
            var script = $"window.setCustomText({arg});";
            await LottieWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Writes the config's blacklist text on top of whatever setState chose. Blank or missing
        /// text leaves the page's own wording alone.
        /// </summary>
        private async Task ApplyBlacklistMessageFromConfigAsync(WsSelfCheckinMessages? messages)
        {
            if (!_webReady) return;
            var blacklistMessage = messages?.Blacklist?.Trim();
            if (string.IsNullOrWhiteSpace(blacklistMessage))
                return; // Kein Fallback: wenn nicht vorhanden, wird der Standardtext von HTML verwendet
            await SetCustomTextAsync(blacklistMessage);
        }

        // ✅ Banner + Content Layout (Logo/Banner oben, Animationen darunter)
        private static string BuildShellHtml()
        {
            // Page the window renders into. It is zoomed to 75%, and it exposes setLottie,
            // setLottieInline, setMessages, setHeader, setState, setCustomText, setFsBtnTapHint
            // and layout on window for the wrappers above. Its Lottie script loader tries the
            // local virtual host first, then remote copies, and caches success. State texts come
            // from the message object with built-in defaults. The fullscreen button posts
            // "toggleFullscreen" back to the host. Resizing and fullscreen events rerun layout,
            // with extra runs after 100 and 500 ms for late size changes.
            return """
<!doctype html>
<html>
<head>
  <meta charset='utf-8' />
  <meta name='viewport' content='width=device-width, initial-scale=1' />
  <style>
    * {
      box-sizing: border-box;
    }

    html, body {
      width: 100%;
      height: 100%;
      margin: 0;
      padding: 0;
      overflow: hidden;
      background: #F5F5F5;
      font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Roboto', 'Oxygen', 'Ubuntu', 'Cantarell', 'Fira Sans', 'Droid Sans', 'Helvetica Neue', sans-serif;
      -webkit-font-smoothing: antialiased;
      -moz-osx-font-smoothing: grayscale;
    }

    #header {
      position: fixed;
      top: 0;
      left: 0;
      right: 0;
      width: 100%;
      display: none;
      z-index: 1;
      overflow: hidden;
      background: transparent;
      pointer-events: none;
      height: auto;
    }

    #header img {
      width: 100%;
      height: auto;
      display: block;
      object-fit: contain;
      object-position: top center;
      image-rendering: -webkit-optimize-contrast;
    }

    #content {
      position: absolute;
      left: 0;
      right: 0;
      bottom: 0;
      top: 0;
      display: flex;
      flex-direction: column;
      align-items: center;
      justify-content: center;
      gap: 24px;
      padding: 24px;
      box-sizing: border-box;
      z-index: 100;
      background: transparent;
      overflow: hidden;
    }

    #animationWrap {
      width: min(720px, 90vw);
      height: min(720px, 70vh);
      max-width: 100%;
      max-height: 100%;
      display: flex;
      align-items: center;
      justify-content: center;
      background: rgba(255, 255, 255, 0.95);
      backdrop-filter: blur(8px);
      border-radius: 16px;
      box-shadow: 0 4px 20px rgba(0, 0, 0, 0.15),
                  0 0 0 1px rgba(0, 0, 0, 0.08);
      padding: 20px;
      transition: box-shadow 0.3s ease;
      z-index: 110;
      position: relative;
      overflow: hidden;
    }

    #animationWrap:hover {
      box-shadow: 0 8px 30px rgba(0, 0, 0, 0.12),
                  0 0 0 1px rgba(0, 0, 0, 0.06);
    }

    #animationHost {
      width: 100%;
      height: 100%;
      background: transparent;
      border-radius: 16px;
      display: flex;
      align-items: center;
      justify-content: center;
      position: absolute;
      top: 0;
      left: 0;
      right: 0;
      bottom: 0;
      overflow: hidden;
    }

    #messageText {
      margin-top: 8px;
      font-size: clamp(20px, 4vw, 40px);
      font-weight: 700;
      color: #1F2937;
      text-align: center;
      line-height: 1.3;
      white-space: pre-wrap;
      letter-spacing: -0.3px;
      padding: 0 20px;
      max-width: 90vw;
      z-index: 120;
      position: relative;
      text-shadow: 0 2px 4px rgba(255, 255, 255, 0.8),
                   0 0 8px rgba(255, 255, 255, 0.6);
    }

    #fsBtn {
      position: fixed;
      left: 24px;
      bottom: 24px;
      z-index: 9999;
      border: 1.5px solid #E5E7EB;
      background: #FFFFFF;
      color: #4B5563;
      border-radius: 12px;
      padding: 12px 16px;
      font-weight: 600;
      font-size: 16px;
      cursor: pointer;
      box-shadow: 0 4px 12px rgba(0, 0, 0, 0.1);
      user-select: none;
      transition: all 0.2s ease;
      display: flex;
      align-items: center;
      justify-content: center;
      min-width: 48px;
      min-height: 48px;
    }

    #fsBtn:hover {
      background: #F9FAFB;
      border-color: #D1D5DB;
      transform: translateY(-1px);
      box-shadow: 0 6px 16px rgba(0, 0, 0, 0.12);
    }

    #fsBtn:active {
      transform: translateY(0);
      box-shadow: 0 2px 8px rgba(0, 0, 0, 0.1);
    }

    /* Responsive Design */
    @media (max-width: 768px) {
      #animationWrap {
        width: 95vw;
        height: min(500px, 65vh);
        border-radius: 20px;
        padding: 16px;
      }

      #messageText {
        font-size: clamp(18px, 5vw, 32px);
        padding: 0 16px;
      }

      #content {
        gap: 16px;
        padding: 16px;
      }

      #fsBtn {
        left: 16px;
        bottom: 16px;
        padding: 12px 16px;
        font-size: 16px;
        min-width: 48px;
        min-height: 48px;
      }
    }

    @media (max-width: 480px) {
      #animationWrap {
        width: 98vw;
        height: min(400px, 60vh);
        border-radius: 16px;
        padding: 12px;
      }

      #messageText {
        font-size: clamp(16px, 6vw, 28px);
        padding: 0 12px;
      }

      #header {
        height: 100px;
      }
    }

    /* Smooth animations */
    @keyframes fadeIn {
      from {
        opacity: 0;
        transform: translateY(20px);
      }
      to {
        opacity: 1;
        transform: translateY(0);
      }
    }

    #animationWrap {
      animation: fadeIn 0.5s ease-out;
    }

    #messageText {
      animation: fadeIn 0.6s ease-out 0.1s both;
    }
  </style>
</head>
<body>
  <div id='header'>
    <img id='bannerImg' alt='' />
  </div>

  <div id='content'>
    <div id='animationWrap'>
      <div id='animationHost'></div>
    </div>
    <div id='messageText'></div>
  </div>

  <button id='fsBtn' title='Vollbild umschalten'>⛶</button>

  <script>
    // ✅ Setze Zoom-Level auf 75% (entspricht etwa 3-4x Strg -)
    document.body.style.zoom = '0.75';
    document.documentElement.style.zoom = '0.75';

    let _anim = null;
    let _messages = {};
    let _lottieReady = false;

    const host = document.getElementById('animationHost');
    const header = document.getElementById('header');
    const bannerImg = document.getElementById('bannerImg');
    const content = document.getElementById('content');
    const messageEl = document.getElementById('messageText');
    const fsBtn = document.getElementById('fsBtn');

    // ✅ LAST-WINS token
    let _token = 0;
    let _abortCtl = null;

    function nextToken() {
      _token++;
      const t = _token;

      if (_abortCtl) { try { _abortCtl.abort(); } catch (e) {} }
      _abortCtl = new AbortController();

      return { t, signal: _abortCtl.signal };
    }

    function isCurrent(t) { return t === _token; }

    function freshContainer() {
      const el = document.createElement('div');
      el.style.width = '100%';
      el.style.height = '100%';
      el.style.background = 'transparent';
      el.style.display = 'flex';
      el.style.alignItems = 'center';
      el.style.justifyContent = 'center';
      el.style.position = 'absolute';
      el.style.top = '0';
      el.style.left = '0';
      el.style.right = '0';
      el.style.bottom = '0';
      el.style.overflow = 'hidden';
      try { host.replaceChildren(el); } catch { host.innerHTML = ''; host.appendChild(el); }
      return el;
    }

    function hardDestroy() {
      try { if (_anim) { _anim.destroy(); _anim = null; } } catch (e) {}
    }

    function layout() {
      const bannerVisible = header.style.display !== 'none';
      
      if (!bannerVisible) {
        // Kein Banner: Content füllt den ganzen Bildschirm
        content.style.top = '0px';
        content.style.bottom = '0px';
        content.style.paddingTop = '0px';
        return;
      }
      
      // ✅ Prüfe Banner-Höhe: Wenn es ein Streifen ist (kleiner als 50% der Bildschirmhöhe), 
      // verschiebe Content nach unten. Wenn es ein Vollbild ist, zentriere alles.
      if (bannerImg.complete && bannerImg.naturalHeight > 0) {
        const headerHeight = header.offsetHeight || header.clientHeight || 0;
        // ✅ Verwende verschiedene Methoden für Bildschirmhöhe (funktioniert auch im Vollbildmodus)
        const screenHeight = Math.max(
          window.innerHeight || 0,
          document.documentElement.clientHeight || 0,
          document.body.clientHeight || 0,
          screen.height || 0
        );
        
        // ✅ Wenn screenHeight 0 ist (sollte nicht passieren), verwende Fallback
        const effectiveHeight = screenHeight > 0 ? screenHeight : window.innerHeight || 800;
        const bannerRatio = headerHeight / effectiveHeight;
        
        if (bannerRatio < 0.5 && headerHeight > 0) {
          // Streifen-Banner: Content nach unten verschieben
          content.style.top = headerHeight + 'px';
          content.style.bottom = '0px';
          content.style.paddingTop = '24px';
        } else {
          // Vollbild-Banner oder kein Banner: Content zentrieren (füllt ganzen Bildschirm)
          content.style.top = '0px';
          content.style.bottom = '0px';
          content.style.paddingTop = '0px';
        }
      } else {
        // Fallback: Warte auf Bild-Laden
        if (!bannerImg.onload || !bannerImg.onload.toString().includes('layout')) {
          bannerImg.onload = function() {
            layout();
            setTimeout(layout, 100);
            setTimeout(layout, 500);
          };
        }
        // Temporär: Content nach unten verschieben (konservativ)
        const headerHeight = header.offsetHeight || header.clientHeight || 0;
        if (headerHeight > 0) {
          content.style.top = headerHeight + 'px';
          content.style.bottom = '0px';
          content.style.paddingTop = '24px';
        } else {
          content.style.top = '0px';
          content.style.bottom = '0px';
          content.style.paddingTop = '0px';
        }
      }
    }

    fsBtn.addEventListener('click', () => {
      try {
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.postMessage('toggleFullscreen');
        }
      } catch (e) {}
    });

    window.setFsBtnTapHint = function(_currentTapIgnored, requiredTap) {
      const btn = document.getElementById('fsBtn');
      if (!btn) return;
      btn.textContent = '⛶';
      const req = Math.max(1, parseInt(requiredTap, 10) || 1);
      btn.title = req <= 1 ? 'Vollbild' : 'Vollbild beenden: ' + req + 'x tippen';
    };

    function pick(key, fallback) {
      const v = _messages && _messages[key];
      if (typeof v === 'string' && v.trim().length) return v.trim();
      return fallback;
    }

    function setMessageByState(stateUpper) {
      let text = '';
      switch (stateUpper) {
        case 'NOCONNECTION': text = 'Lost connection'; break;
        case 'PRINTERISSUE': text = 'Printer issue'; break;

        case 'CLOSED':   text = pick('closed', 'Geschlossen'); break;
        case 'WAITING':  text = pick('waiting', 'Bitte QR-Code scannen'); break;
        case 'CHECKING': text = pick('checking', 'Bitte warten…'); break;
        case 'CREATING': text = pick('creating', 'Erstelle Badge…'); break;
        case 'PRINTING': text = pick('printing', 'Drucke Badge…'); break;
        case 'SUCCESS':  text = pick('success', 'Fertig ✅'); break;

        case 'LEADCREATED': text = pick('leadCreated', 'Lead created ✅'); break;

        case 'DOUBLEBADGE': text = pick('doubleBadge', 'Badge existiert bereits ❌'); break;
        case 'REQUIRESFULLPAYMENT': text = pick('requiresFullPayment', 'Zahlung erforderlich ❌'); break;

        case 'BLACKLIST':
        case 'BLACKLISTED':
        case 'PARTICIPANTTYPEBLACKLISTED':
          text = pick('blacklist', 'Blacklisted ❌'); break;
        case 'DENIED':   text = pick('denied', 'Nicht möglich ❌'); break;

        default: text = ''; break;
      }
      messageEl.textContent = text;
    }

    function loadScript(src) {
      return new Promise((resolve, reject) => {
        const s = document.createElement('script');
        s.src = src;
        s.async = true;
        s.onload = () => resolve(true);
        s.onerror = () => reject(new Error('failed: ' + src));
        document.head.appendChild(s);
      });
    }

    async function ensureLottie() {
      if (_lottieReady) return true;

      const candidates = [
        'https://appassets/lottie.min.js',
        'https://backend.kiosk-assets.example/assets/vendor/lottie.min.js',
        'https://cdnjs.cloudflare.com/ajax/libs/lottie-web/5.12.2/lottie.min.js'
      ];

      for (const url of candidates) {
        try {
          await loadScript(url);
          if (window.lottie) { _lottieReady = true; return true; }
        } catch (e) {}
      }
      return false;
    }

    window.setCustomText = function(text) {
      messageEl.textContent = (text || '').toString();
    };

    window.setLottieInline = async function(jsonText) {
      const { t } = nextToken();

      try {
        const ok = await ensureLottie();
        if (!ok || !window.lottie) {
          messageEl.textContent = 'Animation engine missing';
          return;
        }
        if (!isCurrent(t)) return;

        hardDestroy();
        const container = freshContainer();

        const trimmed = (jsonText || '').trim();
        if (!trimmed.length) throw new Error('empty json');
        if (trimmed.startsWith('<')) throw new Error('html instead of json');

        const data = JSON.parse(trimmed);
        if (!isCurrent(t)) return;

        _anim = window.lottie.loadAnimation({
          container,
          renderer: 'svg',
          loop: true,
          autoplay: true,
          animationData: data
        });
      } catch (e) {
        messageEl.textContent = 'Animation failed';
        console.log(e);
      }
    };

    window.setLottie = async function(url) {
      const { t, signal } = nextToken();

      try {
        if (!url) return;

        const ok = await ensureLottie();
        if (!ok || !window.lottie) {
          messageEl.textContent = 'Animation engine missing';
          return;
        }
        if (!isCurrent(t)) return;

        hardDestroy();
        const container = freshContainer();

        const res = await fetch(url, { cache: 'no-store', signal });
        const text = await res.text();
        if (!res.ok) throw new Error('HTTP ' + res.status);
        if (!isCurrent(t)) return;

        const trimmed = (text || '').trim();
        if (trimmed.startsWith('<')) throw new Error('HTML statt JSON');

        const data = JSON.parse(trimmed);
        if (!isCurrent(t)) return;

        _anim = window.lottie.loadAnimation({
          container,
          renderer: 'svg',
          loop: true,
          autoplay: true,
          animationData: data
        });
      } catch (e) {
        if (e && (e.name === 'AbortError' || (''+e).includes('AbortError'))) return;
        messageEl.textContent = 'Animation konnte nicht geladen werden';
        console.log(e);
      }
    };

    window.setMessages = function(m) {
      try { _messages = (m && typeof m === 'object') ? m : {}; }
      catch (e) { _messages = {}; }
    };

    window.setHeader = function(_configNameIgnored, bannerUrl) {
      try {
        const url = (bannerUrl || '').toString().trim();

        if (url.length) {
          header.style.display = 'block';
          // ✅ Layout nach Bild-Laden aktualisieren (für korrekte Höhe und Positionierung)
          bannerImg.onload = function() {
            layout();
            // ✅ Zusätzlich nach kurzer Verzögerung nochmal layouten (für Browser-Rendering)
            setTimeout(layout, 100);
            setTimeout(layout, 500);
          };
          bannerImg.onerror = function() {
            header.style.display = 'none';
            layout();
          };
          bannerImg.src = url;
          // ✅ Initiales Layout (auch wenn Bild noch nicht geladen)
          layout();
        } else {
          bannerImg.onload = null;
          bannerImg.onerror = null;
          bannerImg.src = '';
          header.style.display = 'none';
          layout();
        }
      } catch (e) { console.log(e); }
    };

    window.setState = function(state) {
      const s = (state || '').trim().toUpperCase();
      setMessageByState(s);
    };

    window.addEventListener('resize', function() {
      layout();
      // ✅ Zusätzliches Layout nach kurzer Verzögerung (für Vollbild-Wechsel)
      setTimeout(layout, 100);
      setTimeout(layout, 500);
    });
    
    // ✅ Auch auf Fullscreen-Änderungen reagieren
    document.addEventListener('fullscreenchange', layout);
    document.addEventListener('webkitfullscreenchange', layout);
    document.addEventListener('mozfullscreenchange', layout);
    document.addEventListener('MSFullscreenChange', layout);
    
    layout();
  </script>
</body>
</html>
""";
        }

        // =========================
        // Fullscreen (WPF Window)
        // =========================
        private void HandleToggleFullscreenFromButton()
        {
            // ✅ Vollbild über Fullscreen-Button: immer aktivieren
            if (!_isFullscreen)
            {
                // Outside fullscreen a single tap enters it. The counter resets so earlier taps
                // never count toward leaving.
                _fullscreenExitTapCount = 0;
                EnterFullscreen();
                return;
            }

            // ✅ Aktuell Vollbild aktiv: Beenden nur bei 3-mal tippen innerhalb von 3s
            var now = DateTime.UtcNow;
            // The 3-second window is measured between consecutive taps, not from the first one.
            // Taps at 0, 2.9 and 5.8 s exit, while taps at 0, 1 and 4.5 s restart the count at the
            // third tap.
            if (_fullscreenExitTapCount > 0 && (now - _lastFullscreenExitTapUtc).TotalMilliseconds > 3000)
                _fullscreenExitTapCount = 0;

            _lastFullscreenExitTapUtc = now;
            _fullscreenExitTapCount++;

            // The first two taps only update the timestamp; nothing visible changes on the page.
            if (_fullscreenExitTapCount < 3)
                return;

            _fullscreenExitTapCount = 0;
            ExitFullscreen();
        }

        /// <summary>
        /// Updates the fullscreen button's tooltip to "3x" while fullscreen and to a single-tap
        /// hint otherwise. It does nothing before the page loads, and script errors are logged.
        /// </summary>
        private async Task UpdateFsButtonTapHintAsync()
        {
            if (!_webReady) return;
            try
            {
                // The first argument is ignored by the page; only the required count is used.
                var req = _isFullscreen ? 3 : 1;
                await LottieWebView.ExecuteScriptAsync($"window.setFsBtnTapHint(0, {req});");
            }
            catch (Exception ex)
            {
                Logger.Warning("Error updating fullscreen button hint", ex);
            }
        }

        /// <summary>
        /// Switches to a borderless, maximised, topmost window after saving the current look. It
        /// returns early when already fullscreen, so the saved values are never overwritten by
        /// fullscreen ones.
        /// </summary>
        private void EnterFullscreen()
        {
            if (_isFullscreen) return;

            // The values must be captured before the properties below change, or ExitFullscreen
            // would restore the fullscreen look.
            _prevStyle = WindowStyle;
            _prevResize = ResizeMode;
            _prevState = WindowState;

            _prevLeft = Left;
            _prevTop = Top;
            _prevWidth = Width;
            _prevHeight = Height;

            // Removing the border and disabling resizing leaves only the page visible when
            // maximised.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;

            // Keeps the kiosk above other windows.
            Topmost = true;

            _isFullscreen = true;
            _fullscreenExitTapCount = 0;

            // The returned task is discarded on purpose so the key or message handler calling this
            // method is not blocked; the task logs its own errors.
            _ = UpdateFsButtonTapHintAsync();
            
            // ✅ Sicherstellen dass Content korrekt verschoben wird (unter custom Banner)
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // The wait lets the window finish resizing before the page recomputes the banner
                // offset; layout also reruns on the page's own resize events.
                await Task.Delay(100); // Kurze Verzögerung für Fullscreen-Transition
                try
                {
                    await LottieWebView.ExecuteScriptAsync("layout();");
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error calling layout after fullscreen", ex);
                }
            });
        }

        /// <summary>
        /// Restores the saved style, resize mode and state, and clears the tap count; it does
        /// nothing when not fullscreen.
        /// </summary>
        private void ExitFullscreen()
        {
            if (!_isFullscreen) return;

            _fullscreenExitTapCount = 0;

            // The state is restored before the geometry; a Normal window then gets its old
            // position and size back.
            WindowStyle = _prevStyle;
            ResizeMode = _prevResize;
            WindowState = _prevState;

            // For a window saved as maximised or minimised, the stored bounds are not applied.
            if (_prevState == WindowState.Normal)
            {
                Left = _prevLeft;
                Top = _prevTop;
                Width = _prevWidth;
                Height = _prevHeight;
            }

            // The window stays topmost after leaving fullscreen as well.
            Topmost = true;
            _isFullscreen = false;

            _ = UpdateFsButtonTapHintAsync();
            
            // ✅ Sicherstellen dass Content korrekt verschoben wird (unter custom Banner)
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(100); // Kurze Verzögerung für Fullscreen-Transition
                try
                {
                    await LottieWebView.ExecuteScriptAsync("layout();");
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error calling layout after fullscreen exit", ex);
                }
            });
        }

        /// <summary>
        /// Keyboard shortcuts: F11 toggles fullscreen immediately and Escape leaves it with one
        /// press, both without the page button's three-tap rule.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F11 = toggle, ESC = exit
            if (e.Key == Key.F11)
            {
                // EnterFullscreen and ExitFullscreen also guard on the flag, so a stale key event
                // cannot apply twice.
                if (_isFullscreen) ExitFullscreen();
                else EnterFullscreen();

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape is marked handled even when not fullscreen, so it is consumed by the
                // window either way.
                if (_isFullscreen)
                    ExitFullscreen();

                e.Handled = true;
            }
        }
    }
}
