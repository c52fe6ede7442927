/*
 * Round-trip tests against the app's own LocalApplicationData/ZalreFen folder. Settings and the
 * device identity are saved, loaded back and the device cleared, and the logger writes an error
 * line with its exception to today's log file.
 */
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen.Tests;

public class DeviceFilesTests
{
    [Fact]
    public async Task SettingsAndDevice_AreSavedAndLoadedBack_AndClearDeviceForgetsTheDevice()
    {
        // Expects that no device file is present when the test starts.
        Assert.Null(await LocalStorage.LoadDeviceAsync());
        var defaults = await LocalStorage.LoadSettingsAsync();
        Assert.False(defaults.DeactivatePrinting);

        await LocalStorage.SaveSettingsAsync(new AppSettings
        {
            BaseUrl = "http://127.0.0.1:5080",
            ComPort = "COM7",
            SameQrIgnoreMs = 1500,
            KioskPrintingScreenMs = 800,
            DeactivatePrinting = true
        });
        var settings = await LocalStorage.LoadSettingsAsync();
        Assert.Equal("http://127.0.0.1:5080", settings.BaseUrl);
        Assert.Equal("COM7", settings.ComPort);
        Assert.Equal(1500, settings.SameQrIgnoreMs);
        Assert.Equal(800, settings.KioskPrintingScreenMs);
        Assert.True(settings.DeactivatePrinting);
        // WithoutPrintingValue is never set above; the test expects yes from the settings as
        // loaded back.
        Assert.Equal("yes", settings.WithoutPrintingValue);

        await LocalStorage.SaveDeviceAsync(new DeviceIdentity { SerialNumber = "KIOSK-1", ApiKey = "key", BaseUrl = settings.BaseUrl });
        var device = await LocalStorage.LoadDeviceAsync();
        Assert.Equal("KIOSK-1", device!.SerialNumber);
        Assert.Equal("key", device.ApiKey);

        LocalStorage.ClearDevice();
        Assert.Null(await LocalStorage.LoadDeviceAsync());
    }

    [Fact]
    public void Logger_AppendsTimestampedLinesWithTheException_ToTheDailyFile()
    {
        Logger.Initialize();
        Logger.Error("Badge failed for P12345", new InvalidOperationException("printer gone"));

        // Rebuilds today's log path by hand from the local date in yyyy-MM-dd form.
        var file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreFen", "logs", $"log-{DateTime.Now:yyyy-MM-dd}.txt");
        var text = File.ReadAllText(file);
        // Expects a date, a time with milliseconds and the bracketed level ahead of the message.
        Assert.Matches(@"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[ERROR\] Badge failed for P12345", text);
        Assert.Contains("InvalidOperationException: printer gone", text);
    }
}
