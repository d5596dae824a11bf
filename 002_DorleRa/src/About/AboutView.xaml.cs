/*
 * Builds the about panel. It shows the app version, read from assembly metadata and formatted
 * through a resource string, and reveals a live chat button only when support is enabled and has a
 * property id. A click gathers support context into a string dictionary: user, machine, version,
 * OS and language, plus license details from a cached state and a company name fetched from the
 * settings API within a bounded wait. It then opens a support chat window owned by the host
 * window. Settings are loaded once in the constructor and reused by the click handler.
 */
using System;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Ops;
using DorleRa.Ops;
using GarviLio.Pro.Core.Runtime;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.About;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Supplies both the user details passed to the chat window and the access token used for the
    /// company lookup.
    /// </summary>
    private readonly AuthSession _session;
    private readonly AppSettings _settings;

    public AboutView(AuthSession session)
    {
        InitializeComponent();
        _session = session;
        // Loaded once, so the button visibility and the later chat parameters both read this
        // snapshot.
        _settings = AppSettings.Load();
        // E.g. a resource "Version {0}" with version "2.3.1" gives "Version 2.3.1" in both text
        // blocks; a missing resource yields the key, which has no placeholder and is shown as is.
        var version = string.Format(
            CultureInfo.CurrentCulture,
            Text("About.VersionFormat"),
            GetAppVersion());
        VersionText.Text = version;
        VersionDetailText.Text = version;
        // A whitespace-only property id counts as missing, so the button is not revealed.
        if (_settings.Support.Enabled && !string.IsNullOrWhiteSpace(_settings.Support.PropertyId))
            LiveChatButton.Visibility = Visibility.Visible;
    }

    private async void LiveChatButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while context is built so repeated clicks cannot open several windows; the
        // finally re-enables it even when building throws.
        LiveChatButton.IsEnabled = false;
        try
        {
            var attrs = await BuildSupportContextAsync();
            var user = _session.User;
            new Support.SupportChatWindow(
                _settings.Support.PropertyId,
                _settings.Support.WidgetId,
                user.FullName,
                user.Email,
                attrs)
            {
                Owner = Window.GetWindow(this)
            }.Show();
        }
        finally
        {
            LiveChatButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The base keys are filled first, then license and company keys are added; both helpers
    /// swallow their own errors, so a failure only leaves keys out.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildSupportContextAsync()
    {
        var fingerprint = new MachineFingerprintService();
        var user = _session.User;
        var attrs = new Dictionary<string, string>
        {
            ["username"] = user.Username,
            ["role"] = user.RoleName,
            ["licenseId"] = fingerprint.GetShortId(),
            ["machine"] = System.Environment.MachineName,
            ["version"] = "v" + GetAppVersion(),
            ["edition"] = _settings.Ops.AppEdition,
            ["os"] = DescribeOs(),
            ["appMode"] = _settings.AppMode,
            ["language"] = new UiLanguageStore().Load() == "ar-DZ" ? "ar" : "fr"
        };
        // "ar" only for an exact "ar-DZ" stored language; any other value maps to "fr".
        AddLicenseAttributes(attrs, fingerprint);
        await AddCompanyAttributeAsync(attrs);
        return attrs;
    }

    /// <summary>
    /// "license" becomes "type/status" with "?" for a blank part, e.g. "Pro" with an empty status
    /// gives "Pro/?". Token keys are added only when the token validates against this machine's
    /// fingerprint.
    /// </summary>
    private void AddLicenseAttributes(Dictionary<string, string> attrs, MachineFingerprintService fingerprint)
    {
        try
        {
            var state = new ClientLicenseStateStore().Load();
            if (state == null) return;
            var type = string.IsNullOrWhiteSpace(state.LastLicenseType) ? "?" : state.LastLicenseType;
            var status = string.IsNullOrWhiteSpace(state.LastActivationStatus) ? "?" : state.LastActivationStatus;
            attrs["license"] = $"{type}/{status}";

            // Without a token only the "license" key is set.
            if (string.IsNullOrEmpty(state.Token)) return;
            var claims = new ClientLicenseTokenValidator(_settings.Licensing)
                .Validate(state.Token, fingerprint.GetFingerprint(), requirePrimaryWindow: true);
            if (claims == null) return;
            attrs["remoteAccess"] = claims.RemoteAccess ? "yes" : "no";
            if (claims.TrialExpiresAt is { } expiry)
                attrs["trialExpiry"] = expiry.ToString("yyyy-MM-dd");
        }
        catch
        {
            // Optional context — a corrupted cache must never block support.
        }
    }

    /// <summary>
    /// Prefers the trade name and falls back to the legal name; the key is omitted when both are
    /// blank.
    /// </summary>
    private async Task AddCompanyAttributeAsync(Dictionary<string, string> attrs)
    {
        try
        {
            var fetch = new GarviLio.Pro.Core.Settings.SettingsApiClient(_settings.Api.BaseUrl, _session.AccessToken)
                .GetAsync();
            // Bounded wait: optional context, never delays the support window.
            var finished = await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(4)));
            // After the 4-second timeout the fetch keeps running; the continuation reads its
            // exception so a later failure does not go unobserved.
            if (finished != fetch)
            {
                _ = fetch.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
                return;
            }
            // Awaiting the finished task rethrows a fetch failure, which the catch below absorbs.
            var company = (await fetch).Company;
            var name = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
            if (!string.IsNullOrWhiteSpace(name)) attrs["company"] = name;
        }
        catch
        {
            // Company details are optional support context.
        }
    }

    private static string DescribeOs()
    {
        var v = System.Environment.OSVersion.Version;
        // Build 22000 or higher is labeled Windows 11, so 22631 gives "Windows 11 (build 22631)"
        // and 19045 gives "Windows 10 (build 19045)".
        var os = v.Build >= 22000 ? "Windows 11" : "Windows 10";
        return $"{os} (build {v.Build})";
    }

    private static string GetAppVersion()
    {
        // Tries the informational version first, then the assembly version, and finally "1.0".
        var assembly = Assembly.GetExecutingAssembly();
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "1.0";
    }

    /// <summary>
    /// Returns the key itself when the resource is missing or is not a string.
    /// </summary>
    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
