/*
 * A WPF panel for inventory count sessions. It lists the sessions, shows the selected session's
 * counted lines and scanned serials, and saves quantity edits made inline in the grid. It also
 * records serial scans and moves a session through submit, validate and cancel. Every service call
 * goes through RunAsync, whose _busy flag blocks overlapping calls and makes selection changes
 * made by the code itself be ignored. Navigation, scanning and session actions first settle any
 * open quantity edit through FinishEditAsync or PrepareSessionChangeAsync. Paging uses either grid
 * read binding or a stack of row-id cursors per list.
 */
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Inventory;
using GarviLio.Pro.Core.Lists;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorleRa.Inventory;

public partial class InventoryCountView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Fills the detail panel for a session. Each grid first tries grid read binding. Only for a
    /// grid where that returns false does a fresh session read at the current cursors supply the
    /// rows.
    /// </summary>
    private async Task BindDetailAsync(CountSessionDetail detail)
    {
        RenderDetailMetadata(detail);
        var id = detail.Id;
        var lines = await Shared.Grids.GridReadBinding.LoadAsync(LinesGrid,
            async (query, ct) => (await _api.GetCountLinesPageAsync(id, query, ct))
                .Select(x => new CountLineRowView(x)),
            (count, more) => LinesPageText.Text = Shared.Grids.GridReadBinding.CountText(count, more),
            ShowCountReadFailure,
            canChangeCriteria: CanChangeCountCriteria);
        var serials = await BindSerialReadsAsync(id);
        // The seed read takes both cursors, but it only replaces the grids that did not bind. It
        // also refreshes the page texts and the Next/Previous state.
        if (!lines || !serials)
        {
            var seed = await _api.GetCountSessionAsync(id, _lineCursors[^1], _serialCursors[^1], true);
            if (!lines)
                LinesGrid.ItemsSource = seed.Lines.Select(x => new CountLineRowView(x)).ToArray();
            if (!serials)
                SerialsGrid.ItemsSource = seed.Serials.Select(x => new CountSerialRowView(x)).ToArray();
            UpdatePages(seed);
        }
        // The manual paging buttons are shown only when the lines grid pages itself through the
        // cursor stack.
        LinesPrevious.Visibility = LinesNext.Visibility = lines ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Binds the serials grid through grid read binding and toggles the serial paging buttons to
    /// match. It returns whether the binding took over the grid.
    /// </summary>
    private async Task<bool> BindSerialReadsAsync(long id)
    {
        var serials = await Shared.Grids.GridReadBinding.LoadAsync(SerialsGrid,
            async (query, ct) => (await _api.GetCountSerialsPageAsync(id, query, ct))
                .Select(x => new CountSerialRowView(x)),
            (count, more) => SerialsPageText.Text = Shared.Grids.GridReadBinding.CountText(count, more),
            ShowCountReadFailure,
            canChangeCriteria: CanChangeCountCriteria);
        SerialsPrevious.Visibility = SerialsNext.Visibility = serials ? Visibility.Collapsed : Visibility.Visible;
        return serials;
    }

    /// <summary>
    /// Gate passed to grid read binding before a read criterion changes. It refuses while a call or
    /// a quantity save is running.
    /// </summary>
    private bool CanChangeCountCriteria()
    {
        if (_busy || !_pendingSave.IsCompleted)
            return false;
        // Committing an open edit usually starts a save and leaves the edit open, so _editing
        // stays true and the change is still refused below.
        if (_editing && !Shared.Grids.GridEditing.Commit(LinesGrid))
            return false;
        // Last, pending scan text needs the user's consent to be thrown away.
        return !_editing && ConfirmPendingScanDiscard();
    }

    /// <summary>
    /// Empty or whitespace scan text needs no prompt. If the user confirms, the text is cleared, so
    /// HasUnsavedChanges no longer reports it.
    /// </summary>
    private bool ConfirmPendingScanDiscard()
    {
        if (string.IsNullOrWhiteSpace(ScanBox.Text))
            return true;
        if (!UnsavedChangesGuard.ConfirmDiscard(Window.GetWindow(this)))
            return false;
        ScanBox.Clear();
        return true;
    }

    /// <summary>
    /// Shared error handler for the lines and serials page loaders. It maps the exception, with
    /// Inventory.LoadFailed as the fallback text.
    /// </summary>
    private void ShowCountReadFailure(Exception ex)
    {
        FeedbackHost.Show(Feedback, AppMessageKind.Error,
            ApiErrorMapper.FromException(ex, "Inventory.LoadFailed"));
    }

    private readonly InventoryApiClient _api;
    /// <summary>
    /// Set by RenderDetailMetadata. Edits and scans check these to act only on a loaded session
    /// whose status is "counting".
    /// </summary>
    private long? _currentSessionId;
    /// <summary>
    /// True while RunAsync runs an action, and also while the code itself reselects a session, so
    /// SessionsGrid_SelectionChanged skips those changes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when a quantity cell edit begins. It is cleared only after a successful save commit or
    /// after a cancel that has no save pending.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Lets EndCountEdit accept the commits that SaveEditAsync makes after the server has stored
    /// the value.
    /// </summary>
    private bool _committingSavedEdit;
    /// <summary>
    /// The save of the open quantity edit. It starts completed with true so that FinishEditAsync
    /// passes when nothing was edited, and a false result marks a failed save.
    /// </summary>
    private Task<bool> _pendingSave = Task.FromResult(true);
    private string _currentStatus = "";
    // Paging state: each list keeps the cursors of the pages shown so far (first is 0),
    // so Previous reloads a page instead of keeping every loaded row in memory.
    private readonly List<long> _lineCursors = [0];
    private readonly List<long> _serialCursors = [0];
    /// <summary>
    /// Copied from the last session detail. Each one enables its list's Next button.
    /// </summary>
    private bool _hasMoreLines;
    private bool _hasMoreSerials;

    /// <summary>
    /// True while a quantity edit is open or still saving, or scan text is waiting in the scan box.
    /// </summary>
    public bool HasUnsavedChanges =>
        _editing || !_pendingSave.IsCompleted || !string.IsNullOrWhiteSpace(ScanBox.Text);

    /// <summary>
    /// Savepoint before another count session can replace the detail panel. Commits an
    /// open quantity edit first, waits for its save, then applies the scan-text discard guard.
    /// </summary>
    private async Task<bool> PrepareSessionChangeAsync()
    {
        // FinishEditAsync waits for any running save, so _busy is checked only after that wait.
        if (!await FinishEditAsync() || _busy)
            return false;
        return ConfirmPendingScanDiscard();
    }

    private void ResetPages()
    {
        // Back to page 1 of both lists. Each stack keeps its leading 0 cursor.
        _lineCursors.Clear();
        _lineCursors.Add(0);
        _serialCursors.Clear();
        _serialCursors.Add(0);
    }

    /// <summary>
    /// Shows the current page number of each list with the list total from the session summary.
    /// </summary>
    private void UpdatePages(CountSessionDetail detail)
    {
        _hasMoreLines = detail.HasMoreLines;
        _hasMoreSerials = detail.HasMoreSerials;
        // The page number is the cursor count. For example, cursors [0, 50] show page 2 against
        // LinesTotal.
        LinesPageText.Text = string.Format(CultureInfo.CurrentCulture, Text("InventoryCount.PageFormat"),
            _lineCursors.Count, detail.Summary.LinesTotal);
        SerialsPageText.Text = string.Format(CultureInfo.CurrentCulture, Text("InventoryCount.PageFormat"),
            _serialCursors.Count, detail.Summary.SerialsTotal);
        UpdatePagingButtons();
    }

    private void UpdatePagingButtons()
    {
        // Previous needs a page behind the current one, which means more than one cursor. Next
        // relies on the server's more flag.
        LinesPrevious.IsEnabled = !_busy && _lineCursors.Count > 1;
        LinesNext.IsEnabled = !_busy && _hasMoreLines;
        SerialsPrevious.IsEnabled = !_busy && _serialCursors.Count > 1;
        SerialsNext.IsEnabled = !_busy && _hasMoreSerials;
    }

    private void LinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // The same check is registered with GridEditing in the constructor.
        e.Cancel = !CanBeginCountEdit(e.Row.Item, e.Column);
    }

    /// <summary>
    /// Quantity edit preflight: a busy view or a save still in progress rejects further edits.
    /// </summary>
    private bool CanBeginCountEdit(object? row, DataGridColumn? column)
    {
        // A running call or an unfinished save blocks a new edit. Otherwise the edit is marked
        // open before the grid shows the editor.
        if (_busy || !_pendingSave.IsCompleted)
            return false;
        _editing = true;
        return true;
    }

    private async Task<bool> FinishEditAsync()
    {
        // The cell commit runs EndCountEdit, which normally starts the save and keeps the edit
        // open.
        Shared.Grids.GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell, true);
        // A failed save, or an edit still open (for example an invalid quantity), stops the
        // caller. If nothing was edited, the completed true task passes straight to the row
        // commit.
        if (!await _pendingSave || _editing)
            return false;
        return Shared.Grids.GridEditing.Commit(LinesGrid);
    }

    private async Task<bool> SaveEditAsync(long sessionId, CountLineRowView row, decimal counted,
        TextBox box)
    {
        // Locks the editor text while the value is being saved, so what is shown matches what was
        // sent.
        box.IsReadOnly = true;
        try
        {
            // Yields to the dispatcher so the CellEditEnding handler that started this save
            // finishes before the commits below run.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            return await RunAsync(async () =>
            {
                // Asked again at save time because it decides both the request flag and how the
                // result is applied.
                var native = Shared.Grids.GridReadBinding.IsActive(LinesGrid);
                var detail = await _api.SaveCountLineAsync(
                    sessionId,
                    row.LineId,
                    counted,
                    _lineCursors[^1],
                    _serialCursors[^1],
                    native);
                // The two commits close the cell and row edits that EndCountEdit kept open. The
                // flag makes EndCountEdit accept them instead of starting another save.
                _committingSavedEdit = true;
                try
                {
                    Shared.Grids.GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell, true);
                    Shared.Grids.GridEditing.Commit(LinesGrid);
                    _editing = false;
                }
                finally
                {
                    _committingSavedEdit = false;
                }
                if (native)
                {
                    // Single throws unless the saved line appears exactly once in the response.
                    // RunAsync's catch turns that into the load-failed message and a false result.
                    var saved = detail.Lines.Single(x => x.LineId == row.LineId);
                    row.Apply(saved);
                    // The native grid keeps its own rows; only the saved row and the header change.
                    RenderDetailMetadata(detail);
                }
                else
                {
                    // Without grid read binding, the whole detail is rebound from the response at
                    // the current cursors.
                    BindDetail(detail);
                }
            });
        }
        finally
        {
            box.IsReadOnly = false;
        }
    }

    private async void Page_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!await FinishEditAsync() || _busy || _currentSessionId is null)
            return;
        // For example, LinesNext on page 1 whose last row has LineId 50 requests cursor 50.
        // Previous on cursors [0, 50] requests cursor 0.
        var lines = sender == LinesPrevious || sender == LinesNext;
        var cursors = lines ? _lineCursors : _serialCursors;
        var next = sender == LinesNext || sender == SerialsNext;
        var cursor = next
            ? (lines
                ? (LinesGrid.ItemsSource as IEnumerable<CountLineRowView>)!.Last().LineId
                : (SerialsGrid.ItemsSource as IEnumerable<CountSerialRowView>)!.Last().Id)
            : cursors[^2];
        await RunAsync(async () =>
        {
            // Only the clicked list moves, and the other list stays at its current cursor. The
            // stack is pushed or popped only after the read succeeds, so a failure leaves the page
            // state unchanged.
            var detail = await _api.GetCountSessionAsync(_currentSessionId.Value,
                lines ? cursor : _lineCursors[^1], lines ? _serialCursors[^1] : cursor, true);
            if (next)
                cursors.Add(cursor);
            else
                cursors.RemoveAt(cursors.Count - 1);
            BindDetail(detail);
        });
    }

    public InventoryCountView(GarviLio.Pro.Core.Auth.AuthSession session)
    {
        InitializeComponent();
        // Routes the grid's begin and end edit through the same checks as the XAML event handlers.
        Shared.Grids.GridEditing.Register(LinesGrid, CanBeginCountEdit, EndCountEdit);
        _api = new GarviLio.Pro.Core.Inventory.InventoryApiClient(
            GarviLio.Pro.Core.AppSettings.Load().Api.BaseUrl, session.AccessToken);
        Loaded += async (_, _) => await LoadSessionsAsync();
    }

    private async Task LoadSessionsAsync()
    {
        try
        {
            // When grid read binding takes the sessions grid over, it loads and counts the rows
            // itself, so nothing else is done here.
            if (!await Shared.Grids.GridReadBinding.LoadAsync(SessionsGrid,
                async (query, ct) => (await _api.ListCountSessionsPageAsync(query, ct))
                    .Select(x => new CountSessionRowView(x)),
                (count, more) => StatusText.Text = Shared.Grids.GridReadBinding.CountText(count, more),
                ex => FeedbackHost.Show(Feedback, AppMessageKind.Error,
                    ApiErrorMapper.FromException(ex, "Inventory.LoadFailed")),
                canChangeCriteria: CanChangeCountCriteria))
                return;
            // Fallback: one direct list call, whose row count feeds the status text.
            var sessions = await _api.ListCountSessionsAsync(null, 100);
            var rows = sessions.Select(x => new CountSessionRowView(x)).ToArray();
            SessionsGrid.ItemsSource = rows;
            StatusText.Text = string.Format(CultureInfo.CurrentCulture, Text("InventoryCount.SessionCountFormat"), rows.Length);
            FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException)
        {
        }
        catch (GarviLio.Pro.Core.Inventory.InventoryApiException ex)
        {
            // Errors are shown and not rethrown. When this runs inside a RunAsync action, a failed
            // list reload does not fail that action.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Inventory.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Inventory.LoadFailed"));
        }
    }

    private async void NewSession_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // PrepareSessionChangeAsync already committed any open quantity edit and waited
        // for its save; its result guards replacing the panel with a new session.
        if (!await PrepareSessionChangeAsync())
            return;
        // A missing combo choice falls back to "full" scope and, below, to "approval" validation.
        var scope = ComboValue(ScopeBox) ?? "full";
        var category = string.IsNullOrWhiteSpace(CategoryBox.Text) ? null : CategoryBox.Text.Trim();
        // A category scope needs non-blank category text.
        if (scope == "category" && category is null)
        {
			    FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("InventoryCount.CategoryRequired"));
            return;
        }
        decimal? threshold = null;
        if (!string.IsNullOrWhiteSpace(ThresholdBox.Text))
        {
            // The threshold may be empty, which sends null, but text must parse to a decimal of 0
            // or more.
            if (!TryParseDecimal(ThresholdBox.Text, out var value) || value < 0)
            {
				FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("InventoryCount.InvalidThreshold"));
                return;
            }
            threshold = value;
        }
        var request = new OpenCountSessionRequest(
            scope,
            category,
            null,
            BlindBox.IsChecked == true,
            ComboValue(ValidationBox) ?? "approval",
            threshold, null, null, null);
        await RunAsync(async () =>
        {
            var detail = await _api.OpenCountSessionAsync(request);
            await LoadSessionsAsync();
            // _busy is set inside RunAsync, so this selection does not fire a second detail load.
            SelectSession(detail.Id);
            ResetPages();
            await BindDetailAsync(detail);
	        FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("InventoryCount.SessionCreated"));
        });
    }

    private async void SessionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by the code itself during RunAsync or a reselect are ignored.
        if (_busy)
            return;
        if (SessionsGrid.SelectedItem is not CountSessionRowView row)
            return;
        if (!await PrepareSessionChangeAsync())
        {
            // When the user refuses to discard, the previous session is selected again. _busy
            // keeps this handler from reacting to that change.
            _busy = true;
            try
            {
                if (_currentSessionId is { } current)
                    SelectSession(current);
            }
            finally
            {
                _busy = false;
            }
            return;
        }
        await LoadDetailAsync(row.Id);
    }

    private async Task LoadDetailAsync(long sessionId)
    {
        // If the load fails or is refused while busy, the grid selection goes back to the session
        // still shown in the panel.
        if (!await RunAsync(async () =>
            {
                // A null detail leaves the panel unchanged, but RunAsync still counts the action
                // as successful.
                var detail = await Shared.Grids.GridSelectionRead.ReadAsync(SessionsGrid,
                    ct => _api.GetCountSessionAsync(sessionId, 0, 0, false, ct));
                if (detail is null)
                    return;
                ResetPages();
                await BindDetailAsync(detail);
            }) && _currentSessionId is { } current)
        {
            _busy = true;
            try { SelectSession(current); }
            finally { _busy = false; }
        }
    }

    /// <summary>
    /// Replaces both grids with the rows carried in the response and updates the paging state.
    /// </summary>
    private void BindDetail(CountSessionDetail detail)
    {
        RenderDetailMetadata(detail);
        LinesGrid.ItemsSource = detail.Lines.Select(x => new CountLineRowView(x)).ToArray();
        SerialsGrid.ItemsSource = detail.Serials.Select(x => new CountSerialRowView(x)).ToArray();
        UpdatePages(detail);
    }

    private void RenderDetailMetadata(CountSessionDetail detail)
    {
        // Stores the id and status that later edits, scans and session actions check.
        _currentSessionId = detail.Id;
        _currentStatus = detail.Status;
        DetailHeader.Text = string.Format(CultureInfo.CurrentCulture, Text("InventoryCount.HeaderFormat"),
            detail.Id, StatusDisplay(detail.Status), detail.BlindCount ? Text("InventoryCount.BlindOn") : Text("InventoryCount.BlindOff"));
        var s = detail.Summary;
        SummaryText.Text = string.Format(CultureInfo.CurrentCulture,
            Text("InventoryCount.SummaryFormat"),
			s.LinesCounted, s.LinesTotal, s.LinesWithVariance, s.LinesNeedingRecount,
			s.SerialsScanned, s.SerialsExpected, s.SerialsMissing, s.SerialsAnomalies,
            GarviLio.Pro.Core.Shared.UiDisplayFormat.Amount(s.ShortageValue),
            GarviLio.Pro.Core.Shared.UiDisplayFormat.Amount(s.SurplusValue));
        var counting = detail.Status == "counting";
        var review = detail.Status == "review";
        // Only "counting" allows quantity edits, scans and submit. "review" allows validate.
        // Cancel works in either state, and any other status disables all of them.
        LinesGrid.IsReadOnly = !counting;
        ScanBox.IsEnabled = counting;
        SubmitButton.IsEnabled = counting;
        ValidateButton.IsEnabled = review;
        CancelButton.IsEnabled = counting || review;
    }

    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        e.Cancel = !EndCountEdit(Shared.Grids.GridEditContext.From(e));
    }

    private bool EndCountEdit(Shared.Grids.GridEditContext e)
    {
        // Commits made by SaveEditAsync after a successful save close the editor without another
        // save.
        if (_committingSavedEdit)
            return true;
        if (e.Action != DataGridEditAction.Commit)
        {
            // A cancel is refused while a save is running. Otherwise the edit closes and a failed
            // earlier save stops blocking FinishEditAsync.
            if (!_pendingSave.IsCompleted)
                return false;
            _editing = false;
            _pendingSave = Task.FromResult(true);
            return true;
        }
        // Outside a counting session, a commit is accepted without saving.
        if (_currentSessionId is not { } sessionId || _currentStatus != "counting")
            return true;
        if (e.Row is not CountLineRowView row || e.Editor is not TextBox box)
            return true;
        // A value that is not a decimal, or is negative, shows a warning and keeps the editor open
        // for correction.
        if (!TryParseDecimal(box.Text, out var counted) || counted < 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning,
				Text("InventoryCount.InvalidQuantity"));
            return false;
        }
        // One save at a time. Either way the commit is refused, so the editor stays open until
        // SaveEditAsync commits it.
        if (_pendingSave.IsCompleted)
            _pendingSave = SaveEditAsync(_currentSessionId.Value, row, counted, box);
        return false;
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await ScanAsync();
    }

    private async Task ScanAsync()
    {
        if (!await FinishEditAsync() || _busy)
            return;
        if (_currentSessionId is not { } sessionId || _currentStatus != "counting")
            return;
        // The trimmed box text is sent as the serial. Blank text does nothing.
        var imei = ScanBox.Text.Trim();
        if (imei.Length == 0)
            return;
        await RunAsync(async () =>
        {
            var native = Shared.Grids.GridReadBinding.IsActive(SerialsGrid);
            var detail = await _api.ScanCountSerialAsync(
                sessionId,
                imei,
                _lineCursors[^1],
                _serialCursors[^1],
                native);
            // Cleared and refocused only after a successful scan. A failed scan leaves the text in
            // place for retry, and HasUnsavedChanges keeps reporting it.
            ScanBox.Clear();
            ScanBox.Focus();
            // Here the lines grid is left as it is and only the serial grid reloads its page.
            if (native)
            {
                // The native serial grid reloads its own page after the scan.
                RenderDetailMetadata(detail);
                await BindSerialReadsAsync(detail.Id);
            }
            else
            {
                BindDetail(detail);
            }
        });
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Settles any open edit and pending scan text before the confirmation dialog.
        if (!await PrepareSessionChangeAsync())
            return;
        if (_currentSessionId is not { } sessionId)
            return;
        if (!AppDialog.ConfirmWarning(Window.GetWindow(this),
            Text("InventoryCount.SubmitConfirm"), Text("InventoryCount.Submit")))
            return;
        await RunAsync(async () =>
        {
            // After a state change the lists restart at page 1, and the session list reloads to
            // show the new status.
            var detail = await _api.SubmitCountSessionAsync(_currentSessionId.Value);
            ResetPages();
            await LoadSessionsAsync();
            SelectSession(detail.Id);
            await BindDetailAsync(detail);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("InventoryCount.Submitted"));
        });
    }

    /// <summary>
    /// Same flow as submit, for a session in review.
    /// </summary>
    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        if (!await PrepareSessionChangeAsync())
            return;
        if (_currentSessionId is not { } sessionId)
            return;
        if (!AppDialog.ConfirmWarning(Window.GetWindow(this),
            Text("InventoryCount.ValidateConfirm"), Text("InventoryCount.Validate")))
            return;
        await RunAsync(async () =>
        {
            var detail = await _api.ValidateCountSessionAsync(_currentSessionId.Value);
            ResetPages();
            await LoadSessionsAsync();
            SelectSession(detail.Id);
            await BindDetailAsync(detail);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("InventoryCount.Validated"));
        });
    }

    /// <summary>
    /// Same flow, for a session in counting or review.
    /// </summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!await PrepareSessionChangeAsync())
            return;
        if (_currentSessionId is not { } sessionId)
            return;
        if (!AppDialog.ConfirmWarning(Window.GetWindow(this),
            Text("InventoryCount.CancelConfirm"), Text("InventoryCount.CancelSession")))
            return;
        await RunAsync(async () =>
        {
            var detail = await _api.CancelCountSessionAsync(_currentSessionId.Value);
            ResetPages();
            await LoadSessionsAsync();
            SelectSession(detail.Id);
            await BindDetailAsync(detail);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("InventoryCount.Cancelled"));
        });
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!await FinishEditAsync() || _busy)
            return;
        await RunAsync(async () =>
        {
            await LoadSessionsAsync();
            if (_currentSessionId is not null)
            {
                SelectSession(_currentSessionId.Value);
                // Unlike the session actions, refresh keeps the current page of each list.
                var detail = await _api.GetCountSessionAsync(_currentSessionId.Value, _lineCursors[^1], _serialCursors[^1], false);
                await BindDetailAsync(detail);
            }
        });
    }

    /// <summary>Runs a count service call with busy state and friendly error text.</summary>
    private async Task<bool> RunAsync(Func<Task> action)
    {
        // Re-entry guard: a second call while one runs returns false without running its action.
        if (_busy)
            return false;
        _busy = true;
        // Blocking session selection and scan input during the call keeps the current session and
        // the scan text fixed.
        SessionsGrid.IsEnabled = false;
        ScanBox.IsReadOnly = true;
        UpdatePagingButtons();
        try
        {
            // Stale feedback is cleared first, so success or error messages shown later belong to
            // this call.
            FeedbackHost.Clear(Feedback);
            await action();
            return true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (GarviLio.Pro.Core.Inventory.InventoryApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "Inventory.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Inventory.LoadFailed"));
        }
        finally
        {
            // Runs on success, error and cancellation alike. Paging buttons are refreshed after
            // _busy is cleared, because they depend on it.
            _busy = false;
            SessionsGrid.IsEnabled = true;
            ScanBox.IsReadOnly = false;
            UpdatePagingButtons();
        }
        // Reached only after a caught exception, including cancellation.
        return false;
    }

    /// <summary>
    /// When no row has the id, SelectedItem becomes null and the selection is cleared.
    /// </summary>
    private void SelectSession(long id)
    {
        if (SessionsGrid.ItemsSource is IEnumerable<CountSessionRowView> rows)
            SessionsGrid.SelectedItem = rows.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem. It gives null when nothing is selected, the item
    /// is not a ComboBoxItem, or it has no Tag.
    /// </summary>
    private static string? ComboValue(System.Windows.Controls.Primitives.Selector comboBox) =>
        (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private static bool TryParseDecimal(string text, out decimal value)
    {
        return GarviLio.Pro.Core.Shared.UiNumberParser.TryReadDecimal(text, out value);
    }

    /// <summary>
    /// The four known statuses map to resource texts. Any other status is shown raw.
    /// </summary>
    internal static string StatusDisplay(string status) => status switch
    {
        "counting" => Text("InventoryCount.Status.counting"),
        "review" => Text("InventoryCount.Status.review"),
        "validated" => Text("InventoryCount.Status.validated"),
        "cancelled" => Text("InventoryCount.Status.cancelled"),
        _ => status
    };

    /// <summary>
    /// A resource that is missing, or is not a string, shows the key itself.
    /// </summary>
    private static string Text(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
