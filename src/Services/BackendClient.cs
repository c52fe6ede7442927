/*
 * Talks to the device backend over one shared HttpClient. Enrollment posts the device details and
 * returns the issued API key as a DeviceIdentity, and badge fetches and pings then send that
 * identity's serial and key as headers. Every URL passes through BuildUrl, which validates BaseUrl
 * and appends the endpoint path. Badge replies are sorted by content type into a JSON action
 * result or a binary document, and a 403 participant-type blacklist body becomes a result instead
 * of an exception. Enrollment wraps transport failures into exceptions with German display text,
 * while the other calls throw with the status and body.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;


namespace ZalreFen.Services
{
    public sealed class BackendClient
    {
        /// <summary>
        /// Shared client for all requests; its timeout is set once in the constructor and applies
        /// to every call.
        /// </summary>
        private readonly HttpClient _http;

        public BackendClient(HttpClient http)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            // Setting Timeout on an HttpClient that has already sent a request throws, so the
            // client must be passed in before any use; the 30 seconds match the wording of the
            // enrollment timeout message.
            _http.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Registers the device with the enrollment key and returns its identity; serialNumber is
        /// sent both as serialNumber and as deviceId, and every failure surfaces as an exception
        /// whose message is meant for display.
        /// </summary>
        public async Task<Models.DeviceIdentity> EnrollAsync(Models.AppSettings settings, string enrollmentKey, string serialNumber, string name)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Checked here so that an empty BaseUrl gets its own message instead of the generic
            // invalid-URL message from the catch below.
            if (string.IsNullOrWhiteSpace(settings.BaseUrl))
                throw new Exception("BaseUrl ist leer. Bitte geben Sie eine gültige BaseUrl in den Einstellungen an.");

            // The anonymous object is serialized with its member names as written, so the JSON
            // keys are camelCase; withoutPrinting carries the lead-mode value from settings.
            var payload = new
            {
                enrollmentKey = enrollmentKey,
                serialNumber = serialNumber,
                deviceId = serialNumber,
                name = name,
                hostname = Environment.MachineName,
                os = "Windows",
                osVersion = Environment.OSVersion.VersionString,
                appVersion = "1.0.0.1",
                withoutPrinting = settings.WithoutPrintingValue
            };

            // Declared outside the try so the later catch blocks can put it in their messages; the
            // first catch always throws, so url is assigned after it.
            string url;
            try
            {
                url = BuildUrl(settings.BaseUrl, "/api/devices/register");
                Logger.Info($"Enrollment: Versuche Verbindung zu {url}");
                // The enrollment key is masked in the log, while serial and name are written as
                // they are.
                Logger.Debug($"Enrollment Body: serialNumber={serialNumber}, name={name}, enrollmentKey=***");
            }
            catch (Exception ex)
            {
                // BuildUrl failures (empty or non-absolute BaseUrl) are rewrapped, with the
                // original kept as the inner exception.
                Logger.Error($"Enrollment: Fehler beim Erstellen der URL (BaseUrl: '{settings.BaseUrl}')", ex);
                throw new Exception($"Ungültige BaseUrl: '{settings.BaseUrl}'\n\nBitte überprüfen Sie die BaseUrl in den Einstellungen.", ex);
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                // Asks for JSON explicitly, because the body is parsed as JSON on both the success
                // path and the error path.
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                Logger.Debug($"Enrollment: Sende HTTP POST Request zu {url}");
                // The default completion option buffers the whole body before returning, so the
                // read below works from memory.
                using var res = await _http.SendAsync(req).ConfigureAwait(false);
                Logger.Info($"Enrollment: HTTP Response erhalten - Status: {(int)res.StatusCode} {res.ReasonPhrase}");
                // Read before the status check so that the error handling and the success parse
                // both use the same text.
                var bodyText = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                
                if (!res.IsSuccessStatusCode)
                {
                    // The response body is logged as the message of a wrapper exception.
                    Logger.Warning($"Enroll failed: {(int)res.StatusCode} {res.ReasonPhrase}", new Exception($"Response: {bodyText}"));
                    
                    // Spezielle Behandlung für 401 Unauthorized
                    if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // A 401 whose "error" mentions a Bearer token gets a dedicated message;
                        // that exception is not a JsonException, so it escapes this try. A
                        // non-JSON body, or any other error text, falls through to the generic
                        // handling below.
                        try
                        {
                            using var errDoc = System.Text.Json.JsonDocument.Parse(bodyText);
                            var errRoot = errDoc.RootElement;
                            if (errRoot.TryGetProperty("error", out var errorProp))
                            {
                                var errorMsg = errorProp.GetString() ?? "unknown";
                                // Any error text containing "Bearer token" in any letter case
                                // matches, e.g. "Missing Bearer token".
                                if (errorMsg.Contains("Bearer token", StringComparison.OrdinalIgnoreCase) || 
                                    errorMsg.Contains("Missing Bearer token", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.Error("Backend-Fehler: /api/devices/register sollte KEINEN Bearer Token benötigen! Dieser Endpoint muss öffentlich sein.", null);
                                    throw new Exception($"Backend-Fehler: Der Enrollment-Endpoint erfordert einen Bearer Token, obwohl er öffentlich sein sollte.\n\n" +
                                        $"Fehler vom Backend: {errorMsg}\n\n" +
                                        $"Bitte kontaktieren Sie das Backend-Team - der Endpoint /api/devices/register muss öffentlich sein, " +
                                        $"da er gerade dazu dient, einen API-Key zu erhalten.");
                                }
                            }
                        }
                        catch (System.Text.Json.JsonException) { }
                    }
                    
                    // Versuche besseren Fehlerhinweis aus JSON-Response zu extrahieren
                    try
                    {
                        // Generic parse for all error statuses: "error" takes precedence over
                        // "message", e.g. a 400 with {"message":"Invalid key"} throws "Enrollment
                        // fehlgeschlagen: Invalid key". If neither key exists or the body is not
                        // JSON, the HTTP status fallback below is thrown instead.
                        using var errDoc = System.Text.Json.JsonDocument.Parse(bodyText);
                        var errRoot = errDoc.RootElement;
                        if (errRoot.TryGetProperty("error", out var error))
                        {
                            var errorMsg = error.GetString() ?? "unknown";
                            throw new Exception($"Enrollment fehlgeschlagen: {errorMsg}");
                        }
                        if (errRoot.TryGetProperty("message", out var msg))
                        {
                            var msgText = msg.GetString() ?? "unknown";
                            throw new Exception($"Enrollment fehlgeschlagen: {msgText}");
                        }
                    }
                    catch (System.Text.Json.JsonException) { }
                    
                    // Fallback: Zeige HTTP-Fehler
                    throw new Exception($"Enrollment fehlgeschlagen: HTTP {(int)res.StatusCode} {res.ReasonPhrase}");
                }

                // A success body that is not JSON throws a JsonException here; it reaches the
                // final catch, where it is logged and rethrown.
                using var doc = System.Text.Json.JsonDocument.Parse(bodyText);
                var root = doc.RootElement;

                // Prüfe auf "ok": false im Response
                if (root.TryGetProperty("ok", out var okProp))
                {
                    // Only a JSON false fails; a missing "ok" or any other value goes on to the
                    // apiKey check. For example, {"ok":false,"error":"bad key"} throws with "bad
                    // key", and {"ok":false} throws with "unknown".
                    if (okProp.ValueKind == System.Text.Json.JsonValueKind.False)
                    {
                        var errorMsg = root.TryGetProperty("error", out var err) ? (err.GetString() ?? "unknown") : "unknown";
                        throw new Exception($"Enrollment fehlgeschlagen: {errorMsg}");
                    }
                }

                // Versuche apiKey zu lesen
                var apiKey = (root.TryGetProperty("apiKey", out var akProp) ? (akProp.GetString() ?? "") : "");
                // An absent, null or blank apiKey counts as a failure even when the status code
                // was successful.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    throw new Exception("Enrollment fehlgeschlagen: Keine apiKey in der Antwort erhalten");
                }

                // BaseUrl is copied from settings as configured, not from the built URL.
                return new Models.DeviceIdentity
                {
                    SerialNumber = serialNumber,
                    ApiKey = apiKey,
                    BaseUrl = settings.BaseUrl,
                    CreatedAtUtc = DateTime.UtcNow
                };
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures are rewrapped with a checklist message; the original
                // exception is only logged and is not attached as the inner exception.
                Logger.Error($"Enrollment: Keine Verbindung zum Backend ({url})", httpEx);
                throw new Exception($"Keine Verbindung zum Backend möglich.\n\n" +
                    $"URL: {url}\n" +
                    $"Fehler: {httpEx.Message}\n\n" +
                    $"Bitte überprüfen Sie:\n" +
                    $"- Ist das Backend erreichbar?\n" +
                    $"- Ist die BaseUrl korrekt?\n" +
                    $"- Gibt es Netzwerk- oder Firewall-Probleme?");
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Matches cancellations whose inner exception is a TimeoutException; the next
                // block takes all other TaskCanceledExceptions, so this filtered clause must stay
                // first.
                Logger.Error($"Enrollment: Timeout beim Verbindungsaufbau ({url})", ex);
                throw new Exception($"Zeitüberschreitung beim Verbindungsaufbau zum Backend.\n\n" +
                    $"URL: {url}\n\n" +
                    $"Bitte überprüfen Sie:\n" +
                    $"- Ist das Backend erreichbar?\n" +
                    $"- Gibt es Netzwerkprobleme?");
            }
            catch (TaskCanceledException ex)
            {
                // Any TaskCanceledException not matched by the filter above ends up here.
                Logger.Error($"Enrollment: Request-Timeout ({url})", ex);
                throw new Exception($"Zeitüberschreitung beim Request.\n\n" +
                    $"URL: {url}\n\n" +
                    $"Der Request dauerte länger als 30 Sekunden.");
            }
            catch (Exception ex) when (ex.Message.Contains("No such host is known") || 
                                      ex.Message.Contains("The remote name could not be resolved"))
            {
                // Matches only on these English message phrases, so it applies to any exception
                // whose message carries one of them.
                Logger.Error($"Enrollment: DNS-Fehler ({url})", ex);
                throw new Exception($"DNS-Auflösung fehlgeschlagen.\n\n" +
                    $"URL: {url}\n\n" +
                    $"Bitte überprüfen Sie:\n" +
                    $"- Ist der Server-Name korrekt?\n" +
                    $"- Gibt es DNS-Probleme?");
            }
            catch (Exception ex)
            {
                // Everything else ends here, including the enrollment-failure exceptions thrown
                // inside the try, whose German messages never match the phrases above; each is
                // logged and rethrown with its stack intact.
                Logger.Error($"Enrollment: Unerwarteter Fehler ({url ?? "URL nicht verfügbar"})", ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a scanned QR text and returns either a document or a non-document action. A 403
        /// blacklist body becomes a result and any other non-success status throws; unlike
        /// enrollment, transport errors pass through unwrapped.
        /// </summary>
        public async Task<Models.BadgeDocumentResult> FetchBadgeAsync(
            Models.DeviceIdentity id,
            Models.AppSettings settings,
            string qrText)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Null, empty or whitespace-only QR text is rejected before any request is built.
            if (string.IsNullOrWhiteSpace(qrText)) throw new ArgumentException("qrText is empty.", nameof(qrText));

            // BuildUrl throws for an empty or relative BaseUrl, and nothing wraps that exception
            // here.
            var url = BuildUrl(settings.BaseUrl, "/api/devices/badge-document");

            using var req = new HttpRequestMessage(HttpMethod.Post, url);

            // Device authentication: the serial and API key from enrollment travel as custom
            // headers on every badge request.
            req.Headers.Add("X-Device-Serial", id.SerialNumber);
            req.Headers.Add("X-Device-ApiKey", id.ApiKey);

            // Optional "preferred type" hints
            if (!string.IsNullOrWhiteSpace(settings.PreferredAccept))
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(settings.PreferredAccept));

            // Body keys match the member names as written: qrText and withoutPrinting.
            req.Content = JsonContent.Create(new
            {
                qrText = qrText,
                withoutPrinting = settings.WithoutPrintingValue
            });

            // ResponseHeadersRead returns once the headers arrive, so the content type can be
            // checked before choosing to read the body as text or as bytes; each path reads the
            // body once.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            // A reply without a Content-Type header is treated as a binary document.
            var contentType = res.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            // Lowercased so the JSON check below ignores letter case; MediaType carries no
            // parameters, so "application/json; charset=utf-8" gives "application/json".
            var mt = contentType.ToLowerInvariant();

            if (!res.IsSuccessStatusCode)
            {
                var errText = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Only a 403 whose body parses as the participant-type blacklist becomes a
                // BLACKLIST result carrying the server's message and animation URL; every other
                // error status, including other 403s, throws with the status and body text.
                if (res.StatusCode == System.Net.HttpStatusCode.Forbidden &&
                    TryParseParticipantTypeBlacklistBody(errText, out var blMsg, out var blLottie))
                {
                    return new Models.BadgeDocumentResult
                    {
                        IsDocument = false,
                        UiState = "BLACKLIST",
                        UiMessage = blMsg,
                        UiLottieUrl = blLottie,
                        RawJson = errText
                    };
                }

                throw new Exception($"badge-document failed: {(int)res.StatusCode} {res.ReasonPhrase} - {errText}");
            }

            // Often the backend simply says: PRINT_UNSUPPORTED / ALREADY_PRINTED / FORWARD_BACK
            if (mt.Contains("application/json"))
            {
                // Any media type containing "application/json" takes this path;
                // "application/problem+json" does not contain it and would be read as a document.
                var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                Models.BadgeActionResponse? actionObj = null;
                try
                {
                    // Case-insensitive, so camelCase keys such as "uiState" bind to UiState. On
                    // malformed JSON the warning is logged and actionObj stays null, which leaves
                    // every field null while RawJson is still filled.
                    actionObj = System.Text.Json.JsonSerializer.Deserialize<Models.BadgeActionResponse>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error deserializing BadgeActionResponse", ex);
                }
                
                // A body that is the JSON literal null also deserializes to null and gives the
                // same all-null fields.
                return new Models.BadgeDocumentResult
                {
                    IsDocument = false,
                    Action = actionObj?.Action,
                    UiState = actionObj?.UiState,
                    UiMessage = actionObj?.UiMessage,
                    UiLottieUrl = actionObj?.UiLottieUrl,
                    RawJson = json
                };
            }

            // Otherwise it is a document -> bytes + filename
            var bytes = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            // Try to get Content-Disposition filename
            var cd = res.Content.Headers.ContentDisposition;
            // The extended filename* value wins over the plain filename; when neither is present,
            // "badge.bin" is used.
            var filename = cd?.FileNameStar ?? cd?.FileName ?? "badge.bin";
            // Strips surrounding double quotes, so a quoted "badge.pdf" loses its quote marks.
            filename = filename.Trim('"');

            // ContentType holds the original media type, not the lowercased copy.
            return new Models.BadgeDocumentResult
            {
                IsDocument = true,
                Bytes = bytes,
                FileName = filename,
                ContentType = contentType
            };
        }

        /// <summary>
        /// Authenticated GET used as a liveness check: it returns silently on any success status,
        /// ignoring the body, and otherwise throws with the status and body.
        /// </summary>
        public async Task PingAsync(Models.DeviceIdentity id, Models.AppSettings settings)
        {
            // withoutPrinting goes into the query string, escaped; for example "yes" gives
            // "?withoutPrinting=yes".
            var url = BuildUrl(settings.BaseUrl, "/api/devices/secure-endpoint") +
                      $"?withoutPrinting={Uri.EscapeDataString(settings.WithoutPrintingValue)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-Device-Serial", id.SerialNumber);
            req.Headers.Add("X-Device-ApiKey", id.ApiKey);

            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new Exception($"Ping failed: {(int)res.StatusCode} {res.ReasonPhrase} - {body}");
            }
        }

        /// <summary>
        /// Recognizes the blacklist error body. It returns true only when the code equals
        /// PARTICIPANT_TYPE_BLACKLIST, ignoring case; message and lottieUrl may still be null when
        /// it returns true.
        /// </summary>
        private static bool TryParseParticipantTypeBlacklistBody(string? json, out string? message, out string? lottieUrl)
        {
            message = null;
            lottieUrl = null;
            // Empty text cannot be the blacklist body, and the out values stay null.
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                string? code = null;
                if (root.TryGetProperty("code", out var cProp))
                    code = cProp.GetString();
                // "code" has priority: {"code":"X","uiCode":"PARTICIPANT_TYPE_BLACKLIST"} returns
                // false, while {"uiCode":"participant_type_blacklist"} returns true because the
                // empty code is filled from uiCode.
                if (root.TryGetProperty("uiCode", out var uc))
                {
                    var uci = uc.GetString();
                    if (!string.IsNullOrWhiteSpace(uci))
                        code = string.IsNullOrWhiteSpace(code) ? uci : code;
                }

                if (!string.Equals(code, "PARTICIPANT_TYPE_BLACKLIST", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (root.TryGetProperty("uiMessage", out var um))
                    message = um.GetString();
                if (root.TryGetProperty("uiLottieUrl", out var ul))
                    lottieUrl = ul.GetString();
                // Falls back to "error" only when uiMessage is absent, null or blank.
                if (string.IsNullOrWhiteSpace(message) && root.TryGetProperty("error", out var err))
                    message = err.GetString();
                return true;
            }
            catch (System.Text.Json.JsonException)
            {
                // A non-JSON body counts as not blacklisted, so the caller throws its generic
                // error.
                return false;
            }
        }

        /// <summary>
        /// Validates the base URL and joins it to the endpoint path by string concatenation.
        /// </summary>
        private static string BuildUrl(string baseUrl, string relativePath)
        {
            // Null becomes empty, and surrounding whitespace is removed before validation.
            baseUrl = (baseUrl ?? "").Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new Exception("BaseUrl is empty. Check settings.json.");

            // Anything that is not an absolute URI, such as a bare host name without a scheme, is
            // rejected.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
                throw new Exception($"BaseUrl is not a valid absolute URL: '{baseUrl}'");

            var rel = relativePath.StartsWith("/") ? relativePath : "/" + relativePath;

            // Appended, not resolved, so that a BaseUrl with a path keeps it.
            return baseUri.AbsoluteUri.TrimEnd('/') + rel;
        }
    }
}
