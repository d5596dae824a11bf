/*
 * Lists sales documents in a WPF grid and runs document actions on the selected row: edit,
 * correct, cancel, print, preview or export a PDF, and create a credit note. The mode is fixed
 * when the view is built and decides three things: the scope string sent to the server, the type
 * filter, and which context-menu items can be enabled. LoadAsync is the single load path and every
 * filter control, button and action calls back into it. It first lets the paged grid binding load
 * the rows; if that binding is not active, it fetches up to 200 rows itself and filters them with
 * ShouldDisplay. The _isLoading and _reloadPending flags merge overlapping load requests so that
 * only one fetch runs at a time.
 */
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.CreditNotes;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Shared;
using DorleRa.CreditNotes;
using DorleRa.Documents;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Layout;
using DorleRa.Shared.UserFeedback;
using DorleRa.Transactions;
using DorleRa.Workspace;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DorleRa.Sales;

public partial class SalesDocumentsView : UserControl, IPresetSearchView
{
    /// <summary>
    /// Stays null until InitializeOptionalGrid runs; the count helpers below only act when its
    /// Element is a Syncfusion SfDataGrid.
    /// </summary>
    private IReadOnlyGridAdapter? _syncfusionGrid;

    private void InitializeOptionalGrid()
    {
        // The adapter is created only after DocumentsGrid already has its ItemsSource, because the
        // constructor calls this method last.
        _syncfusionGrid = DorleRa.Shared.Grids.ReadOnlyGridFactory.Create(DocumentsGrid, typeof(SalesDocumentRowView));
        if (_syncfusionGrid.Element is Syncfusion.UI.Xaml.Grid.SfDataGrid syncfusionGrid)
        {
            // Column filtering in the SfDataGrid changes how many rows are visible without a
            // reload, so the status line is recomputed here and again once the grid has loaded.
            syncfusionGrid.FilterChanged += (_, _) => UpdateOptionalCount();
            syncfusionGrid.Loaded += (_, _) => UpdateOptionalCount();
        }
    }

    /// <summary>
    /// Does nothing for grids other than SfDataGrid. Otherwise it prefers the paged binding's
    /// status text and falls back to "visible of loaded", for example 12 rows left by column
    /// filters out of 200 loaded.
    /// </summary>
    private void UpdateOptionalCount()
    {
        if (_syncfusionGrid?.Element is not Syncfusion.UI.Xaml.Grid.SfDataGrid)
        {
            return;
        }

        StatusText.Text = DorleRa.Shared.Grids.GridReadBinding.Status(DocumentsGrid)
            ?? string.Format(
                UiDisplayFormat.Culture,
                Text("Transactions.Grid.LoadedScope"),
                _syncfusionGrid.VisibleCount,
                DocumentsGrid.Items.Count);
    }

    /// <summary>
    /// Only the grid's column filters are cleared here; the search box, dates and type box are
    /// reset separately by ClearFiltersButton_Click.
    /// </summary>
    private void ClearOptionalGridFilters() => _syncfusionGrid?.ClearColumnFilters();

    /// <summary>
    /// A null term becomes an empty string. Setting Text raises SearchBox_TextChanged, which
    /// reloads once the view is loaded.
    /// </summary>
    public void PresetSearch(string term) => SearchBox.Text = term ?? string.Empty;

    /// <summary>
    /// The clicked button is passed as the anchor element, so this handler must only be wired to a
    /// FrameworkElement.
    /// </summary>
    private void FiltersButton_Click(object sender, RoutedEventArgs e) => _columnChooser.Open((FrameworkElement)sender);

    private readonly SalesApiClient _salesApi;
    private readonly CreditNotesApiClient _creditNotesApi;
    private readonly DocumentPdfApiClient _documentsApi;
    private readonly SalesDocumentsViewMode _mode;
    private readonly ICollectionView _view;
    private readonly ObservableCollection<SalesDocumentRowView> _documents = [];
    private bool _isLoading;
    private bool _reloadPending;
    /// <summary>
    /// Receives a key built from base URL, user id, "sales" and mode, so each combination gets a
    /// distinct key.
    /// </summary>
    private readonly TransactionColumnChooser _columnChooser;

