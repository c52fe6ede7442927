/*
 * Enrolls this machine with a backend. The form is prefilled from settings and the machine name,
 * and all four inputs must be non-blank. The trimmed base URL is saved to settings, then
 * enrollment runs and the returned identity is stored before the dialog closes with a true result.
 * Any exception keeps the dialog open and shows its message.
 */
using System;
using System.Windows;
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen;

public partial class EnrollmentWindow : Window
{
    private readonly BackendClient _backend;
    private AppSettings _settings;

    /// <summary>
    /// Set only when enrollment returns; it stays null on cancel or failure.
    /// </summary>
    public DeviceIdentity? Result { get; private set; }

    public EnrollmentWindow(BackendClient backend, AppSettings settings)
    {
        InitializeComponent();
        _backend = backend;
        _settings = settings;

        BaseUrlBox.Text = settings.BaseUrl;
        SerialBox.Text = Environment.MachineName;
        NameBox.Text = Environment.MachineName;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Enroll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ErrorText.Text = "";
            // Trailing slashes are stripped, so "x/api//" becomes "x/api".
            var baseUrl = (BaseUrlBox.Text ?? "").Trim().TrimEnd('/');
            var serial = (SerialBox.Text ?? "").Trim();
            var name = (NameBox.Text ?? "").Trim();
            var key = (KeyBox.Password ?? "").Trim();

            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key))
            {
                ErrorText.Text = "Bitte BaseUrl, Serial, Name und Enrollment Key ausfüllen.";
                return;
            }

            _settings.BaseUrl = baseUrl;
            // Settings are saved before enrolling, so the new base URL persists even if enrollment
            // then fails.
            await LocalStorage.SaveSettingsAsync(_settings);

            Result = await _backend.EnrollAsync(_settings, key, serial, name);
            await LocalStorage.SaveDeviceAsync(Result);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }
}
