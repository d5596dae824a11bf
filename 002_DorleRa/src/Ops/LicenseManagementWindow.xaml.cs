/*
 * Shows the machine's short ID and a copyable support summary, refreshes the license status on
 * load or on request, and activates a license key through ClientLicenseGateService. ApplyDecision
 * turns each result into a success or error message and records in _canActivate whether activation
 * is allowed; SetBusy combines that flag with the busy state to enable the controls. _isBusy
 * prevents overlapping calls and blocks closing during one.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.UnsavedChanges;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Services;
using System.Diagnostics;

namespace DorleRa.Ops;

public partial class LicenseManagementWindow : Window, IHasUnsavedChanges
{
    private readonly ClientLicenseGateService _license;
    private readonly IMachineFingerprintService _fingerprint;
    private bool _isBusy;
    /// <summary>
    /// Set only by ApplyDecision: activation must be allowed and the decision not stale.
    /// </summary>
    private bool _canActivate;

    public bool HasUnsavedChanges => !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text);

    public LicenseManagementWindow(AppSettings settings)
        : this(settings, new MachineFingerprintService())
    {
    }

    /// <summary>
    /// Takes the fingerprint service as a parameter so another implementation can be supplied; the
    /// public constructor passes a new MachineFingerprintService.
    /// </summary>
    internal LicenseManagementWindow(AppSettings settings, IMachineFingerprintService fingerprint)
    {
        _fingerprint = fingerprint;
        InitializeComponent();

        _license = new ClientLicenseGateService(settings);
        // The short ID is the first ten characters of the fingerprint.
        MachineIdTextBox.Text = _fingerprint.GetShortId();
        SupportInfoTextBox.Text = BuildSupportInfo();

        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            ApplyDecision(await _license.EvaluateAsync(CancellationToken.None));
            SupportInfoTextBox.Text = BuildSupportInfo();
        }
        catch
        {
            ApplyMessage(Text("License.CheckFailed"), isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var decision = await _license.ActivateAsync(LicenseKeyTextBox.Text, CancellationToken.None);
            ApplyDecision(decision);
            if (decision.Authorized)
            {
                // Clearing the key only on success leaves a rejected key for correction, and on
                // success clears HasUnsavedChanges so closing does not prompt.
                LicenseKeyTextBox.Clear();
            }

            SupportInfoTextBox.Text = BuildSupportInfo();
        }
        catch
        {
            ApplyMessage(Text("License.CheckFailed"), isError: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void CopySupportInfoButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(SupportInfoTextBox.Text);
        ApplyMessage(Text("License.SupportInfoCopied"), isError: false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ApplyDecision(ClientLicenseDecision decision)
    {
        _canActivate = decision.AllowActivation && !decision.IsStale;
        var message = Text(decision.UserMessageKey);
        // Example: an authorized trial with 5 days remaining shows ShellStatus.TrialFormat filled
        // with 5; an authorized full license shows the activated text; anything else uses the
        // decision's own message key.
        if (decision.Authorized && decision.LicenseType.Equals("trial", StringComparison.OrdinalIgnoreCase))
        {
            message = string.Format(Text("ShellStatus.TrialFormat"), decision.TrialDaysRemaining);
        }
        else if (decision.Authorized && decision.LicenseType.Equals("full", StringComparison.OrdinalIgnoreCase))
        {
            message = Text("ShellStatus.LicenseActivated");
        }

        // Unauthorized results are errors; authorized ones are shown as success.
        ApplyMessage(message, isError: !decision.Authorized);
        // Re-applies the current busy state so ActivateButton picks up the new _canActivate value.
        SetBusy(_isBusy);
    }

    private void ApplyMessage(string message, bool isError)
    {
        FeedbackHost.Show(Feedback, isError ? AppMessageKind.Error : AppMessageKind.Success, message);
    }

    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;
        ActivateButton.IsEnabled = !isBusy && _canActivate;
        RefreshButton.IsEnabled = CopyButton.IsEnabled = CloseButton.IsEnabled = !isBusy;
        LicenseKeyTextBox.IsEnabled = !isBusy;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isBusy)
        {
            e.Cancel = true;
            return;
        }

        // Only an entered license key counts as unsaved work here.
        UnsavedChangesGuard.ConfirmWindowClose(this, e, HasUnsavedChanges);
    }

    private string BuildSupportInfo()
    {
        // The version falls back from the file's product version to the assembly version in three
        // parts, then to 1.0.0.
        var version = FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location).ProductVersion ?? typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // Four lines, each from a localizable format resource: product version, machine short ID,
        // computer name and OS version.
        return string.Join(Environment.NewLine,
            string.Format(Text("License.SupportProductFormat"), version),
            string.Format(Text("License.SupportMachineFormat"), _fingerprint.GetShortId()),
            string.Format(Text("License.SupportPcFormat"), Environment.MachineName),
            string.Format(Text("License.SupportOsFormat"), Environment.OSVersion.VersionString));
    }

    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
