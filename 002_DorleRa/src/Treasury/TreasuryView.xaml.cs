/*
 * Drives a treasury screen with three areas: a grid of cash sessions that are open or awaiting
 * close approval for the chosen register, a history of closed sessions in a date range, and a
 * balances report. Selecting a session in either session grid loads its journal entries. The
 * constructor wires the view's Loaded event to a full load. That load fills the register and
 * assigned-user selectors once, then the three areas in order, because each area reads the
 * selected register. Open, close and collect-to-safe actions read the shared amount and operation
 * date/time inputs, call the cash API, then reload the affected areas. The report reloads lazily:
 * the dirty and loading flags defer a reload until its grid is visible and prevent overlapping
 * passes.
 */
using System.Globalization;

using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Cash;
using GarviLio.Pro.Core.Users;
using GarviLio.Pro.Core.Shared;

using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.Grids;

namespace DorleRa.Treasury;

public partial class TreasuryView : UserControl
{
    /// <summary>
    /// Starts dirty so the report loads the first time its grid becomes visible.
    /// </summary>
    private bool _reportDirty = true;
    /// <summary>
    /// Re-entry guard for LoadVisibleReportAsync. A call made while a pass runs only leaves
    /// _reportDirty set, and the running loop picks that up.
    /// </summary>
    private bool _reportLoading;
    private readonly CashApiClient _cashApi;
    private readonly UsersApiClient _usersApi;
    /// <summary>
    /// Pages through users for the assigned-user box, 50 per page, using the users API page call.
    /// </summary>
    private readonly UserPageNavigator _assignedUserPages;

    /// <summary>
    /// Stays empty until LoadSelectorsAsync completes, so LoadAsync keeps retrying the selectors
    /// after any earlier failure.
    /// </summary>
    private IReadOnlyCollection<TreasuryAccountListItem> _accounts = [];
    private bool _isLoading;

