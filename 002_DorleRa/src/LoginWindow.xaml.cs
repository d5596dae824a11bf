/*
 * Code-behind for the sign-in window. On load it shows the machine, local-or-network mode, API
 * reachability and license status, then it exchanges the typed credentials for a session. A
 * successful login makes a new MainWindow the application's main window before this one closes.
 * License errors go to LicenseAccessCoordinator, and strings fall back to their resource key.
 */
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Network;
using DorleRa.Ops;
using DorleRa.Shared;
using DorleRa.Shared.Shell;
using DorleRa.Shared.UserFeedback;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;

namespace DorleRa;

public partial class LoginWindow
{
    private readonly AuthApiClient _authApi;
    private readonly AppSettings _settings;
    /// <summary>
    /// Blocks overlapping attempts, because the async void click handler can fire again while a
    /// request is pending.
    /// </summary>
    private bool _isLoggingIn;

    public LoginWindow()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        // ✅ ربط الاتصال بالسيرفر عند تشغيل البرنامج
        _authApi = new AuthApiClient(_settings.Api.BaseUrl);
        MachineText.Text = Environment.MachineName;
        // A loopback base URL shows the local-service label; any other URL, or one that fails to
        // parse, shows the network label.
        ModeText.Text = Text(
            Uri.TryCreate(_settings.Api.BaseUrl, UriKind.Absolute, out var baseUri) && baseUri.IsLoopback
                ? "Login.LocalService" : "Login.NetworkService");
        Loaded += async (_, _) => await RefreshStatusAsync();
    }

    /// <summary>
    /// The optional detail becomes a wrapping tooltip, and without it any earlier tooltip stays as
    /// it was.
    /// </summary>
    public void ShowSessionNotice(string message, string? detail = null)
    {
        FeedbackHost.Show(SessionNotice, AppMessageKind.Success, message);
        if (detail is not null)
        {
            SessionNotice.ToolTip = new System.Windows.Controls.TextBlock
            {
                Text = detail,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 560
            };
        }
    }

    /// <summary>
    /// Checks API reachability first, then fetches the status snapshot; each service is disposed
    /// when the method ends.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshStatusAsync()
    {
        using var network = new NetworkAvailabilityService(_settings.Api.BaseUrl);
        var apiAvailable = await network.IsApiAvailableAsync(CancellationToken.None);
        ApiStatusText.Text = Text(apiAvailable ? "Login.ServiceReady" : "Login.ServiceUnavailable");
        ApiDot.Fill = Brush(apiAvailable ? "Brush.Success" : "Brush.Danger");
        using var status = new ShellStatusService(_settings);
        var snapshot = await status.GetSnapshotAsync(CancellationToken.None);
        VersionText.Text = snapshot.VersionText;
        LicenseStatusText.Text = snapshot.LicenseText;
        LicenseDot.Fill = Brush(snapshot.IsLicenseAllowed ? "Brush.Success" : "Brush.Danger");
    }

    private static System.Windows.Media.Brush? Brush(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush;

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // After a successful login MainWindow has already been reassigned, so closing the login
        // form then does not end the application.
        if (System.Windows.Application.Current.MainWindow == this)
            RequestApplicationShutdown();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isLoggingIn) return;
        _isLoggingIn = true;
        PasswordEntry.HidePassword();
        UsernameTextBox.IsEnabled = PasswordEntry.IsEnabled = ManageLicenseButton.IsEnabled = false;
        // The invalid-credentials text is set here but hidden, so a null session only has to make
        // it visible.
        ErrorText.Text = Text("Auth.InvalidCredentials");
        ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        LoginButton.IsEnabled = false; LoginButton.Content = Text("Login.Connecting");
        try
        {
            var session = await _authApi.LoginAsync(UsernameTextBox.Text, PasswordInput.Password, CancellationToken.None);
            if (session is null) { ErrorText.Visibility = System.Windows.Visibility.Visible; return; }
            var mainWindow = new MainWindow(session);
            System.Windows.Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
        catch (AuthApiException ex) when (LicenseAccessCoordinator.IsLicenseError(ex.Code))
        {
            // An expired license gets the trial-expired text and any other license code the
            // license-required text, and then the coordinator handles it with this window as
            // owner.
            ErrorText.Text = Text(ex.Code.Equals("license_expired", StringComparison.OrdinalIgnoreCase) ? "License.TrialExpired" : "License.ApiRequired");
            ErrorText.Visibility = System.Windows.Visibility.Visible;
            LicenseAccessCoordinator.HandleIfLicenseError(ex.Code, this);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.ToString());
            // Other auth errors read as invalid credentials, transport failures and timeouts as
            // service unavailable, and anything else as the raw message.
            ErrorText.Text = ex is AuthApiException ? Text("Auth.InvalidCredentials")
                : ex is HttpRequestException or TaskCanceledException ? Text("Login.ServiceUnavailable")
                : ex.Message;
            ErrorText.Visibility = System.Windows.Visibility.Visible;
        }
        finally
        {
            // Runs on every outcome, including success after Close, so the inputs are re-enabled
            // and the password is cleared.
            _isLoggingIn = false;
            LoginButton.IsEnabled = true;
            LoginButton.Content = Text("Auth.Connect");
            UsernameTextBox.IsEnabled = PasswordEntry.IsEnabled = ManageLicenseButton.IsEnabled = true;
            PasswordInput.Clear();
            PasswordEntry.HidePassword();
        }
    }
    private void ManageLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LicenseGateWindow(AppSettings.Load(), forceShow: true)
        {
            Owner = this
        };
        var activated = dialog.ShowDialog() == true;
        if (activated)
        {
            ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private static string Text(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    private static void RequestApplicationShutdown()
    {
        // Uses the app's own shutdown routine when the running Application is App, and otherwise
        // the standard WPF shutdown.
        if (System.Windows.Application.Current is App app)
        {
            app.RequestShutdown();
            return;
        }

        System.Windows.Application.Current.Shutdown();
    }
}
