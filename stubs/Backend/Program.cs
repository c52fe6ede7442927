// Stand-in for the kiosk backend, which is not part of this project: it serves the protocol the
// client speaks (register, badge-document, secure-endpoint, the device WebSocket) from data.json.
// A device's API key is derived from its serial and the enrollment key, so it still holds after a
// restart: stopping and starting the stand-in shows the kiosk's lost connection and reconnect.
// Printed badges live in memory only. Start:
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

await ZalreFen.Stubs.BackendStub.Build(args).RunAsync();

namespace ZalreFen.Stubs
{
    public static class BackendStub
    {
        private const string BlacklistCode = "PARTICIPANT_TYPE_BLACKLIST";

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = JsonSerializer.Deserialize<StubData>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

            var printed = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var sockets = new ConcurrentDictionary<string, DeviceSocket>();

            string ApiKeyFor(string serial) =>
                Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(data.EnrollmentKey), Encoding.UTF8.GetBytes(serial)));

            string? Authenticate(HttpContext ctx)
            {
                var serial = ctx.Request.Headers["X-Device-Serial"].ToString();
                var apiKey = ctx.Request.Headers["X-Device-ApiKey"].ToString();
                if (serial.Length == 0 || apiKey.Length == 0) return null;
                return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ApiKeyFor(serial)), Encoding.UTF8.GetBytes(apiKey)) ? serial : null;
            }

            IResult Unauthorized() => Results.Json(new { error = "Unknown device or wrong API key" }, statusCode: 401);

            string Message(string key, string fallback)
            {
                var text = data.Ui["selfCheckinUi"]?["messages"]?[key]?.GetValue<string>();
                return string.IsNullOrWhiteSpace(text) ? fallback : text;
            }

            app.UseWebSockets();
            // --PathBase=/kiosk serves the protocol under a sub-directory, as a backend behind one.
            var api = app.MapGroup(app.Configuration["PathBase"] ?? "");

            api.MapPost("/api/devices/register", (RegisterRequest req) =>
            {
                if (string.IsNullOrWhiteSpace(req.EnrollmentKey) || req.EnrollmentKey != data.EnrollmentKey)
                    return Results.Json(new { error = "Invalid enrollment key" }, statusCode: 401);
                if (string.IsNullOrWhiteSpace(req.SerialNumber))
                    return Results.Json(new { error = "serialNumber is required" }, statusCode: 400);

                var apiKey = ApiKeyFor(req.SerialNumber);
                app.Logger.LogInformation("Device {Serial} ({Name}) enrolled", req.SerialNumber, req.Name);
                return Results.Json(new { ok = true, apiKey });
            });

            api.MapGet("/api/devices/secure-endpoint", (HttpContext ctx) =>
                Authenticate(ctx) is null ? Unauthorized() : Results.Json(new { ok = true }));

            api.MapPost("/api/devices/badge-document", async (HttpContext ctx, BadgeRequest req) =>
            {
                var serial = Authenticate(ctx);
                if (serial is null) return Unauthorized();

                var code = (req.QrText ?? "").Trim();
                var participant = data.Participants.FirstOrDefault(p => string.Equals(p.PersonCode, code, StringComparison.OrdinalIgnoreCase));
                if (participant is null)
                    return Results.Json(new { error = "Unknown person code" }, statusCode: 404);

                if (data.BlacklistedParticipantTypes.Contains(participant.ParticipantType, StringComparer.OrdinalIgnoreCase))
                {
                    var text = Message("blacklist", "Participant type not allowed for badge printing");
                    if (sockets.TryGetValue(serial, out var socket))
                    {
                        await socket.SendAsync(new
                        {
                            type = "scanAck",
                            code = BlacklistCode,
                            ui = new
                            {
                                mode = "SELF_CHECKIN",
                                denialReason = BlacklistCode,
                                message = text,
                                lottieUrl = (string?)null,
                                participant = new { participantTypeId = participant.ParticipantType }
                            }
                        });
                    }
                    return Results.Json(new { code = BlacklistCode, uiMessage = text, uiLottieUrl = (string?)null, error = text }, statusCode: 403);
                }

                if (!participant.FullyPaid)
                    return Results.Json(new { action = "PRINT_UNSUPPORTED", uiState = "NOT_FULLY_PAID", uiMessage = Message("requiresFullPayment", "Full payment required") });

                if (printed.ContainsKey(participant.PersonCode))
                    return Results.Json(new { action = "ALREADY_PRINTED", uiState = "DOUBLE_BADGE", uiMessage = Message("doubleBadge", "Badge already printed") });

                if (req.WithoutPrinting == "yes")
                {
                    app.Logger.LogInformation("Lead recorded: {Code} on device {Serial}", participant.PersonCode, serial);
                    return Results.Json(new { action = "LEAD_CREATED" });
                }

                printed[participant.PersonCode] = true;
                return Results.File(BadgePdf(participant), "application/pdf", $"badge-{participant.PersonCode}.pdf");
            });

            api.Map("/api/devices/ws", async (HttpContext ctx, IHostApplicationLifetime lifetime) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                var serial = Authenticate(ctx);
                if (serial is null)
                {
                    await Unauthorized().ExecuteAsync(ctx);
                    return;
                }

                using var webSocket = await ctx.WebSockets.AcceptWebSocketAsync();
                var device = new DeviceSocket(webSocket);
                sockets[serial] = device;
                // The socket is dropped when the client leaves or the stand-in shuts down.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);
                try
                {
                    await device.SendAsync(new { type = "configUpdated", ui = data.Ui });
                    var buffer = new byte[1024];
                    while (webSocket.State == WebSocketState.Open)
                    {
                        var result = await webSocket.ReceiveAsync(buffer, stop.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                            await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
                catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
                {
                }
                finally
                {
                    sockets.TryRemove(KeyValuePair.Create(serial, device));
                }
            });

            return app;
        }

        /// <summary>
        /// A one-page PDF with the participant's name and person code.
        /// </summary>
        private static byte[] BadgePdf(Participant participant)
        {
            static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

            var content = $"BT /F1 20 Tf 24 100 Td ({Escape(participant.Name)}) Tj 0 -36 Td /F1 14 Tf ({Escape(participant.PersonCode)}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 162] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream"
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }

        private sealed class DeviceSocket(WebSocket socket)
        {
            private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

            public async Task SendAsync(object message)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
                await _sendGate.WaitAsync();
                try
                {
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                    // The device has gone; its handler removes it.
                }
                finally { _sendGate.Release(); }
            }
        }

        private sealed record RegisterRequest(string? EnrollmentKey, string? SerialNumber, string? Name);

        private sealed record BadgeRequest(string? QrText, string? WithoutPrinting);

        private sealed record Participant(string PersonCode, string Name, string ParticipantType, bool FullyPaid);

        private sealed class StubData
        {
            public string EnrollmentKey { get; set; } = "";
            public JsonObject Ui { get; set; } = new JsonObject();
            public List<string> BlacklistedParticipantTypes { get; set; } = new();
            public List<Participant> Participants { get; set; } = new();
        }
    }
}
