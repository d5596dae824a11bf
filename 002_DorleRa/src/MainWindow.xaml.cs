using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Runtime;
using DorleRa.CreditNotes;
using DorleRa.Dashboard;
using DorleRa.Ops;
using DorleRa.Shared.Shell;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.Updates;
using DorleRa.Shared.UserFeedback;
using DorleRa.Shell;
using DorleRa.Treasury;
using DorleRa.Workspace;

namespace DorleRa;

/// <summary>
/// The signed-in shell: navigation by group, one workspace tab per open module, a global search
/// that hands its term to the searchable modules, and the licence, update and session actions.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Navigation order; keys without a compiled module (ModuleCatalog or the shell's own list)
    /// are not shown.
    /// </summary>
    private static readonly (string Key, string[] Modules)[] Navigation =
    [
        ("general", ["dashboard"]),
        ("Nav.Operations", ["sales", "pos", "transactions", "purchases", "credit-notes"]),
        ("Nav.Management", ["products", "inventory", "inventory-count", "customers", "suppliers"]),
        ("Nav.Finance", ["payments", "expenses", "treasury", "reports"]),
        ("Nav.System", ["settings", "users", "backup", "audit", "ops", "about"])
    ];

    private static readonly string[] SearchableModules = ["transactions", "products", "customers", "suppliers"];

    /// <summary>
    /// Modules the shell hosts besides the catalog.
    /// </summary>
    private static readonly ModuleDescriptor[] ShellModules =
    [
        new("dashboard", "Menu.Dashboard", "Nav.General", "dashboard", OpenDashboard),
        new("treasury", "Menu.Treasury", "Nav.Finance", "treasury", s => new TreasuryView(s)),
        new("credit-notes", "Menu.CreditNotes", "Nav.Operations", "credit-notes", s => new CreditNotesHubView(s)),
        new("ops", "Menu.Ops", "Nav.System", "ops", s => new OpsView(s))
    ];

    /// <summary>
    /// The dashboard loads for the session's permissions; its quick actions open their modules.
    /// </summary>
    private static DashboardView OpenDashboard(AuthSession session)
    {
        var view = new DashboardView();
        view.Configure(session, new HashSet<string>(session.User.Permissions, StringComparer.OrdinalIgnoreCase));
        view.ActionRequested += (_, item) => (Window.GetWindow(view) as MainWindow)?.OpenModule(item.Key);
        view.Loaded += async (_, _) => await view.LoadAsync();
        return view;
    }

    private readonly AuthSession _session;
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ObservableCollection<WorkspaceTab> _tabs = new();
    private readonly ShellUiPrefs _prefs = ShellUiPrefs.Load();
    private readonly ClientUpdateService _updates;
    private bool _endingSession;

    public MainWindow(AuthSession session)
    {
        InitializeComponent();
        _session = session;
        UserText.Text = string.IsNullOrWhiteSpace(session.User.FullName) ? session.User.Username : session.User.FullName;
        SidebarColumn.Width = new GridLength(_prefs.SidebarWidth);
        NavGroupsList.ItemsSource = BuildNavGroups();
        WorkspaceTabs.ItemsSource = _tabs;
        _tabs.CollectionChanged += (_, _) => ShowWorkspaceState();
        ShowWorkspaceState();
        _updates = new ClientUpdateService(_settings.Updates);
        _updates.StatusChanged += (_, status) => UpdateText.Text = status.Message;
        Loaded += async (_, _) =>
        {
            if (Find("dashboard") is not null) OpenModule("dashboard");
            await RefreshStatusAsync();
            await _updates.CheckOnStartupAsync(this);
        };
    }

    /// <summary>
    /// True while any open tab or module window holds unsaved edits.
    /// </summary>
    public bool HasPendingRuntimeEdits => UnsavedChangesGuard.HasPendingEdits(
        _tabs.Select(tab => (object)tab.Content)
            .Concat(OwnedWindows.OfType<ModuleWindow>().Select(window => window.ModuleContent.Content)));

    /// <summary>
    /// A restore replaces every record, so it is refused while edits are pending.
    /// </summary>
    public bool ConfirmDatabaseRestore()
    {
        if (!HasPendingRuntimeEdits) return true;
        AppDialog.ShowWarning(this, Text("Shell.SaveBeforeRestore"), Text("Menu.Backup"));
        return false;
    }

    /// <summary>
    /// Returns to sign-in against the restored data, showing the restore outcome there.
    /// </summary>
    public void EndSessionAfterDatabaseRestore(string title, string message) => EndSession(title, message);

    /// <summary>
    /// Closes the module's tab so that another document can take its place; false when the user
    /// keeps unsaved edits there.
    /// </summary>
    public bool PrepareWorkspaceModuleForReplacement(string moduleKey)
    {
        var tab = _tabs.FirstOrDefault(t => string.Equals(t.Key, moduleKey, StringComparison.OrdinalIgnoreCase));
        if (tab is null) return true;
        if (tab.Content is IHasUnsavedChanges { HasUnsavedChanges: true } && !UnsavedChangesGuard.ConfirmDiscard(this))
            return false;
        _tabs.Remove(tab);
        return true;
    }

    /// <summary>
    /// The API refused for want of a licence: the gate opens over the shell, and closing it
    /// without a licence ends the application.
    /// </summary>
    public void ShowLicenseGateForApiBlock()
    {
        var gate = new LicenseGateWindow(AppSettings.Load(), true) { Owner = this };
        if (gate.ShowDialog() != true && Application.Current is App app) app.RequestShutdown();
    }

    private IReadOnlyList<NavGroup> BuildNavGroups()
    {
        var groups = new List<NavGroup>();
        foreach (var (key, modules) in Navigation)
        {
            var items = modules.Select(Find).OfType<ModuleDescriptor>()
                .Select(module => new NavItem(Text(module.TitleKey), module.Key, Permission(module.Key), Text(module.TitleKey)[..1]))
                .Where(item => item.Permission.Length == 0 || _session.User.Permissions.Contains(item.Permission, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (items.Length > 0)
                groups.Add(new NavGroup(key == "general" ? "" : Text(key), key, Text(key)[..1], items) { IsFlyoutOpen = true });
        }
        return groups;
    }

    private static string Permission(string moduleKey) => moduleKey switch
    {
        "about" => "",
        "inventory-count" => "inventory.count.view",
        "backup" => "backup.restore",
        "treasury" => "treasury.history.view",
        "credit-notes" => "credit_notes.view",
        _ => moduleKey + ".view"
    };

    private static ModuleDescriptor? Find(string key) =>
        ModuleCatalog.TryGet(key, out var descriptor) ? descriptor
            : ShellModules.FirstOrDefault(module => module.Key == key);

    /// <summary>
    /// Selects the module's tab, opening it first if needed; null for an unknown module.
    /// </summary>
    internal UIElement? OpenModule(string key)
    {
        var tab = _tabs.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        if (tab is null)
        {
            if (Find(key) is not { } module) return null;
            var title = Text(module.TitleKey);
            tab = new WorkspaceTab(module, title, Text(module.CategoryKey) + " / " + title, module.Factory(_session));
            _tabs.Add(tab);
        }
        WorkspaceTabs.SelectedItem = tab;
        return tab.Content;
    }

    private void ShowWorkspaceState()
    {
        WorkspaceTabs.Visibility = _tabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyWorkspaceText.Visibility = _tabs.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            using var status = new ShellStatusService(_settings);
            var snapshot = await status.GetSnapshotAsync(CancellationToken.None);
            LicenseText.Text = snapshot.LicenseText;
            ConnectivityText.Text = snapshot.ConnectivityText + " · " + snapshot.VersionText;
        }
        catch (Exception exception)
        {
            StartupDiagnostics.LogException("shell_status_failed", exception);
        }
    }

    private void NavItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key }) OpenModule(key);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: WorkspaceTab tab }) return;
        if (tab.Content is IHasUnsavedChanges { HasUnsavedChanges: true } && !UnsavedChangesGuard.ConfirmDiscard(this)) return;
        _tabs.Remove(tab);
    }

    /// <summary>
    /// Catalog modules can also run in a window of their own, beside the workspace.
    /// </summary>
    private void DetachTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: WorkspaceTab tab })
            new ModuleWindow(tab.Key, tab.Title, _session) { Owner = this }.Show();
    }

    private void GlobalSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var term = GlobalSearchBox.Text.Trim();
        var results = term.Length == 0 ? [] : SearchableModules
            .Select(Find).OfType<ModuleDescriptor>()
            .Where(module => _session.User.Permissions.Contains(Permission(module.Key), StringComparer.OrdinalIgnoreCase))
            .Select(module => new GlobalSearchResult(term, Text(module.TitleKey), Text("Shell.SearchIn"), module.Icon,
                "Brush.Accent", "Brush.InfoSoft", module.Key, term))
            .ToArray();
        GlobalSearchResults.ItemsSource = results;
        GlobalSearchPopup.IsOpen = results.Length > 0;
    }

    private void GlobalSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && GlobalSearchPopup.IsOpen)
        {
            GlobalSearchResults.SelectedIndex = 0;
            (GlobalSearchResults.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
        }
        else if (e.Key == Key.Enter && GlobalSearchResults.Items.Count > 0)
        {
            OpenSearchResult((GlobalSearchResult)GlobalSearchResults.Items[0]);
        }
    }

    private void GlobalSearchResults_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (GlobalSearchResults.SelectedItem is GlobalSearchResult result) OpenSearchResult(result);
    }

    private void GlobalSearchResults_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GlobalSearchResults.SelectedItem is GlobalSearchResult result) OpenSearchResult(result);
    }

    private void OpenSearchResult(GlobalSearchResult result)
    {
        GlobalSearchPopup.IsOpen = false;
        if (OpenModule(result.ModuleKey) is IPresetSearchView view) view.PresetSearch(result.PresetTerm);
    }

    private void Sidebar_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _prefs.SidebarWidth = SidebarColumn.ActualWidth;
        _prefs.Save();
    }

    private async void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseManagementWindow(_settings) { Owner = this }.ShowDialog();
        await RefreshStatusAsync();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (HasPendingRuntimeEdits && !UnsavedChangesGuard.ConfirmDiscard(this)) return;
        EndSession(null, null);
    }

    /// <summary>
    /// Sign-in becomes the main window before this one closes, so the application keeps running.
    /// </summary>
    private void EndSession(string? title, string? message)
    {
        _endingSession = true;
        foreach (var window in OwnedWindows.OfType<Window>().ToArray()) window.Close();
        var login = new LoginWindow();
        Application.Current.MainWindow = login;
        login.Show();
        if (title is not null) login.ShowSessionNotice(title, message);
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_endingSession) UnsavedChangesGuard.ConfirmWindowClose(this, e, HasPendingRuntimeEdits);
        base.OnClosing(e);
    }

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
