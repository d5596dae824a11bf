/*
 * Provides a supplier editor dialog, plus a small helper class for supplier display text. The
 * window works in edit mode when it is given an existing supplier and in create mode otherwise. It
 * fills the fields, then records a normalized signature of the form as its clean state. Save
 * checks the name, builds a request from trimmed values and calls either the create or the update
 * API. On success it stores SavedSupplier, resets the signature and closes with DialogResult true.
 * When the window closes, the current signature is compared with the clean one so the
 * unsaved-changes guard knows whether anything was edited.
 */
using GarviLio.Pro.Core.Suppliers;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shared.UnsavedChanges;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace DorleRa.Suppliers;

internal static class SupplierDisplayText
{
    /// <summary>
    /// Null, empty and whitespace-only values all become "-". Other values are trimmed, so " Acme "
    /// becomes "Acme".
    /// </summary>
    public static string ValueOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    public static string TranslateEntryType(string? entryType)
    {
        return GridReadLabelResources.Text("Grid.Label.SupplierEntry.", entryType, entryType);
    }

    public static string FriendlyError(string? code)
    {
        return ApiErrorMapper.ToMessage(code, "Suppliers.LoadFailed");
    }

    public static string Text(string key)
    {
        // Returns the key itself when no resource is found or the resource is not a string.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
}

public partial class SupplierEditorWindow : Window
{
    private readonly SuppliersApiClient _suppliersApi;
    private readonly SupplierDetailItem? _existingSupplier;
    /// <summary>
    /// Signature of the form at its last clean point. The constructor and a successful save update
    /// it, and OnClosing compares against it.
    /// </summary>
    private string _cleanSignature = "";

    public SupplierEditorWindow(SuppliersApiClient suppliersApi, SupplierDetailItem? existingSupplier = null)
    {
        InitializeComponent();
        _suppliersApi = suppliersApi;
        _existingSupplier = existingSupplier;

        if (_existingSupplier is not null)
        {
            Title = Text("Login.Brand") + " - " + _existingSupplier.Name;
            HeaderTitleText.Text = Text("Suppliers.EditSupplier");
            HeaderSubtitleText.Text = Text("Suppliers.EditSubtitle");
            NameBox.Text = _existingSupplier.Name;
            PhoneBox.Text = _existingSupplier.Phone ?? "";
            FaxBox.Text = _existingSupplier.Fax ?? "";
            EmailBox.Text = _existingSupplier.Email ?? "";
            AddressBox.Text = _existingSupplier.Address ?? "";
            LegalFormBox.Text = _existingSupplier.LegalForm ?? "";
            ActivityNatureBox.Text = _existingSupplier.ActivityNature ?? "";
            RcBox.Text = _existingSupplier.Rc ?? "";
            NifBox.Text = _existingSupplier.Nif ?? "";
            NisBox.Text = _existingSupplier.Nis ?? "";
            AiBox.Text = _existingSupplier.Ai ?? "";
            IsActiveBox.IsChecked = _existingSupplier.IsActive;
        }

        // Expands the additional section whenever the fax field has text, so a loaded fax value is
        // not hidden.
        Fields.IsAdditionalExpanded = !string.IsNullOrWhiteSpace(FaxBox.Text);
        // This must run after the fields are filled. Otherwise, opening an existing supplier and
        // closing it without edits would count as a change.
        _cleanSignature = CurrentSignature();
    }

    public SupplierDetailItem? SavedSupplier { get; private set; }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ClearFeedback();

        // The client-side name check shows the same message on the name field and in the form
        // banner, and it sends no request.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            var message = ApiErrorMapper.ToMessage("supplier_name_required", "Feedback.UnknownError");
            FeedbackHost.ShowField(NameBox, NameErrorText, message, true);
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, message);
            return;
        }

        // Disables the clicked button while the request is awaited. The finally block turns it
        // back on after both success and failure.
        var saveButton = sender as UIElement;
        if (saveButton is not null)
            saveButton.IsEnabled = false;

        try
        {
            var request = new SupplierSaveRequest(
                NameBox.Text.Trim(),
                Normalize(PhoneBox.Text),
                Normalize(FaxBox.Text),
                Normalize(EmailBox.Text),
                Normalize(AddressBox.Text),
                Normalize(LegalFormBox.Text),
                Normalize(ActivityNatureBox.Text),
                Normalize(RcBox.Text),
                Normalize(NifBox.Text),
                Normalize(NisBox.Text),
                IsActiveBox.IsChecked == true,
                Normalize(AiBox.Text)
            );

            var saved = _existingSupplier is null
                ? await _suppliersApi.CreateAsync(request)
                : await _suppliersApi.UpdateAsync(_existingSupplier.Id, request);

            SavedSupplier = saved;
            // Resetting the signature before Close makes OnClosing see a clean form, so a
            // successful save does not trigger the unsaved-changes prompt.
            _cleanSignature = CurrentSignature();
            DialogResult = true;
            Close();
        }
        catch (SuppliersApiException ex)
        {
            var message = ApiErrorMapper.ToMessage(ex.Code, "Suppliers.SaveFailed");
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, message);
            // When the server reports a missing name, that error is also marked on the name field.
            if (ex.Code == "supplier_name_required")
                FeedbackHost.ShowField(NameBox, NameErrorText, message, true);
        }
        catch (HttpRequestException)
        {
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, ApiErrorMapper.ToMessage("HttpRequestError", "Suppliers.SaveFailed"));
        }
        catch (TaskCanceledException)
        {
            // A cancelled or timed-out request shows the same message as an HTTP failure.
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, ApiErrorMapper.ToMessage("HttpRequestError", "Suppliers.SaveFailed"));
        }
        catch
        {
            // Any other exception falls back to the generic save-failed text.
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, ApiErrorMapper.Text("Suppliers.SaveFailed"));
        }
        finally
        {
            if (saveButton is not null)
                saveButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Passes the event args along with a dirty flag, so the guard can act on this close.
        UnsavedChangesGuard.ConfirmWindowClose(this, e, CurrentSignature() != _cleanSignature);
        base.OnClosing(e);
    }

    /// <summary>
    /// Example: "  " becomes null and " 0550 " becomes "0550". The save request and the signature
    /// use the same rule.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string CurrentSignature()
    {
        // Joins the eleven normalized text fields and the active flag ("1" or "0") with the U+001F
        // separator character. Because the values are normalized, edits that only add surrounding
        // whitespace do not change the signature.
        return string.Join('\u001F', new[]
        {
            Normalize(NameBox.Text) ?? "",
            Normalize(PhoneBox.Text) ?? "",
            Normalize(FaxBox.Text) ?? "",
            Normalize(EmailBox.Text) ?? "",
            Normalize(AddressBox.Text) ?? "",
            Normalize(LegalFormBox.Text) ?? "",
            Normalize(ActivityNatureBox.Text) ?? "",
            Normalize(RcBox.Text) ?? "",
            Normalize(NifBox.Text) ?? "",
            Normalize(NisBox.Text) ?? "",
            Normalize(AiBox.Text) ?? "",
            IsActiveBox.IsChecked == true ? "1" : "0"
        });
    }

    private void ClearFeedback()
    {
        FeedbackHost.ClearForm(FormMessageHost, FormMessageText);
        // The name field is the only field this window marks with its own error, so it is the only
        // field that gets cleared.
        FeedbackHost.ClearField(NameBox, NameErrorText);
    }

    private static string Text(string key) => ApiErrorMapper.Text(key);
}
