/*
 * Shows the audit log filtered by date range, action, entity type and free text, and reloads it
 * when the control is loaded and when Refresh is clicked. A load first tries the shared paged grid
 * reader and, only when that does not handle the grid, fetches the whole filtered list into Logs.
 * Every row passes through AuditDisplayFormatter.Apply before it is shown, so the details pane can
 * show a row's prepared DetailsDisplay when that row is selected.
 */
using System;
using System.Threading.Tasks;
using GarviLio.Pro.Core.Audit;
using GarviLio.Pro.Core.Auth;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Layout;
using DorleRa.Shared.UserFeedback;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Audit;

public partial class AuditView : UserControl
{
    private readonly AuditApiClient _api;

    public AuditView(AuthSession session)
    {
        InitializeComponent();
        // The API client is built once, with the configured base URL and the session access token.
        _api = new AuditApiClient(GarviLio.Pro.Core.AppSettings.Load().Api.BaseUrl, session.AccessToken);
        Logs = new ObservableCollection<AuditLogItem>();
        // The default range covers the last seven days, up to today.
        FromDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
        ToDatePicker.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await LoadAsync();
    }

    public ObservableCollection<AuditLogItem> Logs { get; }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The filter values are captured before any await, so the paged query uses the values
            // that were set when the load started.
            var from = FromDatePicker.SelectedDate;
            var to = ToDatePicker.SelectedDate;
            var action = ActionBox.Text;
            var entity = EntityTypeBox.Text;
            var search = SearchBox.Text;
            // A true result means the paged reader filled the grid, and any paged failure has
            // already been shown by the failed callback, so the full-list fallback below is
            // skipped.
            if (await GridReadBinding.LoadAsync<AuditLogItem>(
                AuditGrid,
                async (query, token) => (await _api.ListPageAsync(from, to, action, entity, search, query, token)).Select(row =>
                    {
                        // Display fields are filled on each row before the grid receives it.
                        AuditDisplayFormatter.Apply(row);
                        return row;
                    }),
                failed: error => FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                    ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                FeedbackHost.Clear(StatusBanner);
                return;
            }

            var logs = await _api.ListAsync(FromDatePicker.SelectedDate, ToDatePicker.SelectedDate, ActionBox.Text, EntityTypeBox.Text, SearchBox.Text);
            // The collection is cleared and refilled in place, so bindings to Logs stay attached.
            Logs.Clear();
            foreach (var log in logs)
            {
                AuditDisplayFormatter.Apply(log);
                Logs.Add(log);
            }
            FeedbackHost.Clear(StatusBanner);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellation is ignored silently, while any other error shows a generic load-failed
            // banner.
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Audit.LoadFailed"));
        }
    }

    /// <summary>
    /// An empty selection, or a selected item of another type, clears the details text.
    /// </summary>
    private void AuditGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => DetailsText.Text = AuditGrid.SelectedItem is AuditLogItem item ? item.DetailsDisplay : "";

    private static string Text(string key)
        => Application.Current.TryFindResource(key) as string ?? key;
}
