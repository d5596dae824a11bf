/*
 * Builds a purchase credit note from one source document and posts it through a recovery session,
 * so that a request whose outcome is unknown can be posted again or resumed. On load,
 * LoadSourceAsync opens the session and restores any stored pending request, locking the editor.
 * It then fetches the source and fills the returnable lines. Save either re-posts that pending
 * request or builds a new one from the grids. PostPendingAsync sends it with ExecuteAsync or
 * ResumeAsync and closes the window on success. The shared flags _busy, _recoveryBlocked,
 * _canResume and _edited decide which buttons work and whether closing is allowed.
 */
using System.Collections.ObjectModel;
using GarviLio.Pro.Core.CreditNotes;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.Windowing;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.CreditNotes
{
    public partial class PurchaseCreditNoteWindow : Window
    {
        private readonly CreditNotesApiClient _api;
        private readonly long _sourceDocumentId;
        /// <summary>
        /// Created once per window, so every request built in this window carries the same client
        /// request id, including one rebuilt after a failed post.
        /// </summary>
        private readonly string _clientRequestId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// When non-null, Save re-posts this request instead of reading the editor, and the editor
        /// stays disabled.
        /// </summary>
        private PurchaseCreditNoteCreateRequest? _pendingRequest;
        private readonly ObservableCollection<PurchaseCreditNoteLineView> _lines = new();
        private readonly CreditNoteRecoveryStore _recoveryStore;
        private CreditNoteRecoverySession<PurchaseCreditNoteCreateRequest>? _recovery;
        /// <summary>
        /// Set when recovery storage fails and never cleared here, so Save, Resume and the editor
        /// stay off for the rest of the window's life.
        /// </summary>
        private bool _recoveryBlocked;
        /// <summary>
        /// True only after a post fails with code credit_note_recovery_not_confirmed and the stored
        /// request has a positive database generation and a source identity.
        /// </summary>
        private bool _canResume;
        private bool _busy, _edited, _sourceLoaded;
        /// <summary>
        /// These three baseline values are copied from the source only when no pending request
        /// exists, then copied into each new request.
        /// </summary>
        private long? _recoveryDatabaseGeneration;
        private string? _recoverySourceIdentity;
        private string? _recoveryHistoryBaseline;
        public PurchaseCreditNotePostResult? PostedCreditNote { get; private set; }

        public PurchaseCreditNoteWindow(CreditNotesApiClient api, long sourceDocumentId,
            CreditNoteRecoveryStore? recoveryStore = null)
        {
            InitializeComponent();
            WindowPlacementStore.Track(this, nameof(PurchaseCreditNoteWindow));
            _api = api;
            _sourceDocumentId = sourceDocumentId;
            _recoveryStore = recoveryStore ?? new CreditNoteRecoveryStore();
            // The recovery session lives as long as the window and is released only once the
            // window has closed.
            Closed += (_, _) => _recovery?.Dispose();
            LinesGrid.ItemsSource = _lines;
            DocumentDatePicker.SelectedDate = DateTime.Today;
            Loaded += PurchaseCreditNoteWindow_Loaded;
            // Edits count only after the source has loaded, so filling the controls during load
            // does not mark the form as changed.
            ReasonBox.TextChanged += (_, _) => { if (_sourceLoaded) _edited = true; };
            DocumentDatePicker.SelectedDateChanged += (_, _) => { if (_sourceLoaded) _edited = true; };
            Closing += (_, e) =>
            {
                // Closing is refused while a load or post is running and nothing has been posted
                // yet, so an in-flight request is not abandoned.
                if (_busy && PostedCreditNote == null)
                {
                    e.Cancel = true;
                    return;
                }

                // The unsaved-changes prompt applies when nothing was posted and either the user
                // edited or a pending request exists.
                UnsavedChangesGuard.ConfirmWindowClose(this, e,
                    PostedCreditNote == null && (_edited || _pendingRequest != null));
            };
        }

        private async void PurchaseCreditNoteWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSourceAsync();
        }

        private async Task LoadSourceAsync()
        {
            _busy = true;
            try
            {
                if (_recovery == null)
                {
                    _recovery = await CreditNoteRecoverySession<PurchaseCreditNoteCreateRequest>.OpenAsync(
                        _recoveryStore, _api.RecoveryScope ?? "", "purchase", _sourceDocumentId);
                    _pendingRequest = _recovery.Pending;
                    // A restored request sets the reason and date from the stored copy, relabels
                    // Save as Recover and disables editing, so the user can only re-send the
                    // stored request.
                    if (_pendingRequest != null)
                    {
                        // Never substitute fresh data while recovering outcome-unknown state.
                        if (_pendingRequest.SourceDocumentId != _sourceDocumentId
                            || string.IsNullOrWhiteSpace(_pendingRequest.ClientRequestId))
                            throw new CreditNoteRecoveryStorageException(
                                new InvalidDataException());
                        ReasonBox.Text = _pendingRequest.Reason;
                        DocumentDatePicker.SelectedDate =
                            _pendingRequest.DocumentDate?.LocalDateTime.Date;
                        _sourceLoaded = true;
                        SaveButton.Content = Text("CreditNotes.Recover");
                        SetEditorEnabled(false);
                    }
                }

                // The source is fetched even while recovering, for the subtitle and the line list.
                var source = await _api.GetPurchaseSourceAsync(_sourceDocumentId);
                if (_pendingRequest == null)
                {
                    _recoveryDatabaseGeneration = source.RecoveryDatabaseGeneration;
                    _recoverySourceIdentity = source.RecoverySourceIdentity;
                    _recoveryHistoryBaseline = source.RecoveryHistoryBaseline;
                }
                SubtitleText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Text("CreditNotes.SourceSubtitle"), source.OfficialNumber, source.SupplierName);
                _lines.Clear();
                // A line is listed if it still has quantity left, or if the pending request names
                // it. For example, a line with remaining quantity 0 appears only when the pending
                // request includes its purchase order line id.
                foreach (var line in source.Lines.Where(x => x.RemainingQuantity > 0m
                    || _pendingRequest?.Lines.Any(p => p.SourcePurchaseOrderLineId
                        == x.PurchaseOrderLineId) == true))
                {
                    // The second argument tells the view whether it is showing a restored pending
                    // request.
                    var view = new PurchaseCreditNoteLineView(line, _pendingRequest != null);
                    var pending = _pendingRequest?.Lines.FirstOrDefault(x =>
                        x.SourcePurchaseOrderLineId == line.PurchaseOrderLineId);
                    if (pending != null)
                        view.RestorePending(pending.Quantity, pending.SerialUnitIds);
                    view.PropertyChanged += (_, _) => { if (_sourceLoaded) _edited = true; };
                    _lines.Add(view);
                }

                _sourceLoaded = true;
                // Save is enabled with a pending request even when no lines are listed, because
                // posting uses the stored request and not the grid.
                SaveButton.IsEnabled = _pendingRequest != null || _lines.Count > 0;
                if (_lines.Count > 0) LinesGrid.SelectedIndex = 0;

                if (_pendingRequest != null)
                    FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.RecoveryPending"));
                else if (_lines.Count == 0)
                    FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.NoReturnableLines"));
                else FeedbackHost.Clear(Feedback);
            }
            catch (CreditNoteRecoveryStorageException)
            {
                // A storage failure while loading disables all posting, since a pending request
                // that cannot be read safely must not be replaced.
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
            {
                _busy = false;
                // This runs even after a failed source fetch, so a restored pending request can
                // still be posted when the source could not be loaded.
                if (!_recoveryBlocked && _pendingRequest != null) SaveButton.IsEnabled = true;
            }
        }

        private void UpdateResumeButton()
        {
            // Resume is shown and enabled only when resuming is allowed and storage is intact, and
            // it is also disabled while busy.
            ResumeButton.Visibility = _canResume && !_recoveryBlocked
                ? Visibility.Visible : Visibility.Collapsed;
            ResumeButton.IsEnabled = !_busy && _canResume && !_recoveryBlocked;
        }

        private async void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // Resume re-sends the stored request, so it requires one to exist.
            if (_busy || !_canResume || _recoveryBlocked || _pendingRequest == null) return;
            if (!AppDialog.ConfirmWarning(this, Text("CreditNotes.ResumeConfirm"),
                Text("CreditNotes.ResumeTitle")))
                return;
            await PostPendingAsync(resume: true);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || !_sourceLoaded || _recoveryBlocked) return;
            // With a pending request, the editor contents are ignored and the stored request is
            // posted as it is.
            if (_pendingRequest != null)
            {
                await PostPendingAsync();
                return;
            }

            // Commit both quantity and serial checkbox edits before building the request.
            if (!GridEditing.Commit(LinesGrid, DataGridEditingUnit.Cell)
                || !GridEditing.Commit(LinesGrid, DataGridEditingUnit.Row)
                || !GridEditing.Commit(SerialsGrid, DataGridEditingUnit.Cell)
                || !GridEditing.Commit(SerialsGrid, DataGridEditingUnit.Row))
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.InvalidQuantity"));
                return;
            }

            if (string.IsNullOrWhiteSpace(ReasonBox.Text))
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.ReasonRequired"));
                ReasonBox.Focus();
                return;
            }

            var requestedLines = new List<PurchaseCreditNoteLineRequest>();
            foreach (var line in _lines)
            {
                // For serial-tracked lines the quantity is the number of ticked serials, and lines
                // with none ticked are skipped. The remaining-quantity check below does not apply
                // to them.
                if (line.IsSerialTracked)
                {
                    var serialIds = line.Serials.Where(x => x.IsSelected)
                        .Select(x => x.SerialUnitId).ToArray();
                    if (serialIds.Length > 0)
                        requestedLines.Add(new PurchaseCreditNoteLineRequest(
                            line.PurchaseOrderLineId, serialIds.Length, serialIds));
                    continue;
                }

                // Zero or negative quantities are skipped. One quantity above what remains stops
                // the whole save and selects that line: with 3 remaining, a return of 5 is
                // rejected.
                if (line.ReturnQuantity <= 0) continue;
                if (line.ReturnQuantity > line.RemainingQuantity)
                {
                    FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.QuantityTooHigh"));
                    LinesGrid.SelectedItem = line;
                    LinesGrid.ScrollIntoView(line);
                    return;
                }

                requestedLines.Add(new PurchaseCreditNoteLineRequest(
                    line.PurchaseOrderLineId, line.ReturnQuantity));
            }

            if (requestedLines.Count == 0)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.LinesRequired"));
                return;
            }

            // An empty date picker falls back to the current time, and the reason is trimmed. From
            // here on the request is pending until a post succeeds or the stored pending request
            // turns out to be empty.
            _pendingRequest = new PurchaseCreditNoteCreateRequest(_sourceDocumentId,
                DocumentDatePicker.SelectedDate ?? DateTimeOffset.Now,
                ReasonBox.Text.Trim(), requestedLines, _clientRequestId,
                _recoveryDatabaseGeneration, _recoverySourceIdentity,
                _recoveryHistoryBaseline);
            await PostPendingAsync();
        }

        private async Task PostPendingAsync(bool resume = false)
        {
            // The UI is locked before any await, so a second click cannot start a parallel post.
            _busy = true;
            _canResume = false;
            UpdateResumeButton();
            SetEditorEnabled(false);
            SaveButton.IsEnabled = false;
            try
            {
                // Resume goes through ResumeAsync with explicit confirmation. A normal post goes
                // through ExecuteAsync, which is given both the post and the recover calls.
                var result = resume
                    ? await _recovery!.ResumeAsync(_pendingRequest!, confirmed: true,
                        _api.ResumePurchaseAsync)
                    : await _recovery!.ExecuteAsync(_pendingRequest!, _api.PostPurchaseAsync,
                        _api.RecoverPurchaseAsync);
                PostedCreditNote = result;
                _edited = false;
                // Setting DialogResult lets the caller read PostedCreditNote. The finally block
                // still runs after Close.
                DialogResult = true;
                Close();
            }
            catch (CreditNotesApiException ex)
            {
                // Reload the stored pending request instead of relying on local UI state.
                _pendingRequest = _recovery!.Pending;
                // For example, a non-unknown failure with code credit_note_recovery_not_confirmed
                // and a stored generation of 1 with an identity allows Resume. A generation of 0
                // does not.
                _canResume = ex is { OutcomeUnknown: false,
                    Code: "credit_note_recovery_not_confirmed" }
                    && _pendingRequest is { RecoveryDatabaseGeneration: > 0 }
                    && !string.IsNullOrWhiteSpace(_pendingRequest.RecoverySourceIdentity);
                // An unknown outcome shows the retry message, because the request may or may not
                // have been applied.
                FeedbackHost.Show(Feedback, AppMessageKind.Error, ex.OutcomeUnknown
                    ? Text("CreditNotes.RetryPending")
                    : ApiErrorMapper.ToMessage(ex.Code, "CreditNotes.PostFailed"));
            }
            catch (CreditNoteRecoveryStorageException)
            {
                _recoveryBlocked = true;
                FeedbackHost.Show(Feedback, AppMessageKind.Error,
                    ApiErrorMapper.ToMessage("credit_note_recovery_storage_failed", "Feedback.UnknownError"));
            }
            catch
            {
                // Any other exception is treated as an unknown outcome and invites a retry.
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("CreditNotes.RetryPending"));
            }
            finally
            {
                _busy = false;
                // The editor reopens only when no pending request remains. Save reopens whenever
                // storage is intact, so it will re-post any pending request.
                SetEditorEnabled(!_recoveryBlocked && _pendingRequest == null);
                SaveButton.IsEnabled = !_recoveryBlocked;
                UpdateResumeButton();
            }
        }

        private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Non-serial lines and an empty selection clear the serial grid with an empty array.
            SerialsGrid.ItemsSource = LinesGrid.SelectedItem is PurchaseCreditNoteLineView line && line.IsSerialTracked
                ? line.Serials
                : Array.Empty<PurchaseCreditNoteSerialView>();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        private void SetEditorEnabled(bool enabled)
        {
            LinesGrid.IsEnabled = enabled;
            SerialsGrid.IsEnabled = enabled;
            ReasonBox.IsReadOnly = !enabled;
            DocumentDatePicker.IsEnabled = enabled;
        }

        /// <summary>
        /// A missing resource key falls back to the key itself, so a missing translation shows the
        /// key instead of failing.
        /// </summary>
        private static string Text(string key) =>
            Application.Current.TryFindResource(key) as string ?? key;
    }
}