    public TreasuryView(AuthSession session)
    {
        InitializeComponent();
        var settings = GarviLio.Pro.Core.AppSettings.Load();
        _cashApi = new CashApiClient(settings.Api.BaseUrl, session.AccessToken);
        _usersApi = new UsersApiClient(settings.Api.BaseUrl, session.AccessToken);
        _assignedUserPages = new UserPageNavigator(_usersApi.GetPageAsync, 50);
        OperationDatePicker.SelectedDate = DateTime.Today;
        OperationTimeBox.Text = DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture);
        HistoryFromDatePicker.SelectedDate = DateTime.Today;
        HistoryToDatePicker.SelectedDate = DateTime.Today;
        ReportFromDatePicker.SelectedDate = DateTime.Today;
        ReportToDatePicker.SelectedDate = DateTime.Today;
        // A report reload requested while the grid was hidden is carried out here once the grid
        // becomes visible.
        ReportBalancesGrid.IsVisibleChanged += async (_, _) =>
        {
            if (_reportDirty && ReportBalancesGrid.IsVisible)
            {
                await RunCommandAsync(LoadVisibleReportAsync, "Cash.LoadFailed");
            }
        };
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A refresh that arrives during a load is dropped rather than queued.
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;
        try
        {
            // Selectors load before the grids because the work and history queries read the
            // register chosen in RegisterBox.
            if (_accounts.Count == 0)
            {
                await LoadSelectorsAsync();
            }

            await LoadWorkSessionsAsync();
            await LoadHistoryAsync();
            await LoadReportAsync();
            FeedbackHost.Clear(Feedback);
        }
        catch (CashApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Cash.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Cash.LoadFailed"));
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadSelectorsAsync()
    {
        // _accounts is assigned only after the user list loads, so a failure in either call leaves
        // it empty and the next load retries both.
        var accounts = await _cashApi.GetTreasuryAccountsAsync(null);
        await LoadAssignedUsersAsync();
        _accounts = accounts;
        // Only accounts of type register_cash are offered, compared case-insensitively, and the
        // first one is preselected.
        RegisterBox.ItemsSource = _accounts.Where(x => x.AccountType.Equals("register_cash", StringComparison.OrdinalIgnoreCase)).Select(x => new TreasuryAccountOption(x)).ToArray();
        RegisterBox.SelectedIndex = RegisterBox.Items.Count > 0 ? 0 : -1;
    }

    private async Task LoadWorkSessionsAsync()
    {
        // The paged reader captures this register id, so later changes to RegisterBox take effect
        // on the next load.
        var registerId = SelectedRegisterId();
        if (await GridReadBinding.LoadAsync(
            WorkSessionsGrid,
            async (query, ct) => (await _cashApi.GetSessionsPageAsync(registerId, null, null, null, true, query, ct)).Select(x => new CashSessionRowView(x)),
            (count, more) =>
            {
                StatusText.Text = GridReadBinding.CountText(count, more);
                if (count > 0 && WorkSessionsGrid.SelectedItem is null)
                {
                    WorkSessionsGrid.SelectedIndex = 0;
                }
            },
            ex => ShowGridFailure(ex)))
        {
            // When GridReadBinding reports that it has taken over the grid, the method stops here;
            // otherwise it falls back to a single fetch below.
            return;
        }

        // The fallback fetches up to 300 sessions with no status filter and keeps only open and
        // pending_close ones on the client.
        var rows = (await _cashApi.GetSessionsAsync(SelectedRegisterId(), null, null, null, null, 300))
            .Where(x => x.Status is "open" or "pending_close")
            .Select(x => new CashSessionRowView(x))
            .ToArray();
        WorkSessionsGrid.ItemsSource = rows;
        StatusText.Text = string.Format(CultureInfo.CurrentCulture, Text("Treasury.WorkSessionCount"), rows.Length);
        if (rows.Length > 0 && WorkSessionsGrid.SelectedItem is null)
        {
            WorkSessionsGrid.SelectedIndex = 0;
        }
    }

    private async Task LoadHistoryAsync()
    {
        // The history covers closed sessions whose period runs from the start of the From day to
        // the end of the To day.
        var (from, to) = ReadPeriod(HistoryFromDatePicker, HistoryToDatePicker);
        var registerId = SelectedRegisterId();
        if (await GridReadBinding.LoadAsync(
            HistorySessionsGrid,
            async (query, ct) => (await _cashApi.GetSessionsPageAsync(registerId, "closed", from, to, false, query, ct)).Select(x => new CashSessionRowView(x)),
            (count, _) =>
            {
                if (count > 0 && HistorySessionsGrid.SelectedItem is null)
                {
                    HistorySessionsGrid.SelectedIndex = 0;
                }
            },
            ShowGridFailure))
        {
            return;
        }

        // The fallback fetches up to 500 closed sessions; unlike the work grid, it sets no status
        // text.
        var rows = (await _cashApi.GetSessionsAsync(SelectedRegisterId(), null, "closed", from, to, 500))
            .Select(x => new CashSessionRowView(x))
            .ToArray();
        HistorySessionsGrid.ItemsSource = rows;
        if (rows.Length > 0 && HistorySessionsGrid.SelectedItem is null)
        {
            HistorySessionsGrid.SelectedIndex = 0;
        }
    }

    private async Task LoadReportAsync()
    {
        // Marks the report stale before trying, so that if the grid is hidden or a pass is already
        // running, the reload still happens later.
        _reportDirty = true;
        await LoadVisibleReportAsync();
    }

    private async Task LoadVisibleReportAsync()
    {
        if (_reportLoading || !ReportBalancesGrid.IsVisible)
        {
            return;
        }

        _reportLoading = true;
        try
        {
            // The loop repeats while new reload requests arrive during an await, and it stops if
            // the grid is hidden part way through.
            while (_reportDirty && ReportBalancesGrid.IsVisible)
            {
                // The flag is cleared before fetching so that a request arriving during the fetch
                // sets it again and causes one more pass.
                _reportDirty = false;
                var ct = GridLifetime.ReadToken(this);
                ct.ThrowIfCancellationRequested();
                var (from, to) = ReadPeriod(ReportFromDatePicker, ReportToDatePicker);
                // native is true when the paged binding has taken over the balances grid. The
                // report call below then asks for balances only when native is false, and only in
                // that case fills the grid from the report.
                var native = await GridReadBinding.LoadAsync(
                    ReportBalancesGrid,
                    async (query, token) => (await _cashApi.GetTreasuryBalancesPageAsync(query, token)).Select(x => new TreasuryAccountBalanceView(x)),
                    null,
                    ShowGridFailure);
                var report = await _cashApi.GetTreasuryReportAsync(from, to, !native, ct);
                ct.ThrowIfCancellationRequested();
                ReportMetricsControl.ItemsSource = report.Metrics.Select(x => new TreasuryReportMetricView(x)).ToArray();
                if (!native)
                {
                    ReportBalancesGrid.ItemsSource = report.Balances.Select(x => new TreasuryAccountBalanceView(x)).ToArray();
                }
            }
        }
        catch
        {
            // On any failure the report is marked stale again, so the next refresh or visibility
            // change retries it.
            _reportDirty = true;
            throw;
        }
        finally
        {
            _reportLoading = false;
        }
    }

    /// <summary>
    /// One handler serves both session grids and picks the matching entries grid from the sender.
    /// </summary>
    private async void SessionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var entriesGrid = ReferenceEquals(sender, WorkSessionsGrid) ? WorkEntriesGrid : HistoryEntriesGrid;
        if (sender is not DataGrid grid || grid.SelectedItem is not CashSessionRowView row)
        {
            // With no session selected, the entries grid is emptied instead of showing the
            // previous session's entries.
            entriesGrid.ItemsSource = Array.Empty<CashJournalEntryRowView>();
            return;
        }

        try
        {
            var read = _cashApi.CreateEntriesRead(row.SessionId);
            if (await GridReadBinding.LoadAsync(
                entriesGrid,
                async (query, ct) => (await read(query, ct)).Select(x => new CashJournalEntryRowView(x)),
                null,
                ShowGridFailure))
            {
                return;
            }

            var entries = await _cashApi.GetEntriesAsync(row.SessionId, 300);
            // The selection may have changed while entries were being fetched. This check drops
            // results for a session that is no longer selected.
            if (ReferenceEquals(grid.SelectedItem, row))
            {
                entriesGrid.ItemsSource = entries.Select(x => new CashJournalEntryRowView(x)).ToArray();
            }
        }
        catch (CashApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Cash.LoadFailed"));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ShowGridFailure(Exception ex)
        => FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.FromException(ex, "Cash.LoadFailed"));

    private async void AssignedUsersPrevious_Click(object sender, RoutedEventArgs e)
        => await MoveAssignedUsersAsync(-1);

    private async void AssignedUsersNext_Click(object sender, RoutedEventArgs e)
        => await MoveAssignedUsersAsync(1);

    private async Task MoveAssignedUsersAsync(int direction)
    {
        try
        {
            await LoadAssignedUsersAsync(direction);
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.LoadFailed"));
        }
    }

    /// <summary>
    /// direction 0 reloads the current page, and -1 or 1 move back or forward one page.
    /// </summary>
    private async Task LoadAssignedUsersAsync(int direction = 0)
    {
        // The load is started before the controls are refreshed, so the buttons and box reflect
        // the navigator's busy state while the request runs.
        var load = _assignedUserPages.LoadAsync(direction);
        UpdateAssignedUserControls();
        try
        {
            // When the navigator reports no new page, the box keeps its current items and
            // selection.
            if (!await load)
            {
                return;
            }

            var selected = AssignedUserBox.SelectedItem as TreasuryUserOption;
            var users = _assignedUserPages.Page.Items
                .Where(u => u.IsActive)
                .Select(u => new TreasuryUserOption(u))
                .ToList();
            // The prior selection survives paging. If the user is active on the new page, that
            // option is reselected. If the user is absent from the page, the old option is
            // inserted at the top. If the user is on the page but inactive, current is null and
            // the selection is cleared.
            var current = selected is null ? null : users.FirstOrDefault(u => u.Id == selected.Id);
            if (selected is not null && current is null && _assignedUserPages.Page.Items.FirstOrDefault(u => u.Id == selected.Id) is null)
            {
                users.Insert(0, selected);
                current = selected;
            }

            AssignedUserBox.ItemsSource = users;
            AssignedUserBox.SelectedItem = current;
            // The first user is auto-selected only on the initial load, never after paging.
            if (selected is null && direction == 0 && users.Count > 0)
            {
                AssignedUserBox.SelectedIndex = 0;
            }
        }
        finally
        {
            // Runs even when the load throws, so the buttons are not left in the busy state.
            UpdateAssignedUserControls();
        }
    }

    private void UpdateAssignedUserControls()
    {
        AssignedUsersPrevious.IsEnabled = _assignedUserPages.CanPrevious;
        AssignedUsersNext.IsEnabled = _assignedUserPages.CanNext;
        AssignedUserBox.IsEnabled = !_assignedUserPages.IsBusy;
        AssignedUsersPageText.Text = string.Format(Text("Users.Page"), _assignedUserPages.PageNumber);
    }

    private async void OpenSession_Click(object sender, RoutedEventArgs e)
    {
        var registerId = SelectedRegisterId();
        var userId = SelectedUserId();
        // Both a register and an assigned user must be chosen before a session can be opened.
        if (registerId is null || userId is null)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Treasury.RegisterAndUserRequired"));
            return;
        }

        // An opening amount of zero is accepted; negative or unparseable amounts are rejected.
        if (!TryReadAmount(out var openingAmount, allowZero: true) || !TryReadOperationDateTime(out var openedAt))
        {
            return;
        }

        await RunCommandAsync(async () =>
        {
            await _cashApi.OpenSessionAsync(new OpenCashSessionRequest(
                openingAmount,
                null,
                registerId.Value,
                userId.Value,
                OpenedAt: openedAt));
            // History is not reloaded here because a newly opened session is not closed.
            await LoadWorkSessionsAsync();
            await LoadReportAsync();
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Cash.SessionOpened"));
        }, "Cash.OpenFailed");
    }

