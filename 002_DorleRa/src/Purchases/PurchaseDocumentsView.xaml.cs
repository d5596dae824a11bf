/*
 * Shows purchase documents in a WPF grid in one of three modes: operational documents, sources
 * that can still be returned, or purchase credit notes. Every filter control (search box, type
 * combo, date pickers, refresh, clear) ends in LoadAsync. LoadAsync either binds the grid to
 * server-paged reads or runs a full search whose results ShouldDisplay narrows per mode. The
 * _isLoading and _reloadPending flags merge overlapping requests into one follow-up load.
 * Context-menu handlers act on the selected row (open, correct, cancel, PDF print/preview/export,
 * new credit note), and the actions that change data reload the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Shared;
using DorleRa.CreditNotes;
using DorleRa.Documents;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Transactions;
using DorleRa.Workspace;

namespace DorleRa.Purchases;

public partial class PurchaseDocumentsView : UserControl, IPresetSearchView
{
    /// <summary>
    /// Adapter that ReadOnlyGridFactory creates for DocumentsGrid; it may be null, so every use
    /// goes through null-conditional access.
    /// </summary>
    private IReadOnlyGridAdapter? _syncfusionGrid;
    readonly PurchasesApiClient _purchasesApi;
    readonly CreditNotesApiClient _creditNotesApi;
    readonly DocumentPdfApiClient _documentsApi;
    /// <summary>
    /// Set once in the constructor; it decides the server scope, the type filter, the client-side
    /// row filter, and which menu items are usable.
    /// </summary>
    readonly PurchaseDocumentsViewMode _mode;
    /// <summary>
    /// Default collection view over _documents; UpdateCount counts through it after a full load.
    /// </summary>
    readonly ICollectionView _view;
    /// <summary>
    /// True while LoadAsync runs; a second call that arrives meanwhile only sets _reloadPending.
    /// </summary>
    bool _isLoading;
    /// <summary>
    /// Set when a load was requested during another one; the finally block of LoadAsync consumes it
    /// and starts exactly one more load.
    /// </summary>
    bool _reloadPending;
    readonly TransactionColumnChooser _columnChooser;

    /// <summary>
    /// Hooks count updates only when the adapter's element is an SfDataGrid, and refreshes the
    /// count both when its column filters change and when it is loaded.
    /// </summary>
    void InitializeOptionalGrid()
    {
        _syncfusionGrid = ReadOnlyGridFactory.Create(DocumentsGrid, typeof(PurchaseDocumentRowView));
        if (_syncfusionGrid?.Element is Syncfusion.UI.Xaml.Grid.SfDataGrid opt)
        {
            opt.FilterChanged += (_, _) => UpdateOptionalCount();
            opt.Loaded += (_, _) => UpdateOptionalCount();
        }
    }
    /// <summary>
    /// Prefers the status text from the server-read binding; otherwise it formats visible rows
    /// against loaded rows, e.g. 3 rows left by a column filter out of 10 items gives the arguments
    /// 3 and 10.
    /// </summary>
    void UpdateOptionalCount()
    {
        if (_syncfusionGrid?.Element is not Syncfusion.UI.Xaml.Grid.SfDataGrid) return;
        StatusText.Text = GridReadBinding.Status(DocumentsGrid)
            ?? string.Format(UiDisplayFormat.Culture, Text("Transactions.Grid.LoadedScope"), _syncfusionGrid.VisibleCount, DocumentsGrid.Items.Count);
    }
    void ClearOptionalGridFilters() => _syncfusionGrid?.ClearColumnFilters();
    /// <summary>
    /// A null term becomes empty; setting Text raises SearchBox_TextChanged, which reloads once the
    /// control is loaded.
    /// </summary>
    public void PresetSearch(string term) => SearchBox.Text = term ?? string.Empty;

    void FiltersButton_Click(object sender, RoutedEventArgs e) =>
        _columnChooser.Open((FrameworkElement)sender);

    /// <summary>
    /// returnableOnly true selects ReturnableSources, false selects OperationalDocuments;
    /// CreditNotes mode is reachable only through the other constructor.
    /// </summary>
    public PurchaseDocumentsView(
        AuthSession session,
        bool returnableOnly = false) : this(session,
            returnableOnly ? PurchaseDocumentsViewMode.ReturnableSources : PurchaseDocumentsViewMode.OperationalDocuments)
    {
    }

    /// <summary>
    /// Rows behind DocumentsGrid on the full-load path; each such load clears and refills it.
    /// </summary>
    readonly ObservableCollection<PurchaseDocumentRowView> _documents = [];
    public PurchaseDocumentsView(AuthSession session, PurchaseDocumentsViewMode mode)
    {
        InitializeComponent();
        _mode = mode;

        var settings = AppSettings.Load();
        _purchasesApi = new PurchasesApiClient(settings.Api.BaseUrl, session.AccessToken);
        // All three clients share the base URL and access token; only the credit-notes client also
        // receives the user id.
        _creditNotesApi = new CreditNotesApiClient(settings.Api.BaseUrl, session.AccessToken, session.User.Id);
        _documentsApi = new DocumentPdfApiClient(settings.Api.BaseUrl, session.AccessToken);
        _columnChooser = new TransactionColumnChooser(
            DocumentsGrid,
            $"{settings.Api.BaseUrl}|{session.User.Id}|purchases|{mode}",
            Feedback);
        DocumentsGrid.ItemsSource = _documents;
        _view = CollectionViewSource.GetDefaultView(_documents);
        // Setting SelectedIndex here raises SelectionChanged, but OnFilterSelectionChangedAsync
        // ignores it because IsLoaded is still false during construction.
        if (_mode == PurchaseDocumentsViewMode.ReturnableSources)
        {
            TypeFilterBox.SelectedIndex = 0;
        }
        else if (_mode == PurchaseDocumentsViewMode.CreditNotes)
        {
            // Credit-note mode pins the type combo to index 4 and locks it, the same index
            // ClearFiltersButton_Click restores; the create-credit-note entry and its separator
            // are hidden.
            TypeFilterBox.SelectedIndex = 4;
            TypeFilterBox.IsEnabled = false;
            ReturnSeparator.Visibility = Visibility.Collapsed;
            CreateCreditNoteMenuItem.Visibility = Visibility.Collapsed;
        }

        InitializeOptionalGrid();
        // The first load waits for Loaded, and another load starts each time Loaded is raised.
        Loaded += async (_, _) => await LoadAsync();
    }

    async Task LoadAsync(string? serverSearch = null)
    {
        // Reentrancy guard: a load already in flight defers this call unless the grid is bound to a
        // server read. Later filter changes are then queued as one reload after the current load.
        if (_isLoading && !GridReadBinding.IsActive(DocumentsGrid)) { _reloadPending = true; return; }
        _isLoading = true;
        try
        {
        // These filter values are captured once and used by every page request of the paged read
        // below.
        var search = serverSearch ?? SearchBox.Text;
        var type = SelectedType();
        var from = SelectedFromDate();
        var to = SelectedToDateExclusive();
        // The mode maps to the scope string sent with paged requests: "creditNotes", "returnable"
        // or "operational".
        var scope = _mode == PurchaseDocumentsViewMode.CreditNotes
            ? "creditNotes"
            : _mode == PurchaseDocumentsViewMode.ReturnableSources ? "returnable" : "operational";
        // A true result means the grid now reads server pages itself: each page is mapped to row
        // views, status shows loaded/more counts, and errors go to the error callback. The method
        // returns here, so ShouldDisplay is not applied on this path.
        if (await GridReadBinding.LoadAsync(DocumentsGrid, async (query, token) =>
            (await _purchasesApi.SearchDocumentsPageAsync(search, type, from, to, scope, query, token))
                .Select(x => new PurchaseDocumentRowView(x)),
            (loaded, more) => StatusText.Text = GridReadBinding.CountText(loaded, more),
            error => FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
        {
            FeedbackHost.Clear(Feedback);
            return;
        }

        // The full-load fallback reads the filter controls again and sends no scope, so
        // ShouldDisplay does the per-mode narrowing on the client.
        var items = await _purchasesApi.SearchDocumentsAsync(
            serverSearch ?? SearchBox.Text,
            SelectedType(),
            SelectedFromDate(),
            SelectedToDateExclusive());

        _documents.Clear();
        foreach (var item in items
            .Where(ShouldDisplay))
        {
            _documents.Add(new PurchaseDocumentRowView(item));
        }

        // The view is refreshed before counting so UpdateCount sees the new rows.
        _view.Refresh();
        UpdateCount();
        FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException)
        {
        }
        catch (PurchasesApiException exc)
        {
            // API exceptions map their code to a message, with the load-failed key as default; any
            // other exception except cancellation shows the generic text, and cancellation shows
            // nothing.
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exc.Code, "Transactions.PurchasesLoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.PurchasesLoadFailed"));
        }
        finally
        {
            // The flag is cleared before the pending reload, so the recursive call is not itself
            // deferred. That reload passes no serverSearch and reads the current box text; e.g.
            // two type changes during one load produce a single reload.
            _isLoading = false;
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke requests a load; keystrokes that land during a load merge into one
        // pending reload.
        if (IsLoaded) await LoadAsync();
    }

    void UpdateCount()
    {
        // Counting goes through the view, so a view filter would be respected; zero rows show the
        // mode's empty text. UpdateOptionalCount may then overwrite StatusText when the Syncfusion
        // grid is present.
        var count = _view.Cast<object>().Count();
        StatusText.Text = count == 0
            ? EmptyText()
            : string.Format(Text("SalesDocuments.Count"), count);
        UpdateOptionalCount();
    }

    async void TypeFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await OnFilterSelectionChangedAsync();
    }

    async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }
    async void DateFilter_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        await OnFilterSelectionChangedAsync();
    }

    async Task OnFilterSelectionChangedAsync()
    {
        // The IsLoaded guard keeps selection changes made during construction from starting loads
        // before the Loaded handler does.
        if (IsLoaded) await LoadAsync();
    }

    /// <summary>
    /// Resetting the search, dates and type may each raise handlers that call LoadAsync; those
    /// merge through the guard, and the final call makes sure a load happens even when no control
    /// value changed.
    /// </summary>
    async void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        ClearOptionalGridFilters();
        SearchBox.Clear();
        FromDatePicker.SelectedDate = null;
        ToDatePicker.SelectedDate = null;
        TypeFilterBox.SelectedIndex = _mode == PurchaseDocumentsViewMode.CreditNotes ? 4 : 0;
        await LoadAsync();
    }

    /// <summary>
    /// Selects the row under the pointer before the context menu opens, so the menu acts on the
    /// clicked row; a click outside any row leaves the selection unchanged.
    /// </summary>
    void DocumentsGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var row = FindParent<DataGridRow>((DependencyObject)e.OriginalSource);
        if (row is null) return;
        row.IsSelected = true;
        DocumentsGrid.SelectedItem = row.Item;
    }

    void DocumentsContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var selected = DocumentsGrid.SelectedItem is PurchaseDocumentRowView;
        EditDocumentMenuItem.IsEnabled = selected;
        // Correct and cancel are enabled only in operational mode, for rows that allow a credit
        // note and are receipts or invoices; creating a credit note is enabled in every mode
        // except CreditNotes.
        CorrectDocumentMenuItem.IsEnabled = _mode == PurchaseDocumentsViewMode.OperationalDocuments
            ? DocumentsGrid.SelectedItem is PurchaseDocumentRowView documentRow && documentRow.CanCreateCreditNote &&
              documentRow.DocumentTypeCode is "purchase_receipt" or "purchase_invoice"
            : false;
        CancelDocumentMenuItem.IsEnabled = _mode == PurchaseDocumentsViewMode.OperationalDocuments
            ? DocumentsGrid.SelectedItem is PurchaseDocumentRowView cancellableRow && cancellableRow.CanCreateCreditNote &&
              cancellableRow.DocumentTypeCode is "purchase_receipt" or "purchase_invoice"
            : false;
        PrintPdfMenuItem.IsEnabled = selected;
        PreviewPdfMenuItem.IsEnabled = selected;
        ExportPdfMenuItem.IsEnabled = selected;
        CreateCreditNoteMenuItem.IsEnabled = _mode != PurchaseDocumentsViewMode.CreditNotes &&
            DocumentsGrid.SelectedItem is PurchaseDocumentRowView row && row.CanCreateCreditNote;
    }

    async void EditDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            // Credit-note rows open a preview instead of the editor.
            if (row.DocumentTypeCode == "purchase_credit_note")
            {
                await PreviewCreditNoteAsync(row.DocumentId);
                return;
            }

            // Without a MainWindow host, or when the shell returns false, the Forbidden warning is
            // shown.
            if (Window.GetWindow(this) is MainWindow shell
                && await shell.OpenPurchaseDocumentAsync(row.DocumentId))
            {
                return;
            }

            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
        }
        catch (PurchasesApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exc.Code, "Transactions.PurchasesLoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.PurchasesLoadFailed"));
        }
    }

    async void CorrectDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            if (Window.GetWindow(this) is not MainWindow shell)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
                return;
            }

            // A false return from PrepareWorkspaceModuleForReplacement stops the correction
            // without any message.
            if (!shell.PrepareWorkspaceModuleForReplacement("purchases")) return;
            // The server call runs before the draft is opened, so the Forbidden warning below
            // appears after the server call has already completed.
            var result = await _purchasesApi.CorrectDocumentAsync(
                row.DocumentId,
                new PurchaseDocumentCorrectionRequest(string.Format(Text("Transactions.CorrectionReason"), row.OfficialNumber)));
            if (await shell.OpenPurchaseCorrectionDraftAsync(result))
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(Text("Transactions.CorrectionCreated"), result.CreditNoteOfficialNumber));
                await LoadAsync();
                return;
            }

            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
        }
        catch (PurchasesApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exc.Code, "Transactions.CorrectionFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.CorrectionFailed"));
        }
    }

    async void CancelDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        // Nothing is sent to the server unless the user confirms the warning dialog.
        if (!AppDialog.ConfirmWarning(
            Window.GetWindow(this),
            string.Format(Text("Transactions.CancelConfirm"), row.OfficialNumber),
            Text("Transactions.CancelDocument"))) return;

        try
        {
            var result = await _purchasesApi.CancelDocumentAsync(row.DocumentId);
            // The success text names the official number of the credit note returned by the
            // cancellation, and the list reloads to show it.
            FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(Text("Transactions.CancellationCreated"), result.CreditNoteOfficialNumber));
            await LoadAsync();
        }
        catch (PurchasesApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(exc.Code, "Transactions.CancellationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.CancellationFailed"));
        }
    }

    async void PrintPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var result = await DocumentPdfFileActions.PrintAsync(_documentsApi, row.DocumentId);
            // A cancelled print shows no feedback; when the document is not sent to a printer, the
            // warning reports the preview fallback.
            if (result.Cancelled) return;
            FeedbackHost.Show(
                Feedback,
                result.SentToPrinter ? AppMessageKind.Success : AppMessageKind.Warning,
                result.SentToPrinter ? Text("Documents.PrintSent") : Text("Documents.PrintPreviewFallback"));
        }
        catch (DocumentPdfApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exc.Code, "Documents.PrintFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PrintFailed"));
        }
    }

    async void PreviewPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var result = await DocumentPdfFileActions.PreviewAsync(_documentsApi, row.DocumentId);
            // When the preview cannot open, the warning names the path where the PDF was saved.
            FeedbackHost.Show(
                Feedback,
                result.PreviewOpened ? AppMessageKind.Success : AppMessageKind.Warning,
                result.PreviewOpened
                    ? Text("Documents.PdfOpened")
                    : string.Format(Text("Documents.PdfSavedPreviewFailed"), result.Path));
        }
        catch (DocumentPdfApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exc.Code, "Documents.PdfOpenFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
    }

    async void ExportPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var path = await DocumentPdfFileActions.ExportAsync(_documentsApi, row.DocumentId);
            // A null path clears earlier feedback and shows no message.
            if (path is null) { FeedbackHost.Clear(Feedback); return; }
            FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(Text("Documents.PdfSaved"), path));
        }
        catch (DocumentPdfApiException exc)
        {
            // Export failures reuse the open-failed message key.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exc.Code, "Documents.PdfOpenFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
    }

    async void CreateCreditNoteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Credit-note mode returns early even though the menu item is already hidden in that mode.
        if (_mode == PurchaseDocumentsViewMode.CreditNotes) return;
        if (DocumentsGrid.SelectedItem is not PurchaseDocumentRowView row || !row.CanCreateCreditNote)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.SelectPostedPurchase"));
            return;
        }

        var window = new PurchaseCreditNoteWindow(_creditNotesApi, row.DocumentId)
        {
            Owner = Window.GetWindow(this)
        };
        // Only a dialog that returns true and carries a posted credit note shows success and
        // triggers a reload.
        if (window.ShowDialog() == true && window.PostedCreditNote is not null)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(Text("CreditNotes.Posted"), window.PostedCreditNote.OfficialNumber));
            await LoadAsync();
        }
    }

    async void StatusLink_Click(object sender, RoutedEventArgs e)
    {
        // The pattern requires a Hyperlink whose DataContext is a row with a non-null
        // LinkedDocumentId; anything else returns silently.
        if (sender is not System.Windows.Documents.Hyperlink { DataContext: PurchaseDocumentRowView { LinkedDocumentId: { } linkedDocumentId } row }) return;
        // For rows that are not credit notes, the linked document is previewed as a credit note;
        // for credit-note rows, the linked document opens in the shell, and its result is ignored.
        if (row.DocumentTypeCode != "purchase_credit_note")
        {
            await PreviewCreditNoteAsync(linkedDocumentId);
            return;
        }

        if (Window.GetWindow(this) is MainWindow shell)
        {
            await shell.OpenPurchaseDocumentAsync(linkedDocumentId);
        }
    }

    /// <summary>
    /// Fetches the credit-note preview and hands it to DocumentPdfFileActions.Preview; success
    /// shows no feedback, and errors use the open-failed key.
    /// </summary>
    async Task PreviewCreditNoteAsync(long documentId)
    {
        try
        {
            var response = await _purchasesApi.GetCreditNotePreviewAsync(documentId);
            DocumentPdfFileActions.Preview(response);
        }
        catch (PurchasesApiException exc)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exc.Code, "Documents.PdfOpenFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
    }

    string? SelectedType()
    {
        if (_mode == PurchaseDocumentsViewMode.CreditNotes) return "purchase_credit_note";
        if (_mode == PurchaseDocumentsViewMode.ReturnableSources) return null;
        // In operational mode the Tag of the selected ComboBoxItem is the type code; a blank or
        // missing Tag means no type filter.
        return TypeFilterBox.SelectedItem is ComboBoxItem { Tag: string value } && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    DateTimeOffset? SelectedFromDate()
    {
        // Lower bound at midnight of the chosen day; the DateTimeOffset offset follows the date's
        // Kind, which is the local offset for an unspecified-kind date.
        return FromDatePicker.SelectedDate is { } value
            ? new DateTimeOffset(value.Date)
            : null;
    }

    DateTimeOffset? SelectedToDateExclusive()
    {
        // Exclusive upper bound: choosing the 15th sends midnight of the 16th, so the whole 15th
        // is included.
        return ToDatePicker.SelectedDate is { } value
            ? new DateTimeOffset(value.Date.AddDays(1))
            : null;
    }

    bool ShouldDisplay(PurchaseDocumentListItem item)
    {
        // Credit-note mode keeps only credit notes; operational keeps receipts, invoices and
        // orders; returnable keeps receipts and invoices that can still take a credit note.
        if (_mode == PurchaseDocumentsViewMode.CreditNotes)
            return item.DocumentTypeCode == "purchase_credit_note";

        if (_mode == PurchaseDocumentsViewMode.OperationalDocuments)
        {
            return item.DocumentTypeCode is "purchase_receipt"
                or "purchase_invoice" or "purchase_order";
        }

        return item.CanCreateCreditNote &&
            item.DocumentTypeCode is "purchase_receipt" or "purchase_invoice";
    }

    string EmptyText()
    {
        return _mode == PurchaseDocumentsViewMode.CreditNotes
            ? Text("Transactions.EmptyPurchaseCreditNotes")
            : Text("Transactions.EmptyPurchases");
    }

    /// <summary>
    /// Starts with the element itself and climbs the visual tree; it returns null when no ancestor
    /// of type T exists.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// A missing or non-string resource falls back to the key itself, so the UI shows the raw key
    /// instead of failing.
    /// </summary>
    private static string Text(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
}
