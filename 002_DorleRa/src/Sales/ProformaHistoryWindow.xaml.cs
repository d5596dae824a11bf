/*
 * Shows a pageable, read-only list of proformas and acts on the selected row: preview, print or
 * export its PDF through the printing client, or, when the constructor allowed conversion, fetch a
 * conversion draft and close the dialog with it. Loading, conversion and rendering share the _busy
 * flag and disable the window while they run, so a click during a call is ignored rather than
 * queued. Each operation clears the Feedback area first and reports failures there. When the
 * dialog result is true, the caller reads ConversionDraft and ConversionType.
 */
using System.Windows;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Sales;
using DorleRa.Documents;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Sales;

/// <summary>
/// Read-only company-wide proforma history. Lists proformas and offers
/// print/preview/export, plus an optional conversion to a delivery or
/// invoice when the caller allows it.
/// </summary>
public partial class ProformaHistoryWindow : Window
{
    private readonly SalesApiClient _sales;
    private readonly DocumentPdfApiClient _printing;
    /// <summary>
    /// Re-entrancy guard shared by LoadPageAsync, PrepareAsync and RenderAsync; each sets it before
    /// its first await and resets it in finally.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The rows currently bound to the grid; Next_Click takes its paging cursor from the last
    /// entry.
    /// </summary>
    private IReadOnlyList<ProformaSummary> _page = [];

    public ProformaHistoryWindow(
        SalesApiClient sales,
        DocumentPdfApiClient printing,
        bool canConvert = false)
    {
        InitializeComponent();
        _sales = sales;
        _printing = printing;
        ConvertButton.Visibility = canConvert
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The first page loads once the window is shown, not inside the constructor.
        Loaded += async (_, _) => await LoadPageAsync();
    }

    /// <summary>
    /// Set only by a successful PrepareAsync, together with ConversionType, just before
    /// DialogResult is set to true.
    /// </summary>
    public ProformaConversionDraft? ConversionDraft { get; private set; }
    public SalesDocumentType ConversionType { get; private set; }

    private async Task LoadPageAsync(long? before = null)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        IsEnabled = false;
        FeedbackHost.Clear(Feedback);
        try
        {
            // When this call returns true, the Next button is hidden and the cursor-based load
            // below is skipped; load errors from it are reported through the failed callback
            // instead of the catch blocks.
            if (await GridReadBinding.LoadAsync(
                    DocumentsGrid,
                    _sales.ListProformasPageAsync,
                    failed: ex => FeedbackHost.Show(
                        Feedback,
                        AppMessageKind.Error,
                        ApiErrorMapper.FromException(
                            ex,
                            "Proformas.LoadFailed"))))
            {
                NextButton.Visibility = Visibility.Collapsed;
                return;
            }

            _page = await _sales.ListProformasAsync(before);
            DocumentsGrid.ItemsSource = _page;
            // A full page of 50 rows may have more after it, so Next stays enabled; a page of,
            // say, 37 rows is taken as the last one and disables it.
            NextButton.IsEnabled = _page.Count == 50;
        }
        catch (OperationCanceledException)
        {
            // Cancelled; nothing to report.
        }
        catch (SalesApiException ex)
        {
            // Known API error codes map to their own message, with Proformas.LoadFailed as the
            // fallback key.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(ex.Code, "Proformas.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.Text("Proformas.LoadFailed"));
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }

    private async void First_Click(object sender, RoutedEventArgs e) =>
        await LoadPageAsync();

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page.Count > 0)
        {
            // The last row's DocumentId becomes the before cursor, so the next request starts
            // after it; with an empty page nothing is requested.
            await LoadPageAsync(_page[^1].DocumentId);
        }
    }

    private async void Preview_Click(object sender, RoutedEventArgs e) =>
        await RenderAsync(0);

    private async void Print_Click(object sender, RoutedEventArgs e) =>
        await RenderAsync(1);

    private async void Export_Click(object sender, RoutedEventArgs e) =>
        await RenderAsync(2);

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        // With no context menu attached, the click does nothing.
        if (ConvertButton.ContextMenu is not { } menu)
        {
            return;
        }

        menu.PlacementTarget = ConvertButton;
        menu.IsOpen = true;
    }

    private async void ConvertDelivery_Click(object sender, RoutedEventArgs e) =>
        await PrepareAsync(SalesDocumentType.Delivery);

    private async void ConvertInvoice_Click(object sender, RoutedEventArgs e) =>
        await PrepareAsync(SalesDocumentType.Invoice);

    private async Task PrepareAsync(SalesDocumentType type)
    {
        // The visibility check keeps conversion off when the constructor hid the button, even if a
        // menu handler still fires.
        if (_busy || ConvertButton.Visibility != Visibility.Visible
            || DocumentsGrid.SelectedItem is not ProformaSummary proforma)
        {
            return;
        }

        _busy = true;
        IsEnabled = false;
        FeedbackHost.Clear(Feedback);
        try
        {
            // The draft and type are stored before DialogResult is set, so both are ready for the
            // caller when the dialog closes; on failure neither is set and the window stays open.
            ConversionDraft = await _sales
                .PrepareProformaConversionAsync(proforma.DocumentId);
            ConversionType = type;
            DialogResult = true;
        }
        catch (SalesApiException ex)
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(ex.Code, "Proformas.LoadFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.Text("Proformas.LoadFailed"));
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// The action code comes from the buttons: 0 previews, 1 prints, and any other value exports.
    /// </summary>
    private async Task RenderAsync(int action)
    {
        if (_busy || DocumentsGrid.SelectedItem is not ProformaSummary proforma)
        {
            return;
        }

        _busy = true;
        IsEnabled = false;
        FeedbackHost.Clear(Feedback);
        try
        {
            if (action == 0)
            {
                await DocumentPdfFileActions.PreviewAsync(
                    _printing,
                    proforma.DocumentId);
            }
            else if (action == 1)
            {
                await DocumentPdfFileActions.PrintAsync(
                    _printing,
                    proforma.DocumentId,
                    null);
            }
            else
            {
                await DocumentPdfFileActions.ExportAsync(
                    _printing,
                    proforma.DocumentId);
            }
        }
        catch (DocumentPdfApiException ex)
        {
            // PDF API errors map by code, with Documents.PrintFailed as the fallback key.
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.ToMessage(ex.Code, "Documents.PrintFailed"));
        }
        catch
        {
            FeedbackHost.Show(
                Feedback,
                AppMessageKind.Error,
                ApiErrorMapper.Text("Documents.PrintFailed"));
        }
        finally
        {
            // Reset in finally so a failed render leaves the window usable.
            _busy = false;
            IsEnabled = true;
        }
    }
}
