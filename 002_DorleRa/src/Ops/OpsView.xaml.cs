/*
 * Admin screen that shows installations known to the ops service: summary counters, a searchable
 * grid, and a detail panel with heartbeats and events for the selected row. LoadAsync fills the
 * counters and the grid. It first tries the paged grid binding and falls back to a full unpaged
 * search when that does not load. Selection changes drive LoadDetailAsync, which uses the same
 * paged-then-unpaged fallback for both sub-grids. The _isLoading flag coordinates the two methods,
 * so a selection made by LoadAsync's fallback does not start a second detail load. Errors appear
 * in the feedback host and reset the detail panel to dashes.
 */
using System.Net.Http;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Runtime;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Layout;
using DorleRa.Shared.UserFeedback;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Ops;

public partial class OpsView : UserControl
{
    private readonly OpsAdminApiClient _api;
    /// <summary>
    /// True while a full refresh fetches summary counts, and again during the unpaged fallback. The
    /// selection handler ignores changes while it is set.
    /// </summary>
    private bool _isLoading;

    public OpsView(AuthSession session)
    {
        InitializeComponent();
        // Settings are read fresh on each construction, and the admin client authenticates with
        // the session's access token.
        _api = new OpsAdminApiClient(AppSettings.Load().Ops.BaseUrl, session.AccessToken);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync(bool refreshSummary = true)
    {
        // Only full refreshes are de-duplicated; a search-triggered load (refreshSummary false)
        // always runs.
        if (refreshSummary && _isLoading)
        {
            return;
        }

        _isLoading = refreshSummary;

        FeedbackHost.Clear(Feedback);

        try
        {
            if (refreshSummary)
            {
                var summary = await _api.GetSummaryAsync();
                TotalText.Text = summary.TotalInstallations.ToString();
                OnlineText.Text = summary.OnlineCount.ToString();
                TrialText.Text = summary.TrialCount.ToString();
                OutdatedText.Text = summary.OutdatedCount.ToString();
            }

            // Cleared before the paged load so that setting SelectedIndex = 0 in its count
            // callback raises SelectionChanged, which loads the detail.
            _isLoading = false;
            // Captured once so the query delegate uses this text rather than re-reading the box.
            var search = SearchBox.Text;
            var loaded = await GridReadBinding.LoadAsync(
                InstallationsGrid,
                (query, ct) => _api.SearchPageAsync(search, query, ct),
                (count, more) =>
                {
                    CountText.Text = GridReadBinding.CountText(count, more);
                    // An existing selection is kept; the first row is selected only when nothing
                    // is selected, and an empty result clears the detail.
                    if (count > 0 && InstallationsGrid.SelectedItem is null)
                    {
                        InstallationsGrid.SelectedIndex = 0;
                    }
                    else if (count == 0)
                    {
                        ClearDetail();
                    }
                },
                ex => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Ops.LoadFailed")),
                null,
                null);
            if (!loaded)
            {
                // Set so the SelectionChanged raised by SelectedIndex = 0 returns early; the
                // detail is loaded explicitly below instead.
                _isLoading = true;
                var installations = await _api.SearchInstallationsAsync(SearchBox.Text);
                InstallationsGrid.ItemsSource = installations;
                CountText.Text = string.Format(Text("Ops.Count"), installations.Count);

                var selected = InstallationsGrid.SelectedItem as OpsInstallationListItem;
                if (selected is null && installations.Count > 0)
                {
                    InstallationsGrid.SelectedIndex = 0;
                    selected = InstallationsGrid.SelectedItem as OpsInstallationListItem;
                }

                if (selected is not null)
                {
                    await LoadDetailAsync(selected.Id);
                }
                else
                {
                    ClearDetail();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            ClearDetail();
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Ops.LoadFailed"));
        }
        finally
        {
            // Always cleared, including after cancellation or an error, so later refreshes and
            // selections are not blocked.
            _isLoading = false;
        }
    }

    private async Task LoadDetailAsync(long installationId)
    {
        FeedbackHost.Clear(Feedback);
        try
        {
            // Cleared first so that an empty or failed read leaves dashes rather than the previous
            // installation's data.
            ClearDetail();
            var detail = await GridSelectionRead.ReadAsync(
                InstallationsGrid,
                ct => _api.GetDetailAsync(installationId, ct));
            if (detail is null)
            {
                return;
            }

            MachineText.Text = $"{detail.MachineShortId} / {detail.MachineName}";
            StatusText.Text = detail.Status;
            LicenseText.Text = $"{detail.LicenseType} / {detail.ActivationStatus}";
            // Shown in local time, short date and time format, or a dash when the installation has
            // never been seen.
            LastSeenText.Text = detail.LastSeenAt?.ToLocalTime().ToString("g") ?? "-";
            ApiModeText.Text = ValueOrDash(detail.ApiMode);
            LocalApiText.Text = ValueOrDash(detail.LocalApiStatus);
            VersionText.Text = $"{ValueOrDash(detail.CurrentVersion)} / {ValueOrDash(detail.CurrentChannel)}";
            // An outdated installation shows its latest available version (or a dash); otherwise
            // the localized up-to-date text.
            UpdateText.Text = detail.IsOutdated ? ValueOrDash(detail.LatestAvailableVersion) ?? "" : Text("Ops.UpToDate");

            var heartbeatLoaded = await GridReadBinding.LoadAsync(HeartbeatsGrid, (query, ct) => _api.GetHeartbeatsPageAsync(installationId, query, ct), null, ex => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Ops.DetailLoadFailed")), null, null);
            if (!heartbeatLoaded)
            {
                var heartbeats = await _api.GetHeartbeatsAsync(installationId);
                HeartbeatsGrid.ItemsSource = heartbeats;
            }
            var eventsLoaded = await GridReadBinding.LoadAsync(EventsGrid, (query, ct) => _api.GetEventsPageAsync(installationId, query, ct), null, ex => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Ops.DetailLoadFailed")), null, null);
            if (!eventsLoaded)
            {
                var events = await _api.GetEventsAsync(installationId);
                EventsGrid.ItemsSource = events;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            ClearDetail();
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Ops.DetailLoadFailed"));
        }
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes before the control is loaded. A search reloads only the grid, not the
        // counters.
        if (!IsLoaded)
        {
            return;
        }

        await LoadAsync(false);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void InstallationsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while LoadAsync is filling the list, or before the
        // control is loaded.
        if (_isLoading || !IsLoaded)
        {
            return;
        }

        if (InstallationsGrid.SelectedItem is not OpsInstallationListItem installation)
        {
            ClearDetail();
            return;
        }

        await LoadDetailAsync(installation.Id);
    }

    private void ClearDetail()
    {
        MachineText.Text = "-";
        StatusText.Text = "-";
        LicenseText.Text = "-";
        LastSeenText.Text = "-";
        ApiModeText.Text = "-";
        LocalApiText.Text = "-";
        VersionText.Text = "-";
        UpdateText.Text = "-";
        HeartbeatsGrid.ItemsSource = Array.Empty<OpsInstallationHeartbeatItem>();
        EventsGrid.ItemsSource = Array.Empty<OpsInstallationEventItem>();
    }

    /// <summary>
    /// A missing resource falls back to the key itself, so untranslated text shows as its key.
    /// </summary>
    private static string Text(string key)
        => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Null or whitespace becomes a dash; other values are trimmed.
    /// </summary>
    private static string ValueOrDash(string? value)
        => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
}
