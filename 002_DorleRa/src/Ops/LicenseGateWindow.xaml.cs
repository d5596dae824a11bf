/*
 * Gates the application on a license decision: on load it evaluates the license, and the user may
 * start a trial by identity or activate a key. Every service result passes through ApplyDecision,
 * which either closes the window with DialogResult true or updates panels, buttons and the
 * feedback message. _isBusy blocks overlapping calls and closing during a call, and closing
 * without authorization shuts the application down.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Ops;

namespace DorleRa.Ops;

public partial class LicenseGateWindow : Window, IHasUnsavedChanges
{
    private readonly ClientLicenseGateService _license;
    /// <summary>
    /// When true, an authorized result from the load or Retry check leaves the window open; trial
    /// and activation results still close it.
    /// </summary>
    private readonly bool _forceShow;
    /// <summary>
    /// Set only just before a successful close; it suppresses the unsaved-changes prompt and the
    /// shutdown request in OnClosing.
    /// </summary>
    private bool _allowClose;
    private bool _isBusy;
    private ClientLicenseDecision? _decision;

    public bool HasUnsavedChanges => !_allowClose &&
        (!string.IsNullOrWhiteSpace(IdentityTextBox.Text) || !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text));

    public LicenseGateWindow(AppSettings settings)
        : this(settings, false)
    {
    }

    public LicenseGateWindow(AppSettings settings, bool forceShow)
    {
        InitializeComponent();
        _forceShow = forceShow;
        _license = new ClientLicenseGateService(settings);
        Loaded += async (_, _) => await CheckLicenseAsync();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isBusy)
        {
            e.Cancel = true;
            return;
        }

        UnsavedChangesGuard.ConfirmWindowClose(this, e, HasUnsavedChanges);
        if (e.Cancel)
        {
            return;
        }

        // Runs after the guard so a user who cancels the prompt is not shut down; any other close
        // without authorization exits the application.
        if (!_allowClose && DialogResult != true)
        {
            RequestApplicationShutdown();
        }
    }

    private async Task CheckLicenseAsync()
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        // A placeholder 'checking' decision shows the License.Checking message while the
        // evaluation is awaited.
        ApplyDecision(new ClientLicenseDecision(false, "unknown", "checking", 0, "License.Checking", true, true, true), isInitialCheck: true);

        try
        {
            ApplyDecision(await _license.EvaluateAsync(CancellationToken.None), isInitialCheck: true);
        }
        catch
        {
            ShowFailure();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            ApplyDecision(await _license.StartTrialAsync(IdentityTextBox.Text, CancellationToken.None));
        }
        catch
        {
            ShowFailure();
        }
        finally
        {
            SetBusy(false);
        }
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
            ApplyDecision(await _license.ActivateAsync(LicenseKeyTextBox.Text, CancellationToken.None));
        }
        catch
        {
            ShowFailure();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckLicenseAsync();
    }

    private void ApplyDecision(ClientLicenseDecision decision, bool isInitialCheck = false)
    {
        _decision = decision;
        // Example: with _forceShow true, an authorized evaluation at load stays on screen, but an
        // authorized activation closes the window.
        if (decision.Authorized && (!isInitialCheck || !_forceShow))
        {
            _allowClose = true;
            // Busy must be cleared before Close, because OnClosing cancels any close while _isBusy
            // is set.
            SetBusy(false);
            DialogResult = true;
            Close();
            return;
        }

        TrialPanel.Visibility = decision.AllowTrialStart ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.IsEnabled = decision.AllowActivation && !decision.IsStale;
        StartTrialButton.IsEnabled = decision.AllowTrialStart && !decision.IsStale;
        RetryButton.Visibility = decision.IsStale ? Visibility.Collapsed : Visibility.Visible;
        // Expired licenses and a blocked status are shown as errors; every other decision is shown
        // as information.
        var isBlocked = string.Equals(decision.LicenseType, "expired", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(decision.Status, "blocked", StringComparison.OrdinalIgnoreCase);
        FeedbackHost.Show(Feedback,
            isBlocked ? AppMessageKind.Error : AppMessageKind.Info,
            Text(decision.UserMessageKey));
        UpdateControls();
    }

    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        UpdateControls();
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;
    }

    private void UpdateControls()
    {
        // A stale decision disables every input just as a running call does, and Retry is also
        // hidden for it.
        var busy = _isBusy || (_decision?.IsStale ?? false);
        StartTrialButton.IsEnabled = !busy && (_decision?.AllowTrialStart ?? false);
        ActivateButton.IsEnabled = !busy && (_decision?.AllowActivation ?? false);
        RetryButton.IsEnabled = !busy;
        IdentityTextBox.IsEnabled = LicenseKeyTextBox.IsEnabled = !busy;
    }

    private void ShowFailure()
    {
        // Passes on the previous decision's trial and activation permissions so those paths stay
        // open after a failed call.
        ApplyDecision(new ClientLicenseDecision(
            false,
            "unknown",
            "unavailable",
            0,
            "License.CheckFailed",
            _decision?.AllowTrialStart ?? false,
            _decision?.AllowActivation ?? false,
            false),
            isInitialCheck: false);
        // Re-shows the message as an error, since ApplyDecision classifies an
        // 'unknown'/'unavailable' decision as information.
        FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("License.CheckFailed"));
    }

    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;

    private static void RequestApplicationShutdown()
    {
        if (Application.Current is App app)
        {
            app.RequestShutdown();
            return;
        }

        Application.Current.Shutdown();
    }
}
