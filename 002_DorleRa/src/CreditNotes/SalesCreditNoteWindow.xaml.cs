/*
 * Builds a sales credit note against one source document and posts it through a recovery session
 * that keeps the request across failed or interrupted posts. On load, LoadSourceAsync opens the
 * session and, if a pending request is stored, restores and locks the form before fetching the
 * source lines. SaveButton_Click turns the grid into a request, stores it in _pendingRequest and
 * hands it to PostPendingAsync, which runs the request through the session. Once a request exists,
 * Save re-posts that same request instead of reading the grid again. The flags _busy,
 * _pendingRequest, _recoveryBlocked and _canResume decide which controls are enabled and whether
 * the window may close.
 */
using GarviLio.Pro.Core.CreditNotes;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids; using DorleRa.Shared.Layout; using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;

namespace DorleRa.CreditNotes;

public partial class SalesCreditNoteWindow : Window
{
    private readonly CreditNotesApiClient _api;
    private readonly long _sourceDocumentId;
    /// <summary>
    /// Generated once per window instance, so every request this window builds carries the same id,
    /// including retries after a failure.
    /// </summary>
    private readonly string _clientRequestId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Non-null means a request has been built or restored; Save then re-posts it unchanged and the
    /// editor stays locked.
    /// </summary>
    private SalesCreditNoteCreateRequest? _pendingRequest;
    private readonly CreditNoteRecoveryStore _recoveryStore;
    private CreditNoteRecoverySession<SalesCreditNoteCreateRequest>? _recovery;
    /// <summary>
    /// Only ever set to true, so after a storage failure Save and Resume stay disabled for the rest
    /// of the window's life.
    /// </summary>
    private bool _recoveryBlocked;
    private bool _canResume;
    /// <summary>
    /// These three values are taken from the source only when no pending request was restored, so a
    /// restored request keeps its own values.
    /// </summary>
    private long? _recoveryDatabaseGeneration;
    private string? _recoverySourceIdentity;
    private string? _recoveryHistoryBaseline;
    private readonly ObservableCollection<SalesCreditNoteLineView> _lines = [];
    private bool _busy;
    private bool _edited;
    /// <summary>
    /// Edits count only after loading finishes, so filling the controls from the source or a
    /// restored request does not mark the form as changed.
    /// </summary>
    private bool _sourceLoaded;
    public SalesCreditNotePostResult? PostedCreditNote { get; private set; }

    public SalesCreditNoteWindow(
        CreditNotesApiClient api,
        long sourceDocumentId,
        CreditNoteRecoveryStore? recoveryStore = null)
    {
        InitializeComponent(); DorleRa.Shared.Windowing.WindowPlacementStore.Track(this, nameof(SalesCreditNoteWindow));
        _api = api;
        _sourceDocumentId = sourceDocumentId;
        _recoveryStore = recoveryStore ?? new CreditNoteRecoveryStore(null);
        Closed += (_, _) => _recovery?.Dispose();
        LinesGrid.ItemsSource = _lines;
        DocumentDatePicker.SelectedDate = DateTime.Today;
        Loaded += SalesCreditNoteWindow_Loaded;
        ReasonBox.TextChanged += (_, _) => { if (_sourceLoaded) _edited = true; };
        DocumentDatePicker.SelectedDateChanged += (_, _) => { if (_sourceLoaded) _edited = true; };
        // While a post is running the close is cancelled, unless a credit note has already been
        // posted; otherwise a warning is shown only if there are edits or an unsent request.
        Closing += (_, e) =>
        {
            if (_busy && PostedCreditNote is null) { e.Cancel = true; return; }
            UnsavedChangesGuard.ConfirmWindowClose(this, e,
                PostedCreditNote is null && (_edited || _pendingRequest is not null));
        };
    }

