/*
 * Drives a WPF screen for managing users and role permissions over UsersApiClient. It has three
 * editing areas: a create-user form, an editor for the user selected in the grid, and a checklist
 * of permissions for the role selected in the roles list. LoadAsync fetches roles and permissions,
 * then fills the user list through GridReadBinding, or through the paged navigator when that
 * returns false, and hands the results to ApplyReload. Each write is wrapped in
 * BeginMutation/EndMutation, which lock the page while one request runs, and most writes then call
 * LoadAsync(false). Baselines and the _restoringSelection flag let HasUnsavedChanges and the
 * selection handlers tell user edits apart from programmatic refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Users;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Cash;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Users;

public partial class UsersView : UserControl, IHasUnsavedChanges
{
    /// <summary>
    /// Set while code changes a selection itself, so the two selection-changed handlers ignore
    /// those events instead of asking to discard edits.
    /// </summary>
    bool _restoringSelection;
    bool _hasLoaded;
    /// <summary>
    /// Single in-flight write gate; LoadAsync does not set it, so a reload that runs inside a write
    /// still sees it as true.
    /// </summary>
    bool _isMutating;
    /// <summary>
    /// Role chosen in the create form at first load or after the last create; a different choice
    /// counts as an unsaved change.
    /// </summary>
    string? _createRoleBaseline;
    UserListItem? _selectedUser;
    RoleListItem? _permissionRole;
    /// <summary>
    /// Bumped on every roles-list selection so that a slower, older permission response can be
    /// recognised and dropped.
    /// </summary>
    int _permissionRequestVersion;
    /// <summary>
    /// Permission codes checked when the role's list was last loaded or saved, compared without
    /// regard to case.
    /// </summary>
    HashSet<string> _permissionBaseline = new(StringComparer.OrdinalIgnoreCase);
    readonly UsersApiClient _api;
    readonly UserPageNavigator _userPages;
    IReadOnlyCollection<RoleListItem> _roles = Array.Empty<RoleListItem>();
    IReadOnlyCollection<PermissionListItem> _permissions = Array.Empty<PermissionListItem>();
    List<PermissionOption> _permissionOptions = [];

    async void UsersPrevious_Click(object sender, RoutedEventArgs e) => await MoveUserPageAsync(-1);
    async void UsersNext_Click(object sender, RoutedEventArgs e) => await MoveUserPageAsync(1);

    /// <summary>
    /// Direction -1 or 1 moves one page; pending edits on the selected user must be confirmed away
    /// first.
    /// </summary>
    async Task MoveUserPageAsync(int direction)
    {
        if (_isMutating || _userPages.IsBusy) return;
        if (HasSelectedUserChanges && !ConfirmDiscard()) return;
        if (!BeginMutation()) return;
        // The load starts before the controls refresh, and the await sits inside try so the
        // finally block unlocks the page even when loading throws.
        var load = _userPages.LoadAsync(direction);
        UpdateUserPageControls();
        try
        {
            if (!await load) return;
            // The selection is cleared before ApplyReload, so no user from the previous page is
            // restored onto the new one.
            ClearSelectedUserIntent();
            ApplyReload(_roles, _permissions, _userPages.Page.Items);
            FeedbackHost.Clear(Feedback);
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.LoadFailed"));
        }
        finally
        {
            EndMutation();
            UpdateUserPageControls();
        }
    }

    void UpdateUserPageControls()
    {
        // The pager is shown here because the GridReadBinding path in LoadAsync collapses it.
        UsersPrevious.Visibility = UsersNext.Visibility = UsersPageText.Visibility = Visibility.Visible;
        UsersPrevious.IsEnabled = _userPages.CanPrevious; UsersNext.IsEnabled = _userPages.CanNext;
        UsersPageText.Text = string.Format(Text("Users.Page"), _userPages.PageNumber);
    }

    /// <summary>
    /// Any text in the create form counts as a change; the role check waits for the first load so
    /// an empty box before loading is not reported.
    /// </summary>
    public bool HasUnsavedChanges => UsernameBox.Text.Length > 0 || FullNameBox.Text.Length > 0
        || EmailBox.Text.Length > 0 || PasswordBox.Password.Length > 0
        || (_hasLoaded && RoleBox.SelectedValue?.ToString() != _createRoleBaseline)
        || HasSelectedUserChanges || HasPermissionChanges;

    /// <summary>
    /// Also true when the role picker is empty but the selected user has a role, because null
    /// differs from the user's RoleId.
    /// </summary>
    bool HasSelectedUserChanges => NewPasswordBox.Password.Length > 0
        || (_selectedUser is not null && SelectedRoleBox.SelectedValue?.ToString() != _selectedUser.RoleId);

    /// <summary>
    /// Set comparison: order and repeated codes do not matter, only which codes are checked.
    /// </summary>
    bool HasPermissionChanges => !_permissionBaseline.SetEquals(_permissionOptions
        .Where(p => p.IsChecked).Select(p => p.Code));

    bool ConfirmDiscard()
    {
        var window = Window.GetWindow(this);
        // With no hosting window the discard is refused, so callers keep the current edits.
        return window is not null && UnsavedChangesGuard.ConfirmDiscard(window);
    }

    bool BeginMutation()
    {
        // Returns false when a write is already running, so handlers reached by a second click
        // exit without sending a request.
        if (_isMutating) return false;
        _isMutating = true;
        ((UIElement)PageLayout.Content).IsEnabled = false;
        return true;
    }

    void EndMutation()
    {
        _isMutating = false;
        ((UIElement)PageLayout.Content).IsEnabled = true;
    }

    void RestoreSelection(System.Windows.Controls.Primitives.Selector selector, object? item)
    {
        // The flag is cleared in finally so a throwing assignment cannot leave both selection
        // handlers muted.
        _restoringSelection = true;
        try { selector.SelectedItem = item; }
        finally { _restoringSelection = false; }
    }

    void ApplyReload(IReadOnlyCollection<RoleListItem> roles, IReadOnlyCollection<PermissionListItem> permissions,
        IReadOnlyCollection<UserListItem> users, bool replaceUsers = true)
    {
        // Read before the ItemsSource swap below, since new item objects reset the selection; on
        // first load the first role becomes the default.
        var roleId = _hasLoaded ? RoleBox.SelectedValue?.ToString() : roles.FirstOrDefault()?.Id;
        // Keeps a role the user picked but has not yet applied, so a reload does not silently
        // discard it.
        var selectedRoleId = SelectedRoleBox.SelectedValue?.ToString();
        _restoringSelection = true;
        try
        {
            _roles = roles;
            _permissions = permissions;
            RoleBox.ItemsSource = roles;
            SelectedRoleBox.ItemsSource = roles;
            RolesList.ItemsSource = roles;
            RoleBox.SelectedValue = roleId;
            // Roles arrive as new objects, so the permission role is matched again by Id; if it is
            // gone, the list shows no selection.
            RolesList.SelectedItem = roles.FirstOrDefault(r => r.Id == _permissionRole?.Id);
            if (RolesList.SelectedItem is RoleListItem reloadedPermissionRole)
                _permissionRole = reloadedPermissionRole;
            // replaceUsers is false when GridReadBinding has already set the grid's items.
            if (replaceUsers) UsersGrid.ItemsSource = users;
            // Matched by Id, e.g. if user "u7" was selected before, the fresh "u7" record becomes
            // both the grid selection and _selectedUser.
            var restoredUser = users.FirstOrDefault(u => u.Id == _selectedUser?.Id);
            UsersGrid.SelectedItem = restoredUser;
            if (restoredUser is not null)
            {
                SelectedRoleBox.SelectedValue = selectedRoleId;
                _selectedUser = restoredUser;
                SelectedUserMetaText.Text = $"{restoredUser.RoleName} | {Text(restoredUser.IsActive ? "Users.Active" : "Users.Inactive")}";
                ToggleActiveButton.SetResourceReference(ContentProperty, restoredUser.IsActive ? "Users.Deactivate" : "Users.Activate");
            }
            // First load only: fix the create-role baseline and show an empty, disabled permission
            // list until a role is picked.
            if (!_hasLoaded)
            {
                _createRoleBaseline = roleId;
                _hasLoaded = true;
                SetPermissionOptions(Array.Empty<string>(), false);
                SavePermissionsButton.IsEnabled = false;
            }
            UsersCountText.Text = string.Format(Text("Users.Count"), users.Count);
        }
        finally
        {
            _restoringSelection = false;
        }
    }

    /// <summary>
    /// Passed to GridReadBinding.LoadAsync as a guard; refuses while a write runs, and on
    /// confirmation drops the selected user's pending edits.
    /// </summary>
    bool CanChangeUserGridCriteria()
    {
        if (_isMutating) return false;
        if (!HasSelectedUserChanges) return true;
        if (!ConfirmDiscard()) return false;
        ClearSelectedUserIntent();
        return true;
    }

    void ClearSelectedUserIntent()
    {
        // The previous flag value is restored rather than cleared, because this can run while
        // LoadAsync already holds the flag.
        var restore = _restoringSelection; _restoringSelection = true;
        try
        {
            _selectedUser = null; UsersGrid.SelectedItem = null; SelectedRoleBox.SelectedValue = null;
            NewPasswordBox.Clear(); SelectedUserText.Text = SelectedUserMetaText.Text = "";
        }
        finally { _restoringSelection = restore; }
    }

    public UsersView(AuthSession session)
    {
        InitializeComponent();
        // Each view gets its own client bound to the configured base URL and the session's access
        // token.
        _api = new UsersApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
        _userPages = new UserPageNavigator(_api.GetPageAsync, 50);
        // Runs on every Loaded event, and WPF raises it again each time the control is re-added to
        // the visual tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Writes pass clearFeedback false so their success message survives the reload.
    /// </summary>
    async Task LoadAsync(bool clearFeedback = true)
    {
        try
        {
            // Roles and permissions are fetched one after the other before the user list; a
            // failure in either skips the list load.
            var roles = await _api.GetRolesAsync();
            var permissions = await _api.GetPermissionsAsync();
            bool gridLoaded;
            // The flag stays set while the grid binding fills UsersGrid, so those selection events
            // do not reach the user-selection handler.
            _restoringSelection = true;
            try
            {
                gridLoaded = await GridReadBinding.LoadAsync<UserListItem>(
                    UsersGrid, _api.GetGridPageAsync,
                    (count, more) => UsersCountText.Text = GridReadBinding.CountText(count, more),
                    error => FeedbackHost.Show(Feedback, AppMessageKind.Error,
                        ApiErrorMapper.FromException(error, "Grid.LoadFailed")),
                    null, CanChangeUserGridCriteria);
                if (gridLoaded)
                {
                    // The users are read back from the grid, which the binding has already filled,
                    // so ApplyReload must not replace them.
                    var users = UsersGrid.ItemsSource.Cast<UserListItem>().ToArray();
                    ApplyReload(roles, permissions, users, replaceUsers: false);
                }
            }
            finally
            {
                _restoringSelection = false;
            }
            if (gridLoaded)
            {
                // Overwrites the plain count ApplyReload wrote with the binding's own status text.
                UsersCountText.Text = GridReadBinding.Status(UsersGrid);
                UsersPrevious.Visibility = UsersNext.Visibility = UsersPageText.Visibility = Visibility.Collapsed;
                if (clearFeedback) FeedbackHost.Clear(Feedback);
                return;
            }
            // Direction 0 reloads the navigator's current page; when it reports no load, the
            // method ends without touching the screen.
            if (!await _userPages.LoadAsync(0))
                return;
            ApplyReload(roles, permissions, _userPages.Page.Items);
            UpdateUserPageControls();
            if (clearFeedback) FeedbackHost.Clear(Feedback);
        }
        catch (OperationCanceledException) { }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.LoadFailed"));
        }
    }

    async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        // A blank full name falls back to the trimmed username.
        var fullName = string.IsNullOrWhiteSpace(FullNameBox.Text) ? username : FullNameBox.Text.Trim();
        var roleId = RoleBox.SelectedValue?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(roleId))
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.UsernameRoleRequired"));
            return;
        }
        // Passwords of fewer than 6 characters are refused here, before any request is sent.
        if (PasswordBox.Password.Length < 6)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.WeakPassword"));
            return;
        }
        if (!BeginMutation()) return;

        try
        {
            await _api.CreateUserAsync(new CreateUserRequest(username, fullName,
                string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text, roleId, PasswordBox.Password));
            UsernameBox.Clear();
            FullNameBox.Clear();
            EmailBox.Clear();
            PasswordBox.Clear();
            // Resetting the baseline to the current role means the cleared form no longer reports
            // unsaved changes.
            _createRoleBaseline = RoleBox.SelectedValue?.ToString();
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Users.Created"));
            await LoadAsync(false);
        }
        catch (UsersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(error.Code, "Users.OperationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.CreateFailed"));
        }
        finally
        {
            EndMutation();
        }
    }

    void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events caused by code (reloads, reverts) are ignored; only user clicks go through the
        // discard check.
        if (_restoringSelection) return;
        if (HasSelectedUserChanges && !ConfirmDiscard())
        {
            // When the discard is refused the grid goes back to the user being edited, and the
            // flag set inside RestoreSelection keeps this from re-entering.
            RestoreSelection(UsersGrid, _selectedUser);
            return;
        }
        // A password typed for one user is never carried over to the next one selected.
        NewPasswordBox.Clear();
        _selectedUser = UsersGrid.SelectedItem as UserListItem;
        if (UsersGrid.SelectedItem is not UserListItem user)
        {
            SelectedRoleBox.SelectedValue = null;
            SelectedUserText.Text = SelectedUserMetaText.Text = "";
            return;
        }
        SelectedUserText.Text = $"{user.Username} - {user.FullName}";
        SelectedUserMetaText.Text = $"{user.RoleName} | {Text(user.IsActive ? "Users.Active" : "Users.Inactive")}";
        SelectedRoleBox.SelectedValue = user.RoleId;
        ToggleActiveButton.SetResourceReference(ContentProperty, user.IsActive ? "Users.Deactivate" : "Users.Activate");
    }

    async void ChangeRoleButton_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListItem user || SelectedRoleBox.SelectedValue is null) return;
        var roleId = SelectedRoleBox.SelectedValue.ToString()!;
        if (!BeginMutation()) return;
        try
        {
            await _api.ChangeRoleAsync(user.Id, roleId);
            // The local copy takes the new role at once, so the picker is not counted as a pending
            // change even if the reload fails.
            if (_selectedUser?.Id == user.Id)
                _selectedUser = user with { RoleId = roleId };
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Users.RoleUpdated"));
            await LoadAsync(false);
        }
        catch (UsersApiException error)
        {
            // For the user named "admin" a fixed message replaces whatever error code the server
            // sent.
            FeedbackHost.Show(Feedback, AppMessageKind.Error, user.Username == "admin"
                ? Text("Users.AdminRoleBlocked")
                : ApiErrorMapper.ToMessage(error.Code, "Users.OperationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.UpdateFailed"));
        }
        finally
        {
            EndMutation();
        }
    }

    async void ToggleActiveButton_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListItem user) return;
        if (!BeginMutation()) return;
        try
        {
            // The new state is the opposite of the IsActive value held by the grid item when the
            // button was clicked.
            await _api.SetActiveAsync(user.Id, !user.IsActive);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Users.StatusUpdated"));
            await LoadAsync(false);
        }
        catch (UsersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, user.Username == "admin"
                ? Text("Users.AdminDeactivateBlocked")
                : ApiErrorMapper.ToMessage(error.Code, "Users.OperationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.UpdateFailed"));
        }
        finally
        {
            EndMutation();
        }
    }

    async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListItem user) return;
        if (!BeginMutation()) return;
        try
        {
            // The password goes out as typed; rejections come back through the catch blocks and
            // are shown as errors.
            await _api.ChangePasswordAsync(user.Id, NewPasswordBox.Password);
            // Cleared only on success, so after a failure the typed password still counts as a
            // pending change; no reload follows.
            NewPasswordBox.Clear();
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Users.PasswordChanged"));
        }
        catch (UsersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(error.Code, "Users.OperationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.PasswordRejected"));
        }
        finally
        {
            EndMutation();
        }
    }

    async void RolesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringSelection) return;
        if (HasPermissionChanges && !ConfirmDiscard())
        {
            RestoreSelection(RolesList, _permissionRole);
            return;
        }
        if (RolesList.SelectedItem is not RoleListItem role)
        {
            // Deselecting also bumps the version, so a response still in flight for the previous
            // role is thrown away.
            _permissionRequestVersion++;
            _permissionRole = null;
            SetPermissionOptions(Array.Empty<string>(), false);
            SavePermissionsButton.IsEnabled = false;
            return;
        }
        _permissionRole = role;
        var version = ++_permissionRequestVersion;
        // The list is emptied and saving locked while the request runs, so stale checks can't be
        // edited or saved.
        SetPermissionOptions(Array.Empty<string>(), false);
        SavePermissionsButton.IsEnabled = false;
        try
        {
            var permissions = await _api.GetRolePermissionsAsync(role.Id);
            // A newer selection has been made since this request started; its response owns the
            // list.
            if (version != _permissionRequestVersion) return;
            // The "admin" role is shown read-only with its stored checks; other roles get an
            // editable list.
            SetPermissionOptions(permissions, role.Id != "admin");
            SavePermissionsButton.IsEnabled = role.Id != "admin";
            if (role.Id == "admin")
                FeedbackHost.Show(Feedback, AppMessageKind.Info, Text("Users.AdminAlwaysAllowed"));
            else
                FeedbackHost.Clear(Feedback);
        }
        catch
        {
            // Errors from superseded requests are dropped so they cannot overwrite feedback for
            // the current role.
            if (version == _permissionRequestVersion)
                FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.LoadFailed"));
        }
    }

    async void SavePermissionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (RolesList.SelectedItem is not RoleListItem role) return;
        // Saving is disabled while a role's permissions load and for "admin"; this check repeats
        // the button state for the handler.
        if (!SavePermissionsButton.IsEnabled) return;
        if (role.Id == "admin")
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Warning, Text("Users.AdminPermissionsBlocked"));
            return;
        }
        if (!BeginMutation()) return;
        try
        {
            var selected = _permissionOptions.Where(p => p.IsChecked).Select(p => p.Code).ToArray();
            // Captured before the await: the baseline is updated only if the same role is still
            // shown and no newer load started meanwhile.
            var version = _permissionRequestVersion;
            await _api.UpdateRolePermissionsAsync(role.Id, selected);
            if (_permissionRole?.Id == role.Id && version == _permissionRequestVersion)
                _permissionBaseline = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
            FeedbackHost.Show(Feedback, AppMessageKind.Success, Text("Users.PermissionsSaved"));
        }
        catch (UsersApiException error)
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, ApiErrorMapper.ToMessage(error.Code, "Users.OperationFailed"));
        }
        catch
        {
            FeedbackHost.Show(Feedback, AppMessageKind.Error, Text("Users.PermissionsSaveFailed"));
        }
        finally
        {
            EndMutation();
        }
    }

    void SetPermissionOptions(IReadOnlyCollection<string> selectedPermissions, bool isEnabled)
    {
        // Only codes in the _permissions list become options; selected codes missing from it are
        // dropped.
        var selected = selectedPermissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _permissionOptions = _permissions
            .Select(permission => new PermissionOption(permission.Code, permission.Description)
            {
                IsChecked = selected.Contains(permission.Code) && (!isEnabled || !CashAccessPolicy.IsAdminOnly(permission.Code)),
                IsEnabled = isEnabled && !CashAccessPolicy.IsAdminOnly(permission.Code)
            }).ToList();
        PermissionsList.ItemsSource = _permissionOptions;
        // The baseline is rebuilt from the options just made, so a freshly shown list never
        // reports pending changes.
        _permissionBaseline = _permissionOptions.Where(p => p.IsChecked).Select(p => p.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up a string resource and returns the key itself when the resource is missing or is not
    /// a string.
    /// </summary>
    static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;

    void SelectedRoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }
}
