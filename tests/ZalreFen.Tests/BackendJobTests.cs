/*
 * Runs BackendClient and DeviceWsClient against BackendStub in-process. Each test gets its own
 * instance and port, so printed badges and connected devices never carry over between tests. Most
 * tests enrol through EnrolAsync and then check one backend answer: a working or refused key, a
 * badge document and its repeat, the blacklist and lead results, or an unknown code.
 */
using System.Text;
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen.Tests;

/// <summary>
/// BackendClient against the backend stand-in, joined as MainWindow and EnrollmentWindow join it.
/// </summary>
public class BackendJobTests
{
    /// <summary>
    /// Returns the settings as well, so a test can change them after enrolment, as the lead test
    /// does with DeactivatePrinting.
    /// </summary>
    internal static async Task<(BackendClient Backend, AppSettings Settings, DeviceIdentity Identity)> EnrolAsync(StubBackend stub, string serial)
    {
        var backend = new BackendClient(new HttpClient());
        var settings = new AppSettings { BaseUrl = stub.BaseUrl };
        var identity = await backend.EnrollAsync(settings, StubBackend.EnrollmentKey, serial, "Kiosk Halle 1");
        return (backend, settings, identity);
    }

    [Fact]
    public async Task Enrolment_WithTheGoodKey_GivesAnIdentityWhoseKeyWorks()
    {
        await using var stub = await StubBackend.StartAsync();

        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");

        Assert.Equal("KIOSK-1", identity.SerialNumber);
        Assert.False(string.IsNullOrWhiteSpace(identity.ApiKey));
        // This has no assertion because PingAsync throws on a refused ping, as
        // Ping_WithWrongCredentials_Throws shows; the stub derives the same key from the serial
        // and so accepts it.
        await backend.PingAsync(identity, settings);
    }

    [Fact]
    public async Task Enrolment_IsRefused_WithTheBackendsError_OrBeforeAnyRequestWithoutBaseUrl()
    {
        await using var stub = await StubBackend.StartAsync();
        var backend = new BackendClient(new HttpClient());

        var wrongKey = await Assert.ThrowsAnyAsync<Exception>(() =>
            backend.EnrollAsync(new AppSettings { BaseUrl = stub.BaseUrl }, "wrong-key", "KIOSK-1", "Kiosk"));
        // The text after the prefix is the stub's own error body for a wrong enrollment key.
        Assert.Equal("Enrollment fehlgeschlagen: Invalid enrollment key", wrongKey.Message);

        var noBaseUrl = await Assert.ThrowsAnyAsync<Exception>(() =>
            backend.EnrollAsync(new AppSettings { BaseUrl = " " }, StubBackend.EnrollmentKey, "KIOSK-1", "Kiosk"));
        Assert.StartsWith("BaseUrl ist leer", noBaseUrl.Message);
    }

    [Fact]
    public async Task Backend_UnderASubDirectory_IsReachedByEnrolmentPingAndTheLiveSocket()
    {
        // --PathBase=/kiosk puts every stub route under /kiosk, so both the HTTP calls and the ws
        // address built from this BaseUrl must keep the sub-directory.
        await using var stub = await StubBackend.StartAsync("--PathBase=/kiosk");
        var backend = new BackendClient(new HttpClient());
        var settings = new AppSettings { BaseUrl = stub.BaseUrl + "/kiosk" };

        var identity = await backend.EnrollAsync(settings, StubBackend.EnrollmentKey, "KIOSK-1", "Kiosk");
        await backend.PingAsync(identity, settings);
        await using var ws = new DeviceWsClient();
        // ConnectAsync returns only after a successful first connect and throws otherwise, so
        // reaching the end is the check; await using stops the reconnect loop.
        await ws.ConnectAsync(settings.BaseUrl, identity.SerialNumber, identity.ApiKey);
    }

    [Fact]
    public async Task Ping_WithWrongCredentials_Throws()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");

        var wrong = new DeviceIdentity { SerialNumber = identity.SerialNumber, ApiKey = "not-the-key" };
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => backend.PingAsync(wrong, settings));
        // The stub answers 401 when the key differs from the one it derives from the serial.
        Assert.StartsWith("Ping failed: 401", ex.Message);
    }

    [Fact]
    public async Task Badge_ForAPaidParticipant_IsADocumentOnce_ThenAlreadyPrinted()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");

        var first = await backend.FetchBadgeAsync(identity, settings, "P12345");
        Assert.True(first.IsDocument);
        Assert.Equal("badge-P12345.pdf", first.FileName);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(first.Bytes!, 0, 4));

        // After the first document the stub has P12345 in printed, so the repeat takes its
        // ALREADY_PRINTED branch with uiState DOUBLE_BADGE, which the normalizer turns into
        // DOUBLEBADGE.
        var second = await backend.FetchBadgeAsync(identity, settings, "P12345");
        Assert.False(second.IsDocument);
        Assert.Equal("ALREADY_PRINTED", second.Action);
        Assert.Equal("DOUBLEBADGE", KioskStateNormalizer.NormalizeKioskState(second.UiState, second.UiMessage));
    }

    [Fact]
    public async Task Badge_ForABlacklistedParticipant_IsTheBlacklistResultWithTheBackendsMessage()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");

        // This expects the stub's blacklist branch: a 403 carrying the configured blacklist
        // message. No device socket is open here, so the scanAck push is skipped.
        var result = await backend.FetchBadgeAsync(identity, settings, "P34567");

        Assert.False(result.IsDocument);
        Assert.Equal("BLACKLIST", result.UiState);
        Assert.Equal("Für deinen Teilnehmertyp gibt es hier keinen Badge.", result.UiMessage);
    }

    [Fact]
    public async Task Badge_ForAnUnknownCode_Throws()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");

        // In the stub, 404 is returned only when no participant matches the code.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => backend.FetchBadgeAsync(identity, settings, "P99999"));
        Assert.StartsWith("badge-document failed: 404", ex.Message);
    }

    [Fact]
    public async Task Badge_WithPrintingDeactivated_IsTheLeadActionWithoutMessage()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await EnrolAsync(stub, "KIOSK-1");
        settings.DeactivatePrinting = true;

        // The stub answers LEAD_CREATED only for WithoutPrinting "yes", after the blacklist,
        // payment and already-printed checks have passed, and that answer carries no uiMessage.
        var result = await backend.FetchBadgeAsync(identity, settings, "P45678");

        Assert.False(result.IsDocument);
        Assert.Equal("LEAD_CREATED", result.Action);
        Assert.True(string.IsNullOrEmpty(result.UiMessage));
    }
}