    private async void SalesCreditNoteWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadSourceAsync();
    }

    private async Task LoadSourceAsync()
    {
        _busy = true;
        try
        {
            if (_recovery is null)
            {
                // A null RecoveryScope is passed as an empty string.
                _recovery = await CreditNoteRecoverySession<SalesCreditNoteCreateRequest>
                    .OpenAsync(_recoveryStore, _api.RecoveryScope ?? "",
                        "sales", _sourceDocumentId);
                _pendingRequest = _recovery.Pending;
                if (_pendingRequest is not null)
                {
                    // A restored request for another source document, or one without a client id,
                    // is treated like a storage failure, so the window ends up blocked.
                    if (_pendingRequest.SourceDocumentId != _sourceDocumentId
                        || string.IsNullOrWhiteSpace(_pendingRequest.ClientRequestId))
                        throw new CreditNoteRecoveryStorageException(new InvalidDataException());
                    ReasonBox.Text = _pendingRequest.Reason;
                    DocumentDatePicker.SelectedDate = _pendingRequest.DocumentDate?.LocalDateTime.Date;
                    // Set after the restored reason and date are written, so those assignments do
                    // not mark the form as edited.
                    _sourceLoaded = true;
                    SaveButton.Content = Text("CreditNotes.Recover");
                    SetEditorEnabled(false);
                }
            }
            var source = await _api.GetSalesSourceAsync(_sourceDocumentId);
            if (_pendingRequest is null)
            {
                _recoveryDatabaseGeneration = source.RecoveryDatabaseGeneration;
                _recoverySourceIdentity = source.RecoverySourceIdentity;
                _recoveryHistoryBaseline = source.RecoveryHistoryBaseline;
            }
            var customer = source.CustomerId is null ? Text("SalesDocuments.WalkInCustomer") : source.CustomerName;
            SubtitleText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Text("CreditNotes.SourceSubtitle"), source.OfficialNumber, customer);
            _lines.Clear();
            // Lines with nothing left to return are still shown when the restored request uses
            // them; for example, a line with 0 remaining that the request returns 2 of stays
            // visible.
            foreach (
                var line in source.Lines.Where(x => x.RemainingQuantity > 0 || _pendingRequest?.Lines.Any(p => p.SourceSalesOrderLineId == x.SalesOrderLineId) == true))
            {
                var row = new SalesCreditNoteLineView(line, _pendingRequest is not null);

                // Restores the pending quantity and serials before the change handler is attached,
                // so the restore does not count as an edit.
                var pending = _pendingRequest?.Lines.FirstOrDefault(x => x.SourceSalesOrderLineId == line.SalesOrderLineId); if (pending is not null) row.RestorePending(pending.Quantity, pending.SerialUnitIds);
                row.PropertyChanged += (_, _) =>
                {
                    if (_sourceLoaded)
                        _edited = true;
                }
                ;
                _lines.Add(row);
            }
            _sourceLoaded = true;
            // A restored request can be re-posted even when no returnable lines are left.
            SaveButton.IsEnabled = _pendingRequest is not null || _lines.Count > 0;
            if (_lines.Count > 0)
                LinesGrid.SelectedIndex = 0;
            if (_pendingRequest is not null)
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.RecoveryPending"));
            else if (_lines.Count == 0)
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.NoReturnableLines"));
            else
                FeedbackHost.Clear(Feedback);
        }
        catch (CreditNoteRecoveryStorageException)
        {
            // The session could not be read or validated, so all editing and saving is turned off.
            _recoveryBlocked = true;
            SaveButton.IsEnabled = false;
            SetEditorEnabled(false);
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage("credit_note_recovery_storage_failed", "Feedback.UnknownError"));
        }
        catch (CreditNotesApiException ex)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(ex.Code, "CreditNotes.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.LoadFailed"));
        }
        finally
        { _busy = false;
            // Re-enables Save for a restored request even if fetching the source failed, so the
            // stored request can still be re-posted.
            if (!_recoveryBlocked && _pendingRequest is not null) SaveButton.IsEnabled = true; }
    }

    private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The serial grid lists serials only for a selected serial-tracked line; otherwise it is
        // bound to an empty array.
        SerialsGrid.ItemsSource = LinesGrid.SelectedItem is SalesCreditNoteLineView line && line.IsSerialTracked
            ? line.Serials : (IEnumerable<SalesCreditNoteSerialView>)Array.Empty<SalesCreditNoteSerialView>();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_sourceLoaded || _recoveryBlocked)
            return;
        // Re-posts the existing request as it is; the grid and reason are not read again.
        if (_pendingRequest is not null) { await PostPendingAsync(); return; }
        // Commits any cell and row edits in both grids first; if a commit fails, nothing is built.
        if (!GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell) || !GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row)
            || !GridEditing.Commit(SerialsGrid, DataGridEditingUnit.Cell) || !GridEditing.Commit(SerialsGrid, DataGridEditingUnit.Row))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.InvalidQuantity"));
            return;
        }
        var reason = ReasonBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.ReasonRequired"));
            ReasonBox.Focus();
            return;
        }
        var lines = new List<SalesCreditNoteLineRequest>();
        foreach (var line in _lines)
        {
            if (line.IsSerialTracked)
            {
                // For serial-tracked lines the quantity is the number of ticked serials; ticking 3
                // serials sends quantity 3 with those 3 ids.
                var ids = line.Serials.Where(x => x.IsSelected).Select(x => x.SerialUnitId).ToArray();
                if (ids.Length > 0)
                    lines.Add(
                        new SalesCreditNoteLineRequest(
                            line.SalesOrderLineId,
                            ids.Length,
                            ids));
                continue;
            }
            // Lines with a zero or negative quantity are skipped, while a quantity above the
            // remaining amount stops the whole save and selects the offending line.
            if (line.ReturnQuantity <= 0)
                continue;
            if (line.ReturnQuantity > line.RemainingQuantity)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.QuantityTooHigh"));
                LinesGrid.SelectedItem = line;
                LinesGrid.ScrollIntoView(line);
                return;
            }
            lines.Add(new SalesCreditNoteLineRequest(line.SalesOrderLineId, line.ReturnQuantity, null));
        }
        if (lines.Count == 0)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.LinesRequired"));
            return;
        }
        // Stored before posting, so a failed post leaves this request to be re-posted. The
        // selected date is converted at the local offset; with no date, the current time is used.
        _pendingRequest = new SalesCreditNoteCreateRequest(
            _sourceDocumentId,
            DocumentDatePicker.SelectedDate.HasValue ? new DateTimeOffset(DocumentDatePicker.SelectedDate.Value) : DateTimeOffset.Now,
            reason,
            lines,
            _clientRequestId,
            _recoveryDatabaseGeneration,
            _recoverySourceIdentity,
            _recoveryHistoryBaseline);
        await PostPendingAsync();
    }

    /// <summary>
    /// Resume is shown only while a resume is allowed and recovery is not blocked, and it is
    /// clickable only when no post is running.
    /// </summary>
    private void UpdateResumeButton() { ResumeButton.Visibility = _canResume && !_recoveryBlocked ? Visibility.Visible : Visibility.Collapsed; ResumeButton.IsEnabled = !_busy && _canResume && !_recoveryBlocked; }

    /// <summary>
    /// Runs only with a pending request and after the user confirms the warning dialog.
    /// </summary>
    private async void ResumeButton_Click(object sender, RoutedEventArgs e) { if (_busy || !_canResume || _recoveryBlocked || _pendingRequest is null) return; if (!AppDialog.ConfirmWarning(this, Text("CreditNotes.ResumeConfirm"), Text("CreditNotes.ResumeTitle"))) return; await PostPendingAsync(true); }

    private async Task PostPendingAsync(bool resume = false)
    {
        // Flags and controls are changed before the first await, so a second click during the post
        // is ignored.
        _busy = true; _canResume = false; UpdateResumeButton();
        SetEditorEnabled(false);
        SaveButton.IsEnabled = false;
        try
        {
            // Resume sends the stored request to ResumeSalesAsync; otherwise the session gets both
            // the post and the recover calls.
            var response = resume
                ? await _recovery!.ResumeAsync(_pendingRequest!, true, _api.ResumeSalesAsync)
                : await _recovery!.ExecuteAsync(
                    _pendingRequest!, _api.PostSalesAsync, _api.RecoverSalesAsync);
            // PostedCreditNote is set before Close, so the Closing handler neither cancels nor
            // prompts even though _busy is still true.
            PostedCreditNote = response; _edited = false; DialogResult = true; Close();
        }
        catch (CreditNotesApiException ex)
        {
            // Re-reads the request the session still holds, which decides below whether the editor
            // unlocks.
            _pendingRequest = _recovery!.Pending;
            // Resume is offered only for a known outcome with code
            // credit_note_recovery_not_confirmed, a database generation above 0 and a non-blank
            // source identity.
            _canResume = !ex.OutcomeUnknown && ex.Code == "credit_note_recovery_not_confirmed" && _pendingRequest?.RecoveryDatabaseGeneration > 0 && !string.IsNullOrWhiteSpace(_pendingRequest.RecoverySourceIdentity);
            // When the outcome is unknown, the user is asked to retry rather than shown the error
            // code's message.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ex.OutcomeUnknown ? Text("CreditNotes.RetryPending") : ApiErrorMapper.ToMessage(ex.Code, "CreditNotes.PostFailed"));
        }
        catch (CreditNoteRecoveryStorageException)
        {
            _recoveryBlocked = true;
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage("credit_note_recovery_storage_failed",
                    "Feedback.UnknownError"));
        }
        catch { FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.RetryPending")); }
        finally
        {
            _busy = false;
            // The editor unlocks only when recovery is not blocked and no request is held, so a
            // kept request cannot be edited.
            SetEditorEnabled(!_recoveryBlocked && _pendingRequest is null);
            // Save stays enabled after a failure, so the held request can be re-posted.
            SaveButton.IsEnabled = !_recoveryBlocked;
            UpdateResumeButton(); }
    }

    private void SetEditorEnabled(bool enabled)
    {
        LinesGrid.IsEnabled = enabled;
        SerialsGrid.IsEnabled = enabled;
        ReasonBox.IsReadOnly = !enabled;
        DocumentDatePicker.IsEnabled = enabled;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string Text(string key)
    {
        // A missing or non-string resource falls back to showing the key itself.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
}
