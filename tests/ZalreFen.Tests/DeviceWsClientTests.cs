using System.Text.Json;
using System.Threading.Channels;
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen.Tests;

public class DeviceWsClientTests
{
    [Fact]
    public async Task LiveConnection_GetsConfigAndScanAcks_AndReconnectsAfterADrop()
    {
        await using var stub = await StubBackend.StartAsync();
        var (backend, settings, identity) = await BackendJobTests.EnrolAsync(stub, "KIOSK-WS");
        using var proxy = new CuttableProxy(stub.BaseUrl);
        await using var ws = new DeviceWsClient();
        // Unbounded channels keep each event in order, so the test reads them one at a time after
        // they fire, with WithinAsync bounding each wait.
        var connected = Channel.CreateUnbounded<bool>();
        var messages = Channel.CreateUnbounded<string>();
        var errors = Channel.CreateUnbounded<string>();
        ws.ConnectedChanged += c => connected.Writer.TryWrite(c);
        ws.ServerMessage += m => messages.Writer.TryWrite(m);
        ws.Error += e => errors.Writer.TryWrite(e);

        await ws.ConnectAsync(proxy.BaseUrl, identity.SerialNumber, identity.ApiKey);

        Assert.True(await TestEnvironment.WithinAsync(connected.Reader.ReadAsync().AsTask()));
        // The first server message is configUpdated, which the backend sends right after accepting
        // the socket.
        var config = JsonSerializer.Deserialize<WsConfigUpdated>(await TestEnvironment.WithinAsync(messages.Reader.ReadAsync().AsTask()));
        Assert.Equal("Demo Event", config!.Ui!.Config!.Name);
        Assert.True(config.Ui.Config.IsActive);
        Assert.Equal("Lead erfasst.", config.Ui.SelfCheckinUi!.Messages!.LeadCreated);
        Assert.NotNull(config.Ui.SelfCheckinUi.Lottie);

        // The ack checks below expect P34567 to take the blacklist path, which also pushes a
        // scanAck to this device's open socket.
        await backend.FetchBadgeAsync(identity, settings, "P34567");
        using (var ack = JsonDocument.Parse(await TestEnvironment.WithinAsync(messages.Reader.ReadAsync().AsTask())))
        {
            Assert.Equal("scanAck", ack.RootElement.GetProperty("type").GetString());
            Assert.Equal("PARTICIPANT_TYPE_BLACKLIST", ack.RootElement.GetProperty("code").GetString());
        }

        // Cutting at the proxy leaves the backend running, so the third connected event can only
        // come from the client reconnecting on its own.
        proxy.CutAll();
        Assert.False(await TestEnvironment.WithinAsync(connected.Reader.ReadAsync().AsTask()));
        Assert.StartsWith("WS connection lost", await TestEnvironment.WithinAsync(errors.Reader.ReadAsync().AsTask()));
        Assert.True(await TestEnvironment.WithinAsync(connected.Reader.ReadAsync().AsTask()));
    }

    [Fact]
    public async Task FirstConnect_WithAWrongKey_Throws()
    {
        await using var stub = await StubBackend.StartAsync();
        var (_, _, identity) = await BackendJobTests.EnrolAsync(stub, "KIOSK-WS");
        await using var ws = new DeviceWsClient();

        // Uses the stub's direct URL, so the failure comes from the wrong key rather than from the
        // proxy.
        await Assert.ThrowsAnyAsync<Exception>(() => ws.ConnectAsync(stub.BaseUrl, identity.SerialNumber, "not-the-key"));
    }
}
