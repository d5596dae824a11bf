/*
 * WPF dialog that creates a new customer or edits the one passed in, then hands the server's
 * result back through SavedCustomer. The constructor fills the fields from the existing record and
 * snapshots a signature of the normalized field values. Save checks the name, builds a request,
 * calls create or update and closes with a true DialogResult. Any close compares the current
 * signature with the snapshot so the unsaved-changes guard can ask before discarding edits.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using GarviLio.Pro.Core.Customers;
using DorleRa.Shared.Forms;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Customers;

public partial class CustomerEditorWindow : Window
{
    private readonly CustomersApiClient _customersApi;
    private readonly CustomerDetailItem? _existingCustomer;
    /// <summary>
    /// Snapshot of the field values at the last point with nothing to save. It is taken once in the
    /// constructor and again after a successful save.
    /// </summary>
    private string _cleanSignature = "";

    public CustomerEditorWindow(
        CustomersApiClient customersApi,
        CustomerDetailItem? existingCustomer = null)
    {
        InitializeComponent();
        _customersApi = customersApi;
        _existingCustomer = existingCustomer;

        if (_existingCustomer is not null)
        {
            Title = $"{Text("Login.Brand")} - {_existingCustomer.Name}";
            HeaderTitleText.Text = Text("Customers.EditCustomer");
            HeaderSubtitleText.Text = Text("Customers.EditSubtitle");
            NameBox.Text = _existingCustomer.Name;
            PhoneBox.Text = _existingCustomer.Phone ?? "";
            EmailBox.Text = _existingCustomer.Email ?? "";
            FaxBox.Text = _existingCustomer.Fax ?? "";
            LegalFormBox.Text = _existingCustomer.LegalForm ?? "";
            ActivityNatureBox.Text = _existingCustomer.ActivityNature ?? "";
            AddressBox.Text = _existingCustomer.Address ?? "";
            RcBox.Text = _existingCustomer.Rc ?? "";
            NifBox.Text = _existingCustomer.Nif ?? "";
            NisBox.Text = _existingCustomer.Nis ?? "";
            AiBox.Text = _existingCustomer.Ai ?? "";
            IsActiveBox.IsChecked = _existingCustomer.IsActive;
        }

        // The additional section starts expanded only when the fax holds non-whitespace text, so a
        // stored fax is not hidden.
        Fields.IsAdditionalExpanded = !string.IsNullOrWhiteSpace(FaxBox.Text);
        // Taken after the fields are filled, so values loaded from the existing customer do not
        // count as changes.
        _cleanSignature = CurrentSignature();
    }

    /// <summary>
    /// Set only after a successful save. It stays null when the dialog is cancelled or saving
    /// fails.
    /// </summary>
    public CustomerDetailItem? SavedCustomer { get; private set; }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ClearFeedback();

        // Checked before any request. It reuses the server's error code so both paths show the
        // same message.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            var nameMessage = ApiErrorMapper.ToMessage("customer_name_required", "Feedback.UnknownError");
            FeedbackHost.ShowField(NameBox, NameErrorText, nameMessage, showInvalid: true);
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, nameMessage);
            return;
        }

        // The button stays disabled while the request is awaited to block double submits. The
        // finally block turns it back on.
        var saveButton = sender as UIElement;
        if (saveButton is not null)
            saveButton.IsEnabled = false;

        try
        {
            var request = new CustomerSaveRequest(
                NameBox.Text.Trim(),
                Normalize(PhoneBox.Text),
                Normalize(EmailBox.Text),
                Normalize(AddressBox.Text),
                Normalize(RcBox.Text),
                Normalize(NifBox.Text),
                Normalize(NisBox.Text),
                IsActiveBox.IsChecked == true,
                Normalize(FaxBox.Text),
                Normalize(LegalFormBox.Text),
                Normalize(ActivityNatureBox.Text),
                Normalize(AiBox.Text));

            // No existing customer means create. Otherwise the record is updated by its Id.
            var saved = _existingCustomer is null
                ? await _customersApi.CreateAsync(request)
                : await _customersApi.UpdateAsync(_existingCustomer.Id, request);

            SavedCustomer = saved;
            // Refreshed before Close so OnClosing finds no difference and does not prompt.
            _cleanSignature = CurrentSignature();
            DialogResult = true;
            Close();
        }
        catch (CustomersApiException ex)
        {
            var message = ApiErrorMapper.ToMessage(ex.Code, "Customers.SaveFailed");
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error, message);
            // Only this code also marks the name field. Other codes appear only in the form
            // message.
            if (ex.Code == "customer_name_required")
                FeedbackHost.ShowField(NameBox, NameErrorText, message, showInvalid: true);
        }
        catch (HttpRequestException)
        {
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error,
                ApiErrorMapper.ToMessage("HttpRequestError", "Feedback.UnknownError"));
        }
        catch (TaskCanceledException)
        {
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error,
                ApiErrorMapper.ToMessage("HttpRequestError", "Feedback.UnknownError"));
        }
        catch
        {
            FeedbackHost.ShowForm(FormMessageHost, FormMessageText, AppMessageKind.Error,
                ApiErrorMapper.Text("Customers.SaveFailed"));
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
        // The window counts as dirty when its signature differs from the snapshot. The guard may
        // set e.Cancel to keep the window open.
        DorleRa.Shared.UnsavedChanges.UnsavedChangesGuard.ConfirmWindowClose(
            this,
            e,
            CurrentSignature() != _cleanSignature);
        base.OnClosing(e);
    }

    /// <summary>
    /// Whitespace-only or null input becomes null, and anything else is trimmed: "  abc " gives
    /// "abc" and "   " gives null.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string CurrentSignature()
    {
        // The unit-separator character keeps fields from blending, so ("a","bc") and ("ab","c")
        // give different signatures. Empty and whitespace-only boxes both map to "", and an
        // unchecked or indeterminate checkbox both give "0".
        return string.Join(
            '\x1f',
            Normalize(NameBox.Text) ?? "",
            Normalize(PhoneBox.Text) ?? "",
            Normalize(EmailBox.Text) ?? "",
            Normalize(FaxBox.Text) ?? "",
            Normalize(LegalFormBox.Text) ?? "",
            Normalize(ActivityNatureBox.Text) ?? "",
            Normalize(AddressBox.Text) ?? "",
            Normalize(RcBox.Text) ?? "",
            Normalize(NifBox.Text) ?? "",
            Normalize(NisBox.Text) ?? "",
            Normalize(AiBox.Text) ?? "",
            IsActiveBox.IsChecked == true ? "1" : "0");
    }

    private void ClearFeedback()
    {
        FeedbackHost.ClearForm(FormMessageHost, FormMessageText);
        FeedbackHost.ClearField(NameBox, NameErrorText);
    }

    private static string Text(string key) => ApiErrorMapper.Text(key);
}