    /// <summary>
    /// Maps the flag to a mode: true gives ReturnableSources, false gives OperationalDocuments.
    /// </summary>
    public SalesDocumentsView(AuthSession session, bool returnableOnly = false)
        : this(session, returnableOnly ? SalesDocumentsViewMode.ReturnableSources : SalesDocumentsViewMode.OperationalDocuments)
    {
    }

    public SalesDocumentsView(AuthSession session, SalesDocumentsViewMode mode)
    {
        InitializeComponent();
        _mode = mode;
        var settings = AppSettings.Load();
        _salesApi = new SalesApiClient(settings.Api.BaseUrl, session.AccessToken);
        _creditNotesApi = new CreditNotesApiClient(settings.Api.BaseUrl, session.AccessToken, session.User.Id);
        _documentsApi = new DocumentPdfApiClient(settings.Api.BaseUrl, session.AccessToken);
        // The key string includes the mode, so the operational, returnable and credit-note lists
        // get different keys.
        _columnChooser = new TransactionColumnChooser(
            DocumentsGrid,
            $"{settings.Api.BaseUrl}|{session.User.Id}|sales|{mode}",
            Feedback);
        // The grid is bound to the owned collection; LoadAsync's fallback path refills this same
        // instance, so the binding never has to be replaced.
        DocumentsGrid.ItemsSource = _documents;
        _view = CollectionViewSource.GetDefaultView(_documents);
        // Setting SelectedIndex here raises SelectionChanged, but OnFilterSelectionChangedAsync
        // ignores it because IsLoaded is still false. SelectedType ignores the box in both special
        // modes anyway.
        if (_mode == SalesDocumentsViewMode.ReturnableSources)
        {
            TypeFilterBox.SelectedIndex = 0;
        }
        else if (_mode == SalesDocumentsViewMode.CreditNotes)
        {
            // Index 3 is the same index that ClearFiltersButton_Click restores in this mode; the
            // box is then locked so the user cannot change it.
            TypeFilterBox.SelectedIndex = 3;
            TypeFilterBox.IsEnabled = false;
            ReturnSeparator.Visibility = Visibility.Collapsed;
            CreateCreditNoteMenuItem.Visibility = Visibility.Collapsed;
        }
        InitializeOptionalGrid();
        // The first load waits for Loaded, which matches the IsLoaded guards in the change
        // handlers.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync(string? serverSearch = null)
    {
        // Defers a second load while one is running and runs it once the current load ends. The
        // exception is when the paged grid binding is active, which runs its own loads.
        if (_isLoading && !GridReadBinding.IsActive(DocumentsGrid))
        {
            // Only one deferred reload is remembered, no matter how many requests arrive while a
            // load is running.
            _reloadPending = true;
            return;
        }

        _isLoading = true;
        try
        {
            // The filter values are captured once, so every page the grid binding requests uses
            // the same search, type, dates and scope.
            var search = serverSearch ?? SearchBox.Text;
            var type = SelectedType();
            var from = SelectedFromDate();
            var to = SelectedToDateExclusive();
            // Only this paged path sends a scope; the fallback fetch below relies on ShouldDisplay
            // instead.
            var scope = _mode == SalesDocumentsViewMode.CreditNotes
                ? "creditNotes"
                : _mode == SalesDocumentsViewMode.ReturnableSources ? "returnable" : "operational";
            // A true result means the binding loaded the rows itself. In that case it reports
            // counts through changed and errors through failed, and the fallback path below is
            // skipped.
            if (await GridReadBinding.LoadAsync(
                    DocumentsGrid,
                    async (query, token) =>
                    {
                        var page = await _salesApi.SearchDocumentsPageAsync(
                            search,
                            type,
                            from,
                            to,
                            scope,
                            query,
                            token);
                        return page.Select(x => new SalesDocumentRowView(x));
                    },
                    changed: (loaded, more) => StatusText.Text = GridReadBinding.CountText(loaded, more),
                    failed: error => FeedbackHost.Show(
                        Feedback,
                        AppMessageKind.Error,
                        ApiErrorMapper.FromException(error, "Grid.LoadFailed"))))
            {
                FeedbackHost.Clear(Feedback);
                return;
            }

            // Fallback path. It reads the controls again, asks for at most 200 rows and sends no
            // scope, so ShouldDisplay can leave fewer than 200 rows in the list.
            var items = await _salesApi.SearchDocumentsAsync(
                serverSearch ?? SearchBox.Text,
                SelectedType(),
                SelectedFromDate(),
                SelectedToDateExclusive(),
                200);
            // Clearing first and then adding means a failed request above leaves the old rows in
            // place, because the exception is thrown before this point.
            _documents.Clear();
            foreach (var item in items.Where(ShouldDisplay))
            {
                _documents.Add(new SalesDocumentRowView(item));
            }

            // The view is refreshed before counting so that UpdateCount counts the current
            // contents.
            _view.Refresh();
            UpdateCount();
            FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SalesApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "SalesDocuments.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                Text("SalesDocuments.LoadFailed"));
        }
        finally
        {
            // A cancelled load is swallowed silently by the empty catch above. The flag is reset
            // before the pending check, so the chained LoadAsync is not deferred again. That call
            // passes no serverSearch, so it uses the current SearchBox text.
            _isLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Typing before the view has loaded does not fetch anything; the Loaded handler performs the
    /// first load.
    /// </summary>
    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    private void UpdateCount()
    {
        // Counts the rows in the default view of _documents, which is not the grid binding's paged
        // data.
        var count = _view.Cast<object>().Count();
        // When the Syncfusion grid is active, UpdateOptionalCount then overwrites this text with
        // its own status.
        StatusText.Text = count == 0 ? EmptyText() : string.Format(Text("SalesDocuments.Count"), count);
        UpdateOptionalCount();
    }

    private async void TypeFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => await OnFilterSelectionChangedAsync();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void DateFilter_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => await OnFilterSelectionChangedAsync();

    /// <summary>
    /// Shared by the type box and both date pickers so that they follow the same IsLoaded rule.
    /// </summary>
    private async Task OnFilterSelectionChangedAsync()
    {
        if (IsLoaded)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Each reset below can raise its own change handler. The first of those starts a load; later
    /// requests only set _reloadPending; the final call here adds no extra load beyond that one
    /// pending reload.
    /// </summary>
    private async void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        ClearOptionalGridFilters();
        SearchBox.Clear();
        FromDatePicker.SelectedDate = null;
        ToDatePicker.SelectedDate = null;
        // Restores the same starting index that the constructor sets for each mode.
        TypeFilterBox.SelectedIndex = _mode == SalesDocumentsViewMode.CreditNotes ? 3 : 0;
        await LoadAsync();
    }

    private void DocumentsGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-clicking selects the row under the pointer, so the context menu acts on that row
        // rather than on the previous selection. A click outside any row leaves the selection
        // unchanged.
        var row = FindParent<DataGridRow>((DependencyObject)e.OriginalSource);
        if (row is null)
        {
            return;
        }

        row.IsSelected = true;
        DocumentsGrid.SelectedItem = row.Item;
    }

    /// <summary>
    /// Recomputes item availability every time the menu opens. Actions that need a row are disabled
    /// when the selection is not a SalesDocumentRowView.
    /// </summary>
    private void DocumentsContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var selected = DocumentsGrid.SelectedItem is SalesDocumentRowView;
        EditDocumentMenuItem.IsEnabled = selected;
        // Correction and cancellation need all three: the operational mode, a delivery or invoice
        // row, and a row that allows a credit note.
        CorrectDocumentMenuItem.IsEnabled = _mode == SalesDocumentsViewMode.OperationalDocuments
            && DocumentsGrid.SelectedItem is SalesDocumentRowView correction
            && correction.DocumentTypeCode is "sales_delivery" or "sales_invoice"
            && correction.CanCreateCreditNote;
        CancelDocumentMenuItem.IsEnabled = _mode == SalesDocumentsViewMode.OperationalDocuments
            && DocumentsGrid.SelectedItem is SalesDocumentRowView cancellation
            && cancellation.DocumentTypeCode is "sales_delivery" or "sales_invoice"
            && cancellation.CanCreateCreditNote;
        PrintPdfMenuItem.IsEnabled = selected;
        PreviewPdfMenuItem.IsEnabled = selected;
        ExportPdfMenuItem.IsEnabled = selected;
        // The item is also collapsed in credit-note mode by the constructor; this condition
        // additionally requires a row that allows a credit note.
        CreateCreditNoteMenuItem.IsEnabled = _mode != SalesDocumentsViewMode.CreditNotes
            && DocumentsGrid.SelectedItem is SalesDocumentRowView source
            && source.CanCreateCreditNote;
    }

    private async void EditDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        // The warning below is shown both when there is no MainWindow host and when the shell
        // refuses to open the document.
        if (Window.GetWindow(this) is MainWindow shell
            && await shell.OpenSalesDocumentAsync(row.DocumentId))
        {
            return;
        }

        FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
    }