    private async void CloseSession_Click(object sender, RoutedEventArgs e)
    {
        if (WorkSessionsGrid.SelectedItem is not CashSessionRowView row)
        {
            return;
        }

        // A session pending close is approved without reading the amount or time inputs. An open
        // session is closed with the counted amount and time. Any other status does nothing.
        if (row.Status == "pending_close")
        {
            await RunCommandAsync(async () =>
            {
                await _cashApi.ApproveCloseAsync(row.SessionId);
                await ReloadAfterSessionMutationAsync();
                FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Cash.SessionClosed"));
            }, "Cash.CloseFailed");
            return;
        }

        if (row.Status != "open" || !TryReadAmount(out var countedAmount, allowZero: true) || !TryReadOperationDateTime(out var countedAt))
        {
            return;
        }

        await RunCommandAsync(async () =>
        {
            await _cashApi.CloseSessionAsync(row.SessionId, new CloseCashSessionRequest(countedAmount, null, countedAt));
            await ReloadAfterSessionMutationAsync();
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Cash.SessionClosed"));
        }, "Cash.CloseFailed");
    }

    private async void CollectToSafe_Click(object sender, RoutedEventArgs e)
    {
        // Only open sessions can be collected to the safe, and the amount must be greater than
        // zero.
        if (WorkSessionsGrid.SelectedItem is not CashSessionRowView row || row.Status != "open")
        {
            return;
        }

        if (!TryReadAmount(out var amount, allowZero: false) || !TryReadOperationDateTime(out var collectedAt))
        {
            return;
        }

        await RunCommandAsync(async () =>
        {
            await _cashApi.CollectToSafeAsync(row.SessionId, new CollectCashSessionRequest(amount, null, collectedAt));
            await ReloadAfterSessionMutationAsync();
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Cash.TransferCreated"));
        }, "Cash.CloseFailed");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private async void RefreshHistory_Click(object sender, RoutedEventArgs e) => await RunCommandAsync(LoadHistoryAsync, "Cash.LoadFailed");
    private async void RefreshReport_Click(object sender, RoutedEventArgs e) => await RunCommandAsync(LoadReportAsync, "Cash.LoadFailed");

    /// <summary>
    /// After closing or collecting, the session can change status or move from the work grid to the
    /// history, so all three areas reload.
    /// </summary>
    private async Task ReloadAfterSessionMutationAsync()
    {
        await LoadWorkSessionsAsync();
        await LoadHistoryAsync();
        await LoadReportAsync();
    }

    /// <summary>
    /// Cancellation is ignored silently. API errors are shown through their code, with fallbackKey
    /// as the default, and any other error shows the text for fallbackKey.
    /// </summary>
    private async Task RunCommandAsync(Func<Task> command, string fallbackKey)
    {
        try
        {
            await command();
        }
        catch (OperationCanceledException)
        {
        }
        catch (CashApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, fallbackKey));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text(fallbackKey));
        }
    }

    private bool TryReadAmount(out decimal amount, bool allowZero)
    {
        // The parser rejects negative values. allowZero decides whether 0 is accepted: 0 passes
        // for opening and closing but fails for collecting.
        if (!UiNumberParser.TryReadNonNegativeDecimal(AmountBox.Text, out amount) || (!allowZero && amount <= 0m))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Cash.InvalidAmount"));
            return false;
        }

        return true;
    }

    private bool TryReadOperationDateTime(out DateTimeOffset value)
    {
        // Assigned up front so the out value is defined even when parsing fails.
        value = DateTimeOffset.Now;
        var day = OperationDatePicker.SelectedDate ?? DateTime.Today;
        if (!TimeSpan.TryParse(OperationTimeBox.Text, CultureInfo.CurrentCulture, out var time))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Treasury.InvalidTime"));
            return false;
        }

        // The offset is the machine's current offset, not the one in force on the chosen day. For
        // example, "09:30" gives 09:30 on the picked date at today's offset.
        value = new DateTimeOffset(day.Date.Add(time), DateTimeOffset.Now.Offset);
        return true;
    }

    private static (DateTimeOffset From, DateTimeOffset To) ReadPeriod(DatePicker fromPicker, DatePicker toPicker)
    {
        var from = fromPicker.SelectedDate ?? DateTime.Today;
        // The end is exclusive: one day after the To date, or after From when To is empty. Picking
        // the same day for both gives the span from that day's midnight to the next midnight.
        var to = (toPicker.SelectedDate ?? from).AddDays(1);
        // Each bound uses the local offset for its own date, so a range that crosses a
        // daylight-saving change keeps the correct local midnight at both ends.
        return (
            new DateTimeOffset(from.Date, TimeZoneInfo.Local.GetUtcOffset(from.Date)),
            new DateTimeOffset(to.Date, TimeZoneInfo.Local.GetUtcOffset(to.Date)));
    }

    private long? SelectedRegisterId()
        => RegisterBox.SelectedItem is TreasuryAccountOption option ? option.Id : null;

    private long? SelectedUserId()
        => AssignedUserBox.SelectedItem is TreasuryUserOption option ? option.Id : null;

    /// <summary>
    /// Looks up a localized string in the application resources and falls back to the key itself
    /// when no string resource is found.
    /// </summary>
    private static string Text(string key)
        => Application.Current.TryFindResource(key) as string ?? key;
}
