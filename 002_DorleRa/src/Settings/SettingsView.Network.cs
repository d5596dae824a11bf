/*
 * Drives the network and remote-access parts of the settings screen. InitializeNetwork wires up
 * the network API client, the mode choices and change tracking. LoadNetworkAsync then fills in the
 * configuration, the diagnostics and the local service status. SaveNetworkAsync checks the port
 * and client limit, saves the configuration on the server, writes this machine's settings,
 * installs or stops the local API service, registers this node and reloads. The remote-access
 * handlers run only for admins: they fetch a mobile access URL, show it as a QR code and open
 * background setup or renewal windows. _remoteAccessLoading and _mobileRenewalRunning keep those
 * runs from overlapping.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Services;
using GarviLio.Pro.Core.Settings;
using DorleRa.Documents;
using DorleRa.Runtime;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Settings;

public partial class SettingsView
{
    /// <summary>
    /// Called from the constructor before any loading. The client uses the base URL from app
    /// settings and the session's access token. The network methods below check _networkApi for
    /// null first and skip their server calls while it is unset.
    /// </summary>
    private void InitializeNetwork(AuthSession session)
    {
        _networkApi = new NetworkApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
        NetworkModeOptions =
        [
            new("standalone", Text("Settings.NetworkModeStandalone")),
            new("server", Text("Settings.NetworkModeServer")),
            new("client", Text("Settings.NetworkModeClient"))
        ];
        NetworkModeBox.ItemsSource = NetworkModeOptions;
        NetworkNodesGrid.ItemsSource = NetworkNodes;
        NetworkDiagnosticsGrid.ItemsSource = NetworkDiagnostics;
        // The form is marked dirty and the service panel follows the new mode at once, before any
        // save. SelectedValue is read first; when it is not a string, the Code of the selected
        // SettingsOption is used instead.
        NetworkModeBox.SelectionChanged += (_, _) =>
        {
            MarkChanged();
            if (NetworkModeBox.SelectedValue is string mode)
                UpdateServicePanelVisibility(mode);
            else if (NetworkModeBox.SelectedItem is SettingsOption option)
                UpdateServicePanelVisibility(option.Code);
        };
        NetworkDiscoveryBox.Checked += (_, _) => MarkChanged();
        NetworkDiscoveryBox.Unchecked += (_, _) => MarkChanged();
        NetworkFirewallRuleBox.Checked += (_, _) => MarkChanged();
        NetworkFirewallRuleBox.Unchecked += (_, _) => MarkChanged();
    }

    /// <summary>
    /// Runs in a fixed order: configuration first (it also fills the nodes grid and applies the
    /// mode), then diagnostics, then service status. The service status step does not need
    /// _networkApi, but the early return skips it too.
    /// </summary>
    private async Task LoadNetworkAsync()
    {
        if (_networkApi is null) return;
        await ReloadNetworkConfigurationAsync();
        await RefreshNetworkDiagnosticsAsync();
        await RefreshNetworkServiceStatusAsync();
    }

    /// <summary>
    /// Copies a server configuration into the controls; it is called after each reload and again
    /// after a save. Numbers are formatted with the current culture, which matches the
    /// current-culture parsing in SaveNetworkAsync. Setting these controls fires their change
    /// handlers and marks the form dirty, because _isApplying is not set here. LoadAsync and
    /// SaveButton_Click clear the flag afterwards.
    /// </summary>
    private void ApplyNetwork(NetworkConfigurationItem configuration)
    {
        NetworkModeBox.SelectedValue = configuration.Mode;
        NetworkPortBox.Text = configuration.ApiPort.ToString(CultureInfo.CurrentCulture);
        NetworkMaxClientsBox.Text = configuration.MaxClients.ToString(CultureInfo.CurrentCulture);
        NetworkDiscoveryBox.IsChecked = configuration.DiscoveryEnabled;
        NetworkLicenseText.Text = configuration.NetworkLicenseActive
            ? Text("Settings.NetworkLicenseActive")
            : Text("Settings.NetworkLicenseRequired");
        NetworkSiteText.Text = configuration.SiteId;
        // A null ServerNodeId shows the localized "no server" text instead of an empty field.
        NetworkServerText.Text = configuration.ServerNodeId?.ToString(CultureInfo.CurrentCulture)
            ?? Text("Settings.NetworkNoServer");
        NetworkNodes.Clear();
        foreach (var node in configuration.Nodes)
            NetworkNodes.Add(new NetworkNodeViewModel(node));
        UpdateServicePanelVisibility(configuration.Mode);
    }

    /// <summary>
    /// Does nothing while the panel field is null. The comparison ignores case, so "Server" also
    /// shows the panel.
    /// </summary>
    private void UpdateServicePanelVisibility(string mode)
    {
        if (NetworkServicePanel is null) return;
        NetworkServicePanel.Visibility = string.Equals(mode, "server", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Input is checked before the _networkApi null check, so bad values throw even when there is
    /// no client. The port must be 1024–65535 and the client limit 1–10. For example, port "80"
    /// throws invalid_network_port, which SaveButton_Click turns into a message. A true result
    /// means the network settings were saved, and the caller then shows the restart-required text.
    /// </summary>
    private async Task<bool> SaveNetworkAsync()
    {
        // With no selected value, the mode falls back to standalone.
        var mode = NetworkModeBox.SelectedValue as string ?? "standalone";
        if (!int.TryParse(NetworkPortBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var port)
            || port is < 1024 or > 65535)
            throw new SettingsApiException("invalid_network_port");
        if (!int.TryParse(NetworkMaxClientsBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var maxClients)
            || maxClients is < 1 or > 10)
            throw new SettingsApiException("invalid_network_client_limit");
        if (_networkApi is null) return false;
        // Server and standalone modes run the API on this machine, so they need local machine API
        // settings; client mode does not.
        if ((mode is "server" or "standalone") && !_machineConfiguration.HasApiMachineSettings)
            throw new SettingsApiException("network_local_setup_required");

        // The server-side save comes first. SaveButton_Click later reapplies the returned
        // configuration to the controls.
        _networkConfiguration = await _networkApi.SaveConfigurationAsync(new SaveNetworkConfigurationRequest(
            mode, port, NetworkDiscoveryBox.IsChecked == true, maxClients));
        await ApplyMachineNetworkModeAsync(mode, port);
        // Standalone mode does not register a node; only server and client modes do.
        if (mode is "server" or "client")
            await RegisterCurrentNetworkNodeAsync(mode, port);
        await ReloadNetworkConfigurationAsync();
        await RefreshNetworkDiagnosticsAsync();
        return true;
    }

    /// <summary>
    /// Writes the desktop settings for the chosen mode first, then changes the local service.
    /// Server mode installs it, passing the firewall checkbox; standalone and client stop it.
    /// </summary>
    private async Task ApplyMachineNetworkModeAsync(string mode, int port)
    {
        var baseUrl = ResolveMachineBaseUrl(mode, port);
        await _machineConfiguration.WriteDesktopSettingsAsync(mode, baseUrl, port);
        if (mode == "server")
        {
            var executable = ResolveApiExecutablePath();
            var status = await _serviceController.InstallAsync(
                executable,
                port,
                NetworkFirewallRuleBox.IsChecked == true);
            ApplyNetworkServiceStatus(status);
            return;
        }

        if (mode is "standalone" or "client")
        {
            // If stopping fails with ApiServiceException, the status is refreshed and the save
            // goes on. Other exceptions reach the caller.
            try { ApplyNetworkServiceStatus(await _serviceController.StopAsync()); }
            catch (ApiServiceException) { await RefreshNetworkServiceStatusAsync(); }
        }
    }

    /// <summary>
    /// Client mode needs a remote address. It prefers a non-local verified endpoint, then a
    /// non-local configured base URL, and otherwise throws network_client_endpoint_required.
    /// Trailing slashes are removed.
    /// </summary>
    private string ResolveMachineBaseUrl(string mode, int port)
    {
        if (mode == "client")
        {
            var verified = _verifiedEndpointStore.Load();
            if (!string.IsNullOrWhiteSpace(verified?.BaseUrl) && !IsLocalEndpoint(verified.BaseUrl))
                return verified.BaseUrl.TrimEnd('/');
            var configured = AppSettings.Load().Api.BaseUrl;
            if (!IsLocalEndpoint(configured)) return configured.TrimEnd('/');
            throw new SettingsApiException("network_client_endpoint_required");
        }
        return "http://localhost:" + port.ToString(CultureInfo.InvariantCulture);
    }

    private static bool IsLocalEndpoint(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return true;
        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "::1", StringComparison.OrdinalIgnoreCase);
    }

    private async Task RegisterCurrentNetworkNodeAsync(string mode, int port)
    {
        if (_networkApi is null) return;
        // A server advertises this machine's name with the chosen port. A client reports the base
        // URL from app settings.
        var endpoint = mode == "server"
            ? "http://" + Environment.MachineName + ":" + port.ToString(CultureInfo.InvariantCulture)
            : AppSettings.Load().Api.BaseUrl;
        await _networkApi.RegisterNodeAsync(new RegisterNetworkNodeRequest(
            mode,
            Environment.MachineName,
            _fingerprint.GetFingerprint(),
            Environment.MachineName,
            endpoint,
            CurrentAppVersion(),
            null));
    }

    private async void NetworkServiceRefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshNetworkServiceStatusAsync();

    private async void NetworkDiagnosticsRefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshNetworkDiagnosticsAsync();

    /// <summary>
    /// Replaces the diagnostics list with LAN discovery results, waiting up to four seconds with no
    /// cancellation. With no servers found, one warning row is added. With one server, it gets an
    /// "ok" row. With several, each gets a warning row, so two servers give two "multiple"
    /// warnings. Any exception leaves a single error row.
    /// </summary>
    private async void NetworkDiscoveryTestButton_Click(object sender, RoutedEventArgs e)
    {
        NetworkDiagnostics.Clear();
        try
        {
            var candidates = await new LanServerDiscoveryClient()
                .DiscoverAsync(TimeSpan.FromSeconds(4), CancellationToken.None);
            if (candidates.Count == 0)
            {
                NetworkDiagnostics.Add(new NetworkDiagnosticViewModel(new NetworkDiagnosticItem(
                    "warning", "network_diagnostics_discovery_none", "")));
                return;
            }

            foreach (var candidate in candidates)
                NetworkDiagnostics.Add(new NetworkDiagnosticViewModel(new NetworkDiagnosticItem(
                    candidates.Count > 1 ? "warning" : "ok",
                    candidates.Count > 1 ? "network_diagnostics_discovery_multiple" : "network_diagnostics_discovery_found",
                    candidate.BaseUrl)));
        }
        catch
        {
            NetworkDiagnostics.Add(new NetworkDiagnosticViewModel(new NetworkDiagnosticItem(
                "error", "network_diagnostics_discovery_failed", "")));
        }
    }

    private async void NetworkServiceInstallButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An unparseable port falls back to 5200. Unlike SaveNetworkAsync, this path does no
            // range check.
            if (!int.TryParse(NetworkPortBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var port))
                port = 5200;
            var executable = ResolveApiExecutablePath();
            var status = await _serviceController.InstallAsync(
                executable,
                port,
                NetworkFirewallRuleBox.IsChecked == true);
            ApplyNetworkServiceStatus(status);
            ShowStatus(Text("Settings.NetworkServiceActionDone"), isError: false);
        }
        catch (Exception exception)
        {
            StartupDiagnostics.LogException("network_service_install_failed", exception);
            await RefreshNetworkServiceStatusAsync();
            ShowStatus(NetworkServiceErrorText(exception), isError: true);
        }
    }

    private async void NetworkServiceStartButton_Click(object sender, RoutedEventArgs e)
        => await RunNetworkServiceActionAsync(() => _serviceController.StartAsync());

    private async void NetworkServiceStopButton_Click(object sender, RoutedEventArgs e)
        => await RunNetworkServiceActionAsync(() => _serviceController.StopAsync());

    /// <summary>
    /// Shared by the start and stop buttons. A new status is shown on success. On failure, the
    /// error is logged, the status is re-read and the mapped error text is shown.
    /// </summary>
    private async Task RunNetworkServiceActionAsync(Func<Task<ApiServiceStatus>> action)
    {
        try
        {
            var status = await action();
            ApplyNetworkServiceStatus(status);
            ShowStatus(Text("Settings.NetworkServiceActionDone"), isError: false);
        }
        catch (Exception exception)
        {
            StartupDiagnostics.LogException("network_service_action_failed", exception);
            await RefreshNetworkServiceStatusAsync();
            ShowStatus(NetworkServiceErrorText(exception), isError: true);
        }
    }
    /// <summary>
    /// Any failure just shows "unknown" and never throws, which is why the error paths above can
    /// call it.
    /// </summary>
    private async Task RefreshNetworkServiceStatusAsync()
    {
        try { ApplyNetworkServiceStatus(await _serviceController.GetStatusAsync()); }
        catch { NetworkServiceStatusText.Text = Text("Settings.NetworkServiceUnknown"); }
    }

    /// <summary>
    /// A successful load replaces the list with the server's items. A failure replaces it with one
    /// error row that carries the SettingsApiException code, or a generic load-failed code.
    /// </summary>
    private async Task RefreshNetworkDiagnosticsAsync()
    {
        if (_networkApi is null) return;
        try
        {
            var response = await _networkApi.GetDiagnosticsAsync();
            NetworkDiagnostics.Clear();
            foreach (var item in response.Items)
                NetworkDiagnostics.Add(new NetworkDiagnosticViewModel(item));
        }
        catch (Exception exception)
        {
            NetworkDiagnostics.Clear();
            NetworkDiagnostics.Add(new NetworkDiagnosticViewModel(
                new NetworkDiagnosticItem("error", (exception as SettingsApiException)?.Code
                    ?? "network_diagnostics_load_failed", "")));
        }
    }
    private void ApplyNetworkServiceStatus(ApiServiceStatus status)
    {
        // Status strings other than these three show the unknown text.
        NetworkServiceStatusText.Text = status.Status switch
        {
            "running" => Text("Settings.NetworkServiceRunning"),
            "stopped" => Text("Settings.NetworkServiceStopped"),
            "not_installed" => Text("Settings.NetworkServiceNotInstalled"),
            _ => Text("Settings.NetworkServiceUnknown")
        };
    }

    /// <summary>
    /// Looks for the API executable in order. First it tries a rooted configured path that exists.
    /// Next it tries the path relative to the app directory, then each ancestor of the app
    /// directory up to the root. After that it looks for the project's Debug and then Release build
    /// output. For example, with base directory C:\a\b and "api\x.exe", it checks C:\a\b\api\x.exe,
    /// then C:\a\api\x.exe, then C:\api\x.exe. If nothing is found, it returns the app-relative
    /// path even though no file exists there.
    /// </summary>
    private static string ResolveApiExecutablePath()
    {
        var settings = AppSettings.Load();
        if (Path.IsPathRooted(settings.Api.ExecutablePath) && File.Exists(settings.Api.ExecutablePath))
            return settings.Api.ExecutablePath;

        var local = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, settings.Api.ExecutablePath));
        if (File.Exists(local)) return local;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.GetFullPath(Path.Combine(directory.FullName, settings.Api.ExecutablePath));
            if (File.Exists(candidate)) return candidate;
        }

        var projectPath = ResolveApiProjectPath();
        if (!string.IsNullOrWhiteSpace(projectPath))
        {
            var projectDirectory = Path.GetDirectoryName(projectPath) ?? AppContext.BaseDirectory;
            // The executable name comes from the project file name, so "Foo.Api.csproj" gives
            // "Foo.Api.exe".
            var assemblyName = Path.GetFileNameWithoutExtension(projectPath);
            var debug = Path.Combine(projectDirectory, "bin", "Debug", "net8.0", assemblyName + ".exe");
            if (File.Exists(debug)) return debug;
            var release = Path.Combine(projectDirectory, "bin", "Release", "net8.0", assemblyName + ".exe");
            if (File.Exists(release)) return release;
        }

        return local;
    }

    /// <summary>
    /// Uses the same rooted, app-relative and ancestor search for the API project file. It returns
    /// the full app-relative path when nothing matches.
    /// </summary>
    private static string ResolveApiProjectPath()
    {
        var settings = AppSettings.Load();
        if (Path.IsPathRooted(settings.Api.ProjectPath) && File.Exists(settings.Api.ProjectPath))
            return settings.Api.ProjectPath;

        var local = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, settings.Api.ProjectPath));
        if (File.Exists(local)) return local;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.GetFullPath(Path.Combine(directory.FullName, settings.Api.ProjectPath));
            if (File.Exists(candidate)) return candidate;
        }

        return local;
    }

    /// <summary>
    /// Turns ApiServiceException codes into localized text. Unknown codes and any other exception
    /// type get the generic action-failed text.
    /// </summary>
    private static string NetworkServiceErrorText(Exception exception)
    {
        if (exception is ApiServiceException serviceException)
            return serviceException.Code switch
            {
                "service_admin_cancelled" => Text("Settings.NetworkServiceAdminCancelled"),
                "service_api_missing" => Text("Settings.NetworkServiceApiMissing"),
                "service_script_missing" => Text("Settings.NetworkServiceScriptMissing"),
                _ => Text("Settings.NetworkServiceActionFailed")
            };
        return Text("Settings.NetworkServiceActionFailed");
    }

    /// <summary>
    /// Takes the informational version, then the file's product version, then the three-part
    /// assembly version, then an empty string. Build metadata after '+' is dropped, so "1.2.3+abc"
    /// becomes "1.2.3". A '+' at index 0 is kept.
    /// </summary>
    private static string CurrentAppVersion()
    {
        var assembly = typeof(App).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "";
        var plusIndex = informational.IndexOf('+', StringComparison.Ordinal);
        return plusIndex > 0 ? informational[..plusIndex] : informational;
    }

    /// <summary>
    /// Only admins can use this, and only one renewal runs at a time: the flag and the disabled
    /// button both guard it. The owner must be a MainWindow with no pending runtime edits.
    /// </summary>
    private async void MobileRenewalButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_remoteAccessAdmin || _mobileRenewalRunning || Application.Current is not App) return;
        var owner = Window.GetWindow(this) as MainWindow;
        if (owner is null || owner.HasPendingRuntimeEdits)
        {
            FeedbackHost.Show(StatusBanner, AppMessageKind.Warning, Text("Settings.BackgroundSetupSaveFirst"));
            return;
        }

        _mobileRenewalRunning = true;
        MobileRenewalButton.IsEnabled = false;
        try
        {
            var access = await _api.GetMobileAccessAsync();
            // When access is already available, the view is only reloaded. The return still runs
            // the finally block, which re-enables the button.
            if (access.Available) { await LoadRemoteAccessAsync(); return; }
            // An unmanaged background API throws here; the catch below shows it as a renewal
            // failure.
            if (!BackgroundApiHosting.IsManaged())
                throw new InvalidOperationException("background_installer_local_request_required");
            if (!AppDialog.ConfirmWarning(owner, Text("Settings.MobileRenewalConfirm"), Text("Settings.BackgroundSetupTitle")))
                return;
            var window = new BackgroundSetupWindow(
                () => GarviLio.Pro.Core.Runtime.Handoff.BackgroundBrokerLauncher.RenewMobileAsync())
            {
                Owner = owner
            };
            window.ShowDialog();
            // The setup window records its error in Failure instead of throwing, so success and
            // failure are reported after the dialog closes. The remote-access view is reloaded
            // either way.
            if (window.Failure is { } exception)
                FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                    ApiErrorMapper.ToMessage(exception.Message, "Settings.MobileRenewalFailed"));
            else FeedbackHost.Show(StatusBanner, AppMessageKind.Success, Text("Settings.MobileRenewalReady"));
            await LoadRemoteAccessAsync();
        }
        catch (Exception exception)
        {
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exception.Message, "Settings.MobileRenewalFailed"));
        }
        finally { _mobileRenewalRunning = false; MobileRenewalButton.IsEnabled = true; }
    }
    private async void BackgroundSetupButton_Click(object sender, RoutedEventArgs e)
    {
        // Same admin, App and saved-edits checks as renewal, but with no running flag. The session
        // captured in the constructor is passed to the installer.
        if (!_remoteAccessAdmin || _backgroundSetupSession is null || Application.Current is not App app) return;
        var owner = Window.GetWindow(this) as MainWindow;
        if (owner is null || owner.HasPendingRuntimeEdits)
        {
            FeedbackHost.Show(StatusBanner, AppMessageKind.Warning, Text("Settings.BackgroundSetupSaveFirst"));
            return;
        }
        if (!AppDialog.ConfirmWarning(owner, Text("Settings.BackgroundSetupConfirm"), Text("Settings.BackgroundSetupTitle"))) return;
        var window = new BackgroundSetupWindow(() => app.InstallBackgroundApiAsync(_backgroundSetupSession))
        {
            Owner = owner
        };
        window.ShowDialog();
        if (window.Failure is { } exception)
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exception.Message, "Settings.BackgroundSetupFailed"));
        else FeedbackHost.Show(StatusBanner, AppMessageKind.Success, Text("Settings.BackgroundSetupReady"));
        await LoadRemoteAccessAsync();
    }

    /// <summary>
    /// _remoteAccessLoading skips calls that arrive while a load is running. The previous URL and
    /// QR code are cleared, and the gated panel shows the connecting text before the request.
    /// </summary>
    private async Task LoadRemoteAccessAsync()
    {
        if (!_remoteAccessAdmin || _remoteAccessLoading) return;
        _remoteAccessLoading = true;
        _remoteAccessUrl = null;
        RemoteAccessUrlText.Text = "";
        RemoteAccessQrImage.Source = null;
        RemoteAccessContentPanel.Visibility = Visibility.Collapsed;
        RemoteAccessGatedPanel.Visibility = Visibility.Visible;
        RemoteAccessStateText.Text = Text("Login.Connecting");
        try
        {
            var access = await _api.GetMobileAccessAsync();
            // Only an available, absolute https URL is shown. Otherwise the text says either
            // unavailable or not configured, depending on access.Configured.
            if (!access.Available || !Uri.TryCreate(access.PublicUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                RemoteAccessStateText.Text = Text(access.Configured ? "Settings.RemoteAccessUnavailable" : "Settings.RemoteAccessNotConfigured");
                return;
            }
            _remoteAccessUrl = uri.AbsoluteUri;
            RemoteAccessUrlText.Text = _remoteAccessUrl;
            // Builds the QR code at error-correction level M with 10 pixels per module as a PNG.
            // OnLoad caching reads the stream fully so it can be disposed, and Freeze makes the
            // image read-only.
            using var qr = new QRCoder.QRCodeGenerator();
            using var data = qr.CreateQrCode(_remoteAccessUrl, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var stream = new MemoryStream(new QRCoder.PngByteQRCode(data).GetGraphic(10));
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            RemoteAccessQrImage.Source = image;
            RemoteAccessGatedPanel.Visibility = Visibility.Collapsed;
            RemoteAccessContentPanel.Visibility = Visibility.Visible;
        }
        catch { RemoteAccessStateText.Text = Text("Settings.RemoteAccessUnavailable"); }
        finally
        {
            // Runs whether or not the load succeeded. The setup button needs an App that can
            // install the background API. The renewal button shows only when no URL loaded and
            // hosting is managed; if IsManaged throws, the button is hidden.
            _remoteAccessLoading = false;
            BackgroundSetupButton.Visibility = _remoteAccessAdmin
                && Application.Current is App { CanInstallBackgroundApi: true } ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                MobileRenewalButton.Visibility = _remoteAccessAdmin && _remoteAccessUrl is null
                    && DorleRa.Runtime.BackgroundApiHosting.IsManaged() ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { MobileRenewalButton.Visibility = Visibility.Collapsed; }
        }
    }

    private async void RemoteAccessRefreshButton_Click(object sender, RoutedEventArgs e)
        => await LoadRemoteAccessAsync();

    private async void RevokeMobileDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs admin rights and a confirmation. The clicked button stays disabled until the
        // revoke call finishes, whether it succeeds or fails.
        if (!_remoteAccessAdmin || !AppDialog.ConfirmWarning(Window.GetWindow(this),
            Text("Mobile.RevokeDevicesConfirm"), Text("Mobile.RevokeDevices"))) return;
        var button = (Button)sender;
        button.IsEnabled = false;
        try { await _api.RevokeMobileDevicesAsync(); ShowStatus(Text("Mobile.DevicesRevoked"), false); }
        catch { ShowStatus(Text("Feedback.ConnectionFailed"), true); }
        finally { button.IsEnabled = true; }
    }

    private void RemoteAccessCopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_remoteAccessUrl)) return;
        // Clipboard errors are ignored without any status message.
        try { Clipboard.SetText(_remoteAccessUrl); ShowStatus(Text("Settings.RemoteAccessUrlCopied"), false); }
        catch { }
    }
    /// <summary>
    /// Builds a fixed sample sales_delivery ticket on thermal ticket_80 layout. It uses the
    /// current, possibly unsaved, company fields, footer and logo. The printer and the include-logo
    /// flag come from the sales_delivery print profile when one exists. Any failure shows the
    /// print-failed status.
    /// </summary>
    private void PreviewTicket_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var now = DateTimeOffset.Now;
            var label = Text("Settings.Ticket.Sample");
            var payload = new DocumentPrintPayload(
                0,
                "sales_delivery",
                label,
                "ticket_80",
                "thermal",
                1,
                PrintProfiles.FirstOrDefault(x => x.DocumentTypeCode == "sales_delivery")?.PrinterName,
                "#000000",
                new DocumentPrintCompany(LegalNameBox.Text, null, null, null, null, RcBox.Text, NifBox.Text,
                    NisBox.Text, AiBox.Text, AddressBox.Text, CityBox.Text, null, PhoneBox.Text, null, null),
                new DocumentPrintHeader(label, label, now, now, Text("Settings.Ticket.SampleCustomer"),
                    null, "paid", "cash", null),
                [new DocumentPrintLine("DEMO", Text("Settings.Ticket.SampleProduct"), "", 2m, 250m, 10m, 0m, 450m, 450m, 0m)],
                new DocumentPrintTotals(450m, 450m, 0m, 450m, 0m),
                FooterTextBox.Text, null, _logoContentType, _logoBytes,
                PrintProfiles.FirstOrDefault(x => x.DocumentTypeCode == "sales_delivery")?.IncludeLogo == true,
                false, Array.Empty<string>());
            DocumentPdfFileActions.Preview(payload);
        }
        catch { ShowStatus(Text("Documents.PrintFailed"), true); }
    }
}