    private async void CorrectDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var shell = Window.GetWindow(this) as MainWindow;
            if (shell is null)
            {
                FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
                return;
            }
            // A false result stops here before any server call, so no correction is created.
            if (!shell.PrepareWorkspaceModuleForReplacement("sales"))
            {
                return;
            }

            // The correction reason is a localized text that contains the source document's
            // official number.
            var correction = await _salesApi.CorrectDocumentAsync(
                row.DocumentId,
                new SalesDocumentCorrectionRequest(
                    string.Format(Text("Transactions.CorrectionReason"), row.OfficialNumber)));
            // The correction already exists on the server at this point; when the draft cannot be
            // opened, the code only shows the warning below.
            if (await shell.OpenSalesCorrectionDraftAsync(correction))
            {
                FeedbackHost.Show(
                    Feedback,
                    AppMessageKind.Success,
                    string.Format(Text("Transactions.CorrectionCreated"), correction.CreditNoteOfficialNumber));
                await LoadAsync();
                return;
            }

            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Feedback.Forbidden"));
        }
        catch (SalesApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Transactions.CorrectionFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.CorrectionFailed"));
        }
    }

    private async void CancelDocumentMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView document)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        // Cancellation needs an explicit confirmation that names the document's official number;
        // declining makes no server call.
        if (!AppDialog.ConfirmWarning(
                Window.GetWindow(this),
                string.Format(Text("Transactions.CancelConfirm"), document.OfficialNumber),
                Text("Transactions.CancelDocument")))
        {
            return;
        }

        try
        {
            var result = await _salesApi.CancelDocumentAsync(document.DocumentId);
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                string.Format(Text("Transactions.CancellationCreated"), result.CreditNoteOfficialNumber));
            // Reloads so the list shows the document's new state after the cancellation.
            await LoadAsync();
        }
        catch (SalesApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Transactions.CancellationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Transactions.CancellationFailed"));
        }
    }

    private async void PrintPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            // A null format means the picker was dismissed, so nothing is printed and no message
            // is shown.
            var format = DocumentPrintFormatPicker.Choose(Window.GetWindow(this), row.DocumentTypeCode);
            if (format is null)
            {
                return;
            }

            var result = await DocumentPdfFileActions.PrintAsync(_documentsApi, row.DocumentId, format);
            if (result.Cancelled)
            {
                return;
            }

            // If the printer was not reached, the result is reported as a preview fallback with
            // Info instead of Success.
            FeedbackHost.Show(
                Feedback,
                result.SentToPrinter ? AppMessageKind.Success : AppMessageKind.Info,
                result.SentToPrinter ? Text("Documents.PrintSent") : Text("Documents.PrintPreviewFallback"));
        }
        catch (DocumentPdfApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Documents.PrintFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PrintFailed"));
        }
    }

    private async void PreviewPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var result = await DocumentPdfFileActions.PreviewAsync(_documentsApi, row.DocumentId);
            // If the preview could not open, the message includes the path where the PDF was
            // saved.
            FeedbackHost.Show(
                Feedback,
                result.PreviewOpened ? AppMessageKind.Success : AppMessageKind.Info,
                result.PreviewOpened
                    ? Text("Documents.PdfOpened")
                    : string.Format(Text("Documents.PdfSavedPreviewFailed"), result.Path));
        }
        catch (DocumentPdfApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Documents.PdfOpenFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
    }

    private async void ExportPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Documents.SelectPostedDocument"));
            return;
        }

        try
        {
            var path = await DocumentPdfFileActions.ExportAsync(_documentsApi, row.DocumentId);
            // A null path clears feedback without a message.
            if (path is null)
            {
                FeedbackHost.Clear(Feedback);
                return;
            }

            FeedbackHost.Show(Feedback, AppMessageKind.Success, string.Format(Text("Documents.PdfSaved"), path));
        }
        catch (DocumentPdfApiException exception)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(exception.Code, "Documents.PdfOpenFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Documents.PdfOpenFailed"));
        }
    }

    private async void CreateCreditNoteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Guards the credit-note mode even though the constructor already collapses this menu
        // item.
        if (_mode == SalesDocumentsViewMode.CreditNotes)
        {
            return;
        }

        if (DocumentsGrid.SelectedItem is not SalesDocumentRowView row || !row.CanCreateCreditNote)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("CreditNotes.SelectPostedSale"));
            return;
        }

        var dialog = new SalesCreditNoteWindow(_creditNotesApi, row.DocumentId, null)
        {
            Owner = Window.GetWindow(this)
        };
        // The dialog is modal; success requires both a true dialog result and a posted credit
        // note.
        var saved = dialog.ShowDialog() == true;
        if (saved && dialog.PostedCreditNote is not null)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Success,
                string.Format(Text("CreditNotes.Posted"), dialog.PostedCreditNote.OfficialNumber));
            await LoadAsync();
        }
    }

    private async void StatusLink_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern matches only rows whose LinkedDocumentId is non-null; the bool
        // returned by the shell is ignored here.
        if (sender is Hyperlink { DataContext: SalesDocumentRowView { LinkedDocumentId: { } linkedId } }
            && Window.GetWindow(this) is MainWindow shell)
        {
            await shell.OpenSalesDocumentAsync(linkedId);
        }
    }

    /// <summary>
    /// Credit-note mode always returns the fixed credit-note type and returnable mode returns null.
    /// Otherwise the Tag string of the selected ComboBoxItem is used, and a blank or missing Tag
    /// gives null.
    /// </summary>
    private string? SelectedType()
    {
        if (_mode == SalesDocumentsViewMode.CreditNotes)
        {
            return "sales_credit_note";
        }

        if (_mode == SalesDocumentsViewMode.ReturnableSources)
        {
            return null;
        }
        return TypeFilterBox.SelectedItem is ComboBoxItem item
            && item.Tag is string value && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// Uses midnight of the picked day. The picker's date has an unspecified kind, so
    /// DateTimeOffset applies the local offset.
    /// </summary>
    private DateTimeOffset? SelectedFromDate() => FromDatePicker.SelectedDate.HasValue
        ? new DateTimeOffset(FromDatePicker.SelectedDate.Value.Date)
        : null;

    /// <summary>
    /// Gives an exclusive upper bound: picking day D sends D+1 at 00:00, so the whole of day D is
    /// included.
    /// </summary>
    private DateTimeOffset? SelectedToDateExclusive() => ToDatePicker.SelectedDate.HasValue
        ? new DateTimeOffset(ToDatePicker.SelectedDate.Value.Date.AddDays(1))
        : null;

    /// <summary>
    /// Filters the fallback load. Credit-note mode keeps only credit notes and operational mode
    /// keeps deliveries and invoices. Returnable mode also requires CanCreateCreditNote, so an
    /// invoice that cannot get a credit note is dropped.
    /// </summary>
    private bool ShouldDisplay(SalesDocumentListItem item) => _mode == SalesDocumentsViewMode.CreditNotes
        ? item.DocumentTypeCode == "sales_credit_note"
        : _mode == SalesDocumentsViewMode.OperationalDocuments
            ? item.DocumentTypeCode is "sales_delivery" or "sales_invoice"
            : item.CanCreateCreditNote && item.DocumentTypeCode is "sales_delivery" or "sales_invoice";

    private string EmptyText() => _mode == SalesDocumentsViewMode.CreditNotes
        ? Text("Transactions.EmptySalesCreditNotes")
        : Text("SalesDocuments.Empty");

    /// <summary>
    /// Starts with the element itself, then walks up the visual tree, and returns null once it
    /// passes the root without a match.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T parent)
            {
                return parent;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// If no string resource is found, the key itself is shown, so a missing translation appears as
    /// its key name.
    /// </summary>
    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
