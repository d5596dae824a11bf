/*
 * Implements the settings screen and its unsaved-changes contract. The constructor builds the
 * settings API client, the option lists and grid combo sources, the network section and change
 * tracking. On Loaded, LoadAsync applies the server settings, then the network and remote-access
 * sections, then clears the dirty flag. Saving checks the form locally, sends one combined
 * settings request, then saves the network configuration and local ticket preferences and
 * reapplies the results. _isApplying keeps MarkChanged quiet while Apply fills the controls, and
 * _hasUnsavedChanges backs HasUnsavedChanges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Services;
using GarviLio.Pro.Core.Settings;
using GarviLio.Pro.Core.Shared;
using DorleRa.Documents;
using DorleRa.Products;
using DorleRa.Runtime;
using DorleRa.Shared.Layout;
using DorleRa.Shared.Printing;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Settings;

public partial class SettingsView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Service controller bound to the "DorleRaApi" service name; install, start, stop and
    /// status all act on that one service.
    /// </summary>
    private readonly ApiServiceController _serviceController = new("DorleRaApi");
    /// <summary>
    /// Writes this machine's desktop settings and reports whether local API machine settings exist;
    /// SaveNetworkAsync uses both.
    /// </summary>
    private readonly MachineConfigurationWriter _machineConfiguration = new();
    /// <summary>
    /// Holds a previously verified API endpoint, which client mode prefers when it is not local.
    /// </summary>
    private readonly VerifiedApiEndpointStore _verifiedEndpointStore = new();
    private readonly DorleRa.Ops.MachineFingerprintService _fingerprint = new();
    /// <summary>
    /// Stays null until InitializeNetwork runs; network methods skip their server calls while it is
    /// null.
    /// </summary>
    private NetworkApiClient? _networkApi;
    /// <summary>
    /// The last configuration saved by SaveNetworkAsync or loaded by a reload. SaveButton_Click
    /// reapplies it after Apply(saved).
    /// </summary>
    private NetworkConfigurationItem? _networkConfiguration;
    /// <summary>
    /// Set only after an https mobile access URL loads. Copy uses it, and its null state decides
    /// whether the renewal button appears.
    /// </summary>
    private string? _remoteAccessUrl;
    private bool _remoteAccessLoading;
    /// <summary>
    /// Fixed at construction from the session role. It gates the remote-access tab and every
    /// remote-access handler.
    /// </summary>
    private bool _remoteAccessAdmin;
    private AuthSession? _backgroundSetupSession;
    private bool _mobileRenewalRunning;
    public ObservableCollection<NetworkNodeViewModel> NetworkNodes { get; } = new();
    public ObservableCollection<NetworkDiagnosticViewModel> NetworkDiagnostics { get; } = new();
    /// <summary>
    /// Starts empty and is replaced in InitializeNetwork.
    /// </summary>
    public IReadOnlyCollection<SettingsOption> NetworkModeOptions { get; private set; } = Array.Empty<SettingsOption>();
    /// <summary>
    /// Fetches the configuration and then loads the node grid through GridReadBinding, reporting
    /// load errors in the banner. If the node load fails, the configuration is fetched again with
    /// true as the argument before it is stored and applied.
    /// </summary>
    private async Task ReloadNetworkConfigurationAsync()
    {
        if (_networkApi is null) return;
        var configuration = await _networkApi.GetConfigurationAsync(false);
        var loaded = await Shared.Grids.GridReadBinding.LoadAsync<NetworkNodeViewModel>(
            NetworkNodesGrid,
            async (query, ct) => (await _networkApi.ReadNodesPageAsync(query, ct))
                .Select(x => new NetworkNodeViewModel(x)),
            failed: ex => FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                ApiErrorMapper.FromException(ex, "Settings.LoadFailed")));
        if (!loaded) configuration = await _networkApi.GetConfigurationAsync(true);
        _networkConfiguration = configuration;
        ApplyNetwork(configuration);
    }
    private readonly UiLanguageStore _languageStore = new();
    private readonly SettingsApiClient _api;
    /// <summary>
    /// Set while SelectCurrentLanguage picks the stored language, so the selection handler does not
    /// save or show a restart message.
    /// </summary>
    private bool _languageInitializing;
    private byte[]? _logoBytes;
    private string? _logoFileName;
    private string? _logoContentType;
    /// <summary>
    /// Label layout JSON, passed through unchanged to the layout editor and to the save request.
    /// </summary>
    private string _labelLayoutJson;
    /// <summary>
    /// True while Apply fills the controls, so MarkChanged does not count programmatic changes as
    /// edits.
    /// </summary>
    private bool _isApplying;
    private bool _hasUnsavedChanges;

    public SettingsView(AuthSession session)
    {
        // Must run first so the named controls exist before the code below sets them up.
        InitializeComponent();
        _api = new SettingsApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
        // The role must equal "admin" exactly for remote access to appear.
        _remoteAccessAdmin = session.User.RoleId == "admin";
        _backgroundSetupSession = session;
        RemoteAccessTab.Visibility = _remoteAccessAdmin ? Visibility.Visible : Visibility.Collapsed;
        PrintProfiles = new ObservableCollection<PrintProfileViewModel>();
        DocumentSeries = new ObservableCollection<DocumentSeriesViewModel>();
        LayoutOptions =
        [
            new("standard", Text("Settings.LayoutStandard")),
            new("compact", Text("Settings.LayoutCompact")),
            new("thermal", Text("Settings.LayoutThermal"))
        ];
        PaperOptions =
        [
            new("a4", Text("Settings.PaperA4")),
            new("ticket_80", Text("Settings.PaperTicket80"))
        ];
        // Starts with installed printers only. Apply rebuilds the list to include printer names
        // from the saved settings.
        PrinterOptions = BuildPrinterOptions();
        PeriodOptions =
        [
            new("yearly", Text("Settings.PeriodYearly")),
            new("monthly", Text("Settings.PeriodMonthly"))
        ];
        // The option lists above must exist before these calls bind them to grid columns.
        ConfigurePrintGridOptions();
        ConfigureDocumentSeriesGridOptions();
        InitializeNetwork(session);
        LabelPrinterBox.ItemsSource = PrinterOptions;
        SelectCurrentLanguage();
        // Runs after setup so every TextBox in the logical tree marks the form dirty when edited.
        TrackTextChanges(this);
        TicketEditor.ValueChanged += (_, _) => MarkChanged();
        LabelSymbologyBox.SelectionChanged += (_, _) => MarkChanged();
        LabelPrinterBox.SelectionChanged += (_, _) => MarkChanged();
        LabelShowNameBox.Checked += (_, _) => MarkChanged();
        LabelShowNameBox.Unchecked += (_, _) => MarkChanged();
        LabelShowPriceBox.Checked += (_, _) => MarkChanged();
        LabelShowPriceBox.Unchecked += (_, _) => MarkChanged();
        LabelShowBarcodeTextBox.Checked += (_, _) => MarkChanged();
        LabelShowBarcodeTextBox.Unchecked += (_, _) => MarkChanged();
        Loaded += SettingsView_Loaded;
    }

    public bool HasUnsavedChanges => _hasUnsavedChanges;
    public ObservableCollection<PrintProfileViewModel> PrintProfiles { get; }
    public ObservableCollection<DocumentSeriesViewModel> DocumentSeries { get; }
    public IReadOnlyCollection<SettingsOption> LayoutOptions { get; }
    public IReadOnlyCollection<SettingsOption> PaperOptions { get; }
    public IReadOnlyCollection<SettingsOption> PrinterOptions { get; private set; }
    public IReadOnlyCollection<SettingsOption> PeriodOptions { get; }

    /// <summary>
    /// Loading is deferred to the Loaded event and runs every time that event fires.
    /// </summary>
    private async void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>
    /// A failure in the settings or network steps shows LoadFailed and leaves the dirty flag
    /// unchanged. LoadRemoteAccessAsync handles its own errors.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            Apply(await _api.GetAsync());
            await LoadNetworkAsync();
            await LoadRemoteAccessAsync();
            _hasUnsavedChanges = false;
            ClearStatus();
        }
        catch
        {
            ShowStatus(Text("Settings.LoadFailed"), isError: true);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Commits any open cell and row edits in both grids so typed values reach the view models
        // before they are checked.
        PrintProfilesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        PrintProfilesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        DocumentSeriesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        DocumentSeriesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        // The checks run in order, and the first failure shows its message and stops the save,
        // moving focus to the field where it applies.
        if (!UiNumberParser.TryReadNonNegativeDecimal(PurchaseVatBox.Text, out var purchaseVat)
            || !UiNumberParser.TryReadNonNegativeDecimal(SalesVatBox.Text, out var salesVat)
            || !UiNumberParser.TryReadNonNegativeDecimal(RoundingPrecisionBox.Text, out var roundingPrecision))
        {
            ShowStatus(Text("Settings.InvalidTaxSettings"), isError: true);
            return;
        }

        if (!IsValidAccent(AccentColorBox.Text))
        {
            ShowStatus(Text("Settings.InvalidBrandingSettings"), isError: true);
            AccentColorBox.Focus();
            return;
        }

        // Each print profile's default copy count must be 1–5.
        if (PrintProfiles.Any(x => x.DefaultCopies is < 1 or > 5))
        {
            ShowStatus(Text("Settings.InvalidPrintProfile"), isError: true);
            return;
        }

        // Label copies are parsed with the current culture and must be 1–100.
        if (!int.TryParse(LabelCopiesBox.Text, out var labelCopies) || labelCopies is < 1 or > 100)
        {
            ShowStatus(Text("Settings.InvalidProductLabelSettings"), isError: true);
            LabelCopiesBox.Focus();
            return;
        }

        if (!TryReadLabelSize(out var labelSize))
        {
            ShowStatus(Text("Settings.InvalidProductLabelSettings"), isError: true);
            LabelWidthBox.Focus();
            return;
        }

        // Every series needs a name, a valid prefix, padding of 1–12 and a period of yearly or
        // monthly.
        if (DocumentSeries.Any(x => string.IsNullOrWhiteSpace(x.Name) || !IsValidSeriesPrefix(x.Prefix)
            || x.SequencePadding is < 1 or > 12
            || x.PeriodKind is not ("yearly" or "monthly")))
        {
            ShowStatus(Text("Settings.InvalidDocumentSeries"), isError: true);
            return;
        }

        try
        {
            // Normalize sends blank optional fields as null. The legal name is sent as typed, and
            // series prefixes are trimmed and upper-cased.
            var saved = await _api.SaveAsync(new SaveAppSettingsRequest(
                new SaveCompanyLegalProfileRequest(
                    LegalNameBox.Text,
                    Normalize(TradeNameBox.Text),
                    Normalize(LegalFormBox.Text),
                    Normalize(ActivityNatureBox.Text),
                    Normalize(CapitalSocialBox.Text),
                    Normalize(RcBox.Text),
                    Normalize(NifBox.Text),
                    Normalize(NisBox.Text),
                    Normalize(AiBox.Text),
                    Normalize(AddressBox.Text),
                    Normalize(CityBox.Text),
                    "Algérie",
                    Normalize(PhoneBox.Text),
                    Normalize(FaxBox.Text),
                    Normalize(EmailBox.Text)),
                new SaveTaxSettingsRequest(
                    purchaseVat,
                    salesVat,
                    roundingPrecision),
                new SaveCompanyBrandingSettingsRequest(
                    _logoFileName,
                    _logoContentType,
                    _logoBytes,
                    AccentColorBox.Text.Trim(),
                    Normalize(FooterTextBox.Text),
                    Normalize(BankDetailsBox.Text)),
                PrintProfiles.Select(x => new SaveDocumentPrintProfileRequest(
                    x.DocumentTypeCode,
                    x.LayoutKind,
                    x.PaperKind,
                    x.IncludeLogo,
                    x.IncludeSignature,
                    x.ArchivePdfOnPost,
                    x.DefaultCopies,
                    Normalize(x.PrinterName))).ToArray(),
                new SaveProductLabelPrintSettingsRequest(
                    labelSize,
                    SelectedLabelSymbology(),
                    LabelShowNameBox.IsChecked == true,
                    LabelShowPriceBox.IsChecked == true,
                    LabelShowBarcodeTextBox.IsChecked == true,
                    labelCopies,
                    Normalize(SelectedLabelPrinter()),
                    _labelLayoutJson),
                DocumentSeries.Select(x => new SaveDocumentSeriesSettingsRequest(
                    x.Id,
                    x.Name,
                    x.Prefix.Trim().ToUpperInvariant(),
                    x.PeriodKind,
                    x.SequencePadding)).ToArray()));
            // Runs only after the main settings are saved. If it throws, the main settings are
            // already stored and the form is not reapplied. Its true result chooses the
            // restart-required message.
            var networkModeChanged = await SaveNetworkAsync();
            await new ThermalTicketPreferences().SaveAsync(TicketEditor.Value);
            Apply(saved);
            // Puts the saved network configuration back into the controls after Apply has
            // refreshed the rest of the form.
            if (_networkConfiguration is not null) ApplyNetwork(_networkConfiguration);
            _hasUnsavedChanges = false;
            ShowStatus(networkModeChanged
                ? Text("Settings.NetworkModeSavedRestartRequired")
                : Text("Settings.Saved"), isError: false);
        }
        catch (SettingsApiException ex) when (ex.Code == "invalid_ticket_print_settings")
        {
            ShowStatus(DorleRa.Shared.UserFeedback.ApiErrorMapper.ToMessage(
                ex.Code, "Feedback.UnknownError"), isError: true);
        }
        catch (SettingsApiException ex)
        {
            // Maps server codes and the local network codes thrown by SaveNetworkAsync and
            // ResolveMachineBaseUrl to messages. Unknown codes show SaveFailed.
            var message = ex.Code switch
            {
                "company_legal_profile_incomplete" => Text("Settings.CompanyIncomplete"),
                "invalid_tax_settings" => Text("Settings.InvalidTaxSettings"),
                "invalid_branding_settings" => Text("Settings.InvalidBrandingSettings"),
                "invalid_print_profile" => Text("Settings.InvalidPrintProfile"),
                "invalid_product_label_settings" => Text("Settings.InvalidProductLabelSettings"),
                "invalid_document_series" => Text("Settings.InvalidDocumentSeries"),
                "license_network_required" => Text("Settings.NetworkLicenseRequired"),
                "invalid_network_port" => Text("Settings.NetworkInvalidPort"),
                "invalid_network_client_limit" => Text("Settings.NetworkInvalidClientLimit"),
                "invalid_network_mode" => Text("Settings.NetworkInvalidMode"),
                "network_client_limit_reached" => Text("Settings.NetworkClientLimitReached"),
                "network_client_blocked" => Text("Settings.NetworkClientBlocked"),
                "network_not_enabled" => Text("Settings.NetworkNotEnabled"),
                "network_client_endpoint_required" => Text("Settings.NetworkClientEndpointRequired"),
                "network_local_setup_required" => Text("Settings.NetworkLocalSetupRequired"),
                _ => Text("Settings.SaveFailed")
            };
            ShowStatus(message, isError: true);
        }
        catch
        {
            ShowStatus(Text("Settings.SaveFailed"), isError: true);
        }
    }

    private void SelectLogoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Text("Settings.LogoFileFilter"),
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;

        var file = new FileInfo(dialog.FileName);
        // The limit is 1,048,576 bytes, and only .png, .jpg and .jpeg extensions are accepted,
        // without regard to case.
        if (file.Length > 1_048_576)
        {
            ShowStatus(Text("Settings.LogoTooLarge"), isError: true);
            return;
        }
        var contentType = file.Extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => null
        };
        if (contentType is null)
        {
            ShowStatus(Text("Settings.InvalidLogoType"), isError: true);
            return;
        }

        // The previous logo is kept so that a failed read or a failed decode in RenderLogo can
        // restore it.
        var previousLogoBytes = _logoBytes;
        var previousLogoFileName = _logoFileName;
        var previousLogoContentType = _logoContentType;
        try
        {
            _logoBytes = File.ReadAllBytes(dialog.FileName);
            _logoFileName = file.Name;
            _logoContentType = contentType;
            RenderLogo();
        }
        catch (Exception)
        {
            _logoBytes = previousLogoBytes;
            _logoFileName = previousLogoFileName;
            _logoContentType = previousLogoContentType;
            RenderLogo();
            ShowStatus(Text("Settings.InvalidLogoType"), isError: true);
            return;
        }
        MarkChanged();
        ClearStatus();
    }

    private void RemoveLogoButton_Click(object sender, RoutedEventArgs e)
    {
        _logoBytes = null;
        _logoFileName = null;
        _logoContentType = null;
        RenderLogo();
        MarkChanged();
    }

    /// <summary>
    /// Fills every control from a server response while _isApplying keeps the form clean. The
    /// ticket editor is loaded from local preferences, not from the response. The VAT format "0.##"
    /// turns 19 into "19" and 9.5 into "9.5"; rounding precision keeps up to six decimals.
    /// </summary>
    private void Apply(AppSettingsResponse settings)
    {
        _isApplying = true;
        TicketEditor.Apply(new ThermalTicketPreferences().Load());
        LegalNameBox.Text = settings.Company.LegalName;
        TradeNameBox.Text = settings.Company.TradeName ?? "";
        LegalFormBox.Text = settings.Company.LegalForm ?? "";
        ActivityNatureBox.Text = settings.Company.ActivityNature ?? "";
        RcBox.Text = settings.Company.Rc ?? "";
        NifBox.Text = settings.Company.Nif ?? "";
        NisBox.Text = settings.Company.Nis ?? "";
        AiBox.Text = settings.Company.Ai ?? "";
        AddressBox.Text = settings.Company.Address ?? "";
        CityBox.Text = settings.Company.City ?? "";
        PhoneBox.Text = settings.Company.Phone ?? "";
        FaxBox.Text = settings.Company.Fax ?? "";
        CapitalSocialBox.Text = settings.Company.CapitalSocial ?? "";
        EmailBox.Text = settings.Company.Email ?? "";
        PurchaseVatBox.Text = settings.Tax.DefaultPurchaseVatRate.ToString("0.##", UiDisplayFormat.Culture);
        SalesVatBox.Text = settings.Tax.DefaultSalesVatRate.ToString("0.##", UiDisplayFormat.Culture);
        RoundingPrecisionBox.Text = settings.Tax.RoundingPrecision.ToString("0.######", UiDisplayFormat.Culture);
        _logoBytes = settings.Branding.LogoBytes;
        _logoFileName = settings.Branding.LogoFileName;
        _logoContentType = settings.Branding.LogoContentType;
        AccentColorBox.Text = settings.Branding.HeaderAccentColor;
        FooterTextBox.Text = settings.Branding.FooterText ?? "";
        BankDetailsBox.Text = settings.Branding.BankDetails ?? "";
        RenderLogo();
        PrintProfiles.Clear();
        // Adds printer names used by the saved profiles and labels, so combos can show printers
        // that are not installed.
        PrinterOptions = BuildPrinterOptions(settings.PrintProfiles.Select(x => x.PrinterName)
            .Append(settings.ProductLabels.PrinterName));
        LabelPrinterBox.ItemsSource = PrinterOptions;
        ConfigurePrintGridOptions();
        foreach (var item in settings.PrintProfiles)
        {
            var viewModel = new PrintProfileViewModel(item);
            // Each new view model marks the form dirty when any of its properties changes.
            viewModel.PropertyChanged += PrintProfile_PropertyChanged;
            PrintProfiles.Add(viewModel);
        }
        SelectLabelSize(settings.ProductLabels.LabelSize);
        SelectLabelSymbology(settings.ProductLabels.BarcodeSymbology);
        LabelCopiesBox.Text = settings.ProductLabels.DefaultCopies.ToString(CultureInfo.CurrentCulture);
        SelectLabelPrinter(settings.ProductLabels.PrinterName);
        LabelShowNameBox.IsChecked = settings.ProductLabels.ShowProductName;
        LabelShowPriceBox.IsChecked = settings.ProductLabels.ShowSalePrice;
        LabelShowBarcodeTextBox.IsChecked = settings.ProductLabels.ShowBarcodeText;
        _labelLayoutJson = settings.ProductLabels.LayoutJson;

        DocumentSeries.Clear();
        foreach (var item in settings.DocumentSeries)
        {
            var viewModel = new DocumentSeriesViewModel(item);
            viewModel.PropertyChanged += DocumentSeries_PropertyChanged;
            DocumentSeries.Add(viewModel);
        }
        _hasUnsavedChanges = false;
        _isApplying = false;
    }

    /// <summary>
    /// A null or empty byte array clears the image and shows the no-logo text. Otherwise the image
    /// is decoded fully at EndInit, so the stream can be disposed, and frozen. Decode errors reach
    /// the caller.
    /// </summary>
    private void RenderLogo()
    {
        if (_logoBytes is null || _logoBytes.Length == 0)
        {
            LogoImage.Source = null;
            LogoStatusText.Text = Text("Settings.NoLogo");
            return;
        }
        using var memory = new MemoryStream(_logoBytes);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        LogoImage.Source = image;
        LogoStatusText.Text = string.Format(CultureInfo.CurrentCulture,
            Text("Settings.LogoSelected"), _logoFileName);
    }

    /// <summary>
    /// Combo columns are matched by position: first layout, second paper, third printer. With fewer
    /// than two columns, nothing is bound.
    /// </summary>
    private void ConfigurePrintGridOptions()
    {
        var comboColumns = PrintProfilesGrid.Columns.OfType<DataGridComboBoxColumn>().ToArray();
        if (comboColumns.Length < 2) return;
        comboColumns[0].ItemsSource = LayoutOptions;
        comboColumns[1].ItemsSource = PaperOptions;
        if (comboColumns.Length >= 3) comboColumns[2].ItemsSource = PrinterOptions;
    }

    private void ConfigureDocumentSeriesGridOptions()
    {
        var periodColumn = DocumentSeriesGrid.Columns.OfType<DataGridComboBoxColumn>().FirstOrDefault();
        if (periodColumn is not null) periodColumn.ItemsSource = PeriodOptions;
    }

    private void PrintProfile_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkChanged();
    }

    private void DocumentSeries_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarkChanged();
    }

    private void MarkChanged()
    {
        if (!_isApplying) _hasUnsavedChanges = true;
    }

    /// <summary>
    /// Selects the item whose Tag equals the stored language code. If nothing matches, the
    /// selection is left as it is.
    /// </summary>
    private void SelectCurrentLanguage()
    {
        _languageInitializing = true;
        var current = _languageStore.Load();
        foreach (var item in LanguageBox.Items.OfType<ComboBoxItem>())
            if (item.Tag as string == current) { LanguageBox.SelectedItem = item; break; }
        _languageInitializing = false;
    }

    /// <summary>
    /// Saves the language immediately, not through the Save button, and falls back to "fr-FR" when
    /// no tagged item is selected.
    /// </summary>
    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_languageInitializing) return;
        var code = (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "fr-FR";
        _languageStore.Save(code);
        ShowStatus(Text("Settings.LanguageRestartRequired"), isError: false);
    }

    private void ShowStatus(string message, bool isError)
        => DorleRa.Shared.UserFeedback.FeedbackHost.Show(StatusBanner, isError
            ? DorleRa.Shared.UserFeedback.AppMessageKind.Error
            : DorleRa.Shared.UserFeedback.AppMessageKind.Success, message);
    private void ClearStatus() => DorleRa.Shared.UserFeedback.FeedbackHost.Clear(StatusBanner);

    /// <summary>
    /// Walks the logical tree recursively once, at construction, so only TextBoxes present then are
    /// hooked.
    /// </summary>
    private void TrackTextChanges(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is TextBox textBox) textBox.TextChanged += (_, _) => MarkChanged();
            TrackTextChanges(child);
        }
    }

    /// <summary>
    /// Accepts '#' followed by six hex digits after trimming. For example, "#1A2B3C" passes and
    /// "#FFF" fails on length.
    /// </summary>
    private static bool IsValidAccent(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is { Length: 7 } && trimmed[0] == '#' && trimmed.Skip(1).All(Uri.IsHexDigit);
    }

    /// <summary>
    /// After trimming and upper-casing, a prefix must be 1–12 characters, start with an ASCII
    /// letter or digit, and use only letters, digits, '-', '_', '.' or '/'. "INV-A/" passes and
    /// "-A" fails.
    /// </summary>
    private static bool IsValidSeriesPrefix(string? value)
    {
        var trimmed = value?.Trim().ToUpperInvariant();
        return trimmed is { Length: >= 1 and <= 12 }
            && (char.IsAsciiLetterOrDigit(trimmed[0]))
            && trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '/');
    }

    private void EditLabelLayout_Click(object sender, RoutedEventArgs e)
    {
        // When the size fields are invalid, the editor opens at 58x40.
        if (!TryReadLabelSize(out var size)) size = "58x40";
        var result = ProductLabelLayoutEditor.Edit(_labelLayoutJson, size, Window.GetWindow(this));
        if (!result.Confirmed) return;
        _labelLayoutJson = result.Json;
        MarkChanged();
    }

    private void SelectLabelSize(string labelSize)
    {
        // An invalid stored size falls back to 58 by 40.
        if (!TryParseLabelSize(labelSize, out var width, out var height))
        {
            width = 58;
            height = 40;
        }
        LabelWidthBox.Text = width.ToString(CultureInfo.CurrentCulture);
        LabelHeightBox.Text = height.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Parses both boxes with the current culture and builds "WxH", so width 58 and height 40 give
    /// "58x40". It returns false with an empty string on bad or out-of-range input.
    /// </summary>
    private bool TryReadLabelSize(out string labelSize)
    {
        labelSize = "";
        if (!int.TryParse(LabelWidthBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var width)
            || !int.TryParse(LabelHeightBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var height)
            || !IsValidLabelSize(width, height))
            return false;
        labelSize = $"{width}x{height}";
        return true;
    }

    private static bool TryParseLabelSize(string? value, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Lower-casing lets "58X40" parse, and TrimEntries allows "58 x 40". The numbers are
        // parsed with the invariant culture.
        var parts = value.Trim().ToLowerInvariant().Split('x', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
            && IsValidLabelSize(width, height);
    }

    /// <summary>
    /// Width must be 20–120 and height 10–80, inclusive.
    /// </summary>
    private static bool IsValidLabelSize(int width, int height)
        => width is >= 20 and <= 120 && height is >= 10 and <= 80;

    /// <summary>
    /// With no tagged selection, "auto" is used.
    /// </summary>
    private string SelectedLabelSymbology()
        => (LabelSymbologyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";

    private void SelectLabelSymbology(string symbology)
    {
        foreach (var item in LabelSymbologyBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag as string == symbology)
            {
                LabelSymbologyBox.SelectedItem = item;
                return;
            }
        }
        // An unknown symbology selects the first item.
        LabelSymbologyBox.SelectedIndex = 0;
    }

    private string? SelectedLabelPrinter()
        => LabelPrinterBox.SelectedValue as string;

    private void SelectLabelPrinter(string? printerName)
    {
        // A blank name becomes "", which is the default-printer entry. An unlisted name rebuilds
        // the list from installed printers plus that one name.
        var code = Normalize(printerName) ?? "";
        if (PrinterOptions.All(x => x.Code != code))
            PrinterOptions = BuildPrinterOptions(new[] { code });
        LabelPrinterBox.ItemsSource = PrinterOptions;
        LabelPrinterBox.SelectedValue = code;
    }

    /// <summary>
    /// Combines installed and saved names, drops blanks, trims, removes duplicates ignoring case
    /// and sorts. The default-printer entry with code "" is then put first.
    /// </summary>
    private static IReadOnlyCollection<SettingsOption> BuildPrinterOptions(IEnumerable<string?>? savedPrinterNames = null)
    {
        var options = InstalledPrinterProvider.GetInstalledPrinterNames()
            .Concat(savedPrinterNames ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new SettingsOption(x, x))
            .ToList();
        options.Insert(0, new SettingsOption("", Text("Settings.DefaultPrinter")));
        return options;
    }

    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Looks up a string resource by key in the application resources and returns the key itself
    /// when none is found.
    /// </summary>
    internal static string Text(string key)
        => Application.Current.TryFindResource(key) as string ?? key;
}
