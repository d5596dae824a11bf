/*
 * Runs one startup update check against a Velopack feed and walks the user through the pending,
 * available, downloaded and restart steps with question dialogs. Each step reports a
 * ClientUpdateStatus through StatusChanged, marshalled onto the owner window's dispatcher. When
 * the background service is managed, applying an update first upgrades the service through
 * ManagedUpdateCoordinator and only then restarts the client. Otherwise the client restarts
 * directly.
 */
using System.Windows;
using System.Windows.Input;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Runtime;
using DorleRa.Runtime;
using DorleRa.Shared.UserFeedback;
using Velopack;

namespace DorleRa.Shared.Updates;

public sealed class ClientUpdateService
{
    private readonly UpdateSettings _settings;
    private readonly Func<bool> _backgroundManaged;
    /// <summary>
    /// Set before any check runs, so a second call returns at once even if the first failed or was
    /// disabled.
    /// </summary>
    private bool _checkedOnStartup;

    public event EventHandler<ClientUpdateStatus>? StatusChanged;

    public ClientUpdateService(UpdateSettings settings, Func<bool>? backgroundManaged = null)
    {
        _settings = settings;
        _backgroundManaged = backgroundManaged ?? BackgroundApiHosting.IsManaged;
    }

    public async Task CheckOnStartupAsync(Window owner, CancellationToken cancellationToken = default)
    {
        if (_checkedOnStartup)
        {
            return;
        }

        _checkedOnStartup = true;
        // Updates being disabled, startup checks being off, or a blank source URL each stop here
        // with a Disabled status.
        if (!_settings.Enabled || !_settings.CheckOnStartup || string.IsNullOrWhiteSpace(_settings.SourceUrl))
        {
            Publish(owner, ClientUpdateStatus.Disabled(Text("Updates.Disabled")));
            return;
        }

        try
        {
            await CheckAndPromptAsync(owner, cancellationToken);
        }
        catch
        {
            Publish(owner, ClientUpdateStatus.Warning(Text("Updates.CheckFailed")));
        }
    }

    private async Task CheckAndPromptAsync(Window owner, CancellationToken cancellationToken)
    {
        Publish(owner, ClientUpdateStatus.Active(Text("Updates.Checking")));
        var updateManager = new UpdateManager(_settings.SourceUrl.Trim(), new UpdateOptions
        {
            ExplicitChannel = NormalizeChannel(_settings.Channel)
        });

        if (!updateManager.IsInstalled)
        {
            Publish(owner, ClientUpdateStatus.Disabled(Text("Updates.NotInstalled")));
            return;
        }

        // An update already downloaded in an earlier session is offered for restart without
        // querying the feed again.
        if (updateManager.UpdatePendingRestart is { } pendingRelease)
        {
            Publish(owner, ClientUpdateStatus.Ready(Text("Updates.PendingStatus")));
            if (Prompt(owner, Text("Updates.PendingTitle"), Text(RestartConfirmationKey("Updates.PendingRestart"))))
            {
                await ApplyUpdateAsync(owner, updateManager, pendingRelease, cancellationToken);
            }
            return;
        }

        var update = await updateManager.CheckForUpdatesAsync();
        if (update is null)
        {
            Publish(owner, ClientUpdateStatus.Ready(Text("Updates.UpToDate")));
            return;
        }

        var version = update.TargetFullRelease.Version.ToString();
        Publish(owner, ClientUpdateStatus.Available(string.Format(Text("Updates.AvailableStatus"), version)));
        if (!Prompt(owner, Text("Updates.AvailableTitle"), string.Format(Text("Updates.AvailablePrompt"), version)))
        {
            Publish(owner, ClientUpdateStatus.Warning(Text("Updates.Postponed")));
            return;
        }

        // The cursor is restored in finally, so a failed or cancelled download does not leave the
        // window showing the wait cursor.
        var previousCursor = owner.Cursor;
        try
        {
            owner.Cursor = Cursors.Wait;
            await updateManager.DownloadUpdatesAsync(
                update,
                progress => Publish(
                    owner,
                    ClientUpdateStatus.Downloading(string.Format(Text("Updates.DownloadingStatus"), progress), progress)),
                cancellationToken);
        }
        finally
        {
            owner.Cursor = previousCursor;
        }

        Publish(owner, ClientUpdateStatus.Ready(Text("Updates.ReadyStatus")));
        if (Prompt(owner, Text("Updates.ReadyTitle"), Text(RestartConfirmationKey("Updates.RestartPrompt"))))
        {
            await ApplyUpdateAsync(owner, updateManager, update.TargetFullRelease, cancellationToken);
        }
    }

    /// <summary>
    /// In managed mode every restart prompt uses the managed wording, whatever key is passed in.
    /// </summary>
    internal string RestartConfirmationKey(string ordinaryKey) =>
        _backgroundManaged() ? "Updates.ManagedRestartPrompt" : ordinaryKey;

    private async Task ApplyUpdateAsync(Window owner, UpdateManager manager, VelopackAsset release, CancellationToken token)
    {
        var applyRelease = () => manager.ApplyUpdatesAndRestart(release);
        // Outside managed mode the client applies the update and restarts directly, and the
        // service step is skipped.
        if (TryApplyClientOnlyUpdate(applyRelease))
        {
            return;
        }

        try
        {
            await ApplyAfterServiceUpgradeAsync(
                () => ManagedUpdateCoordinator.UpgradeServiceAsync(owner, manager, release, token),
                applyRelease);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Service upgrade failures, such as unsaved changes or an invalid package, are shown
            // as a warning and the client update is not applied; OutOfMemoryException still
            // propagates.
            Publish(owner, ClientUpdateStatus.Warning(ApiErrorMapper.ToMessage(
                exception.Message,
                "Updates.ManagedUpgradeFailed")));
        }
    }

    internal static async Task ApplyAfterServiceUpgradeAsync(Func<Task> upgrade, Action apply)
    {
        // apply runs only after the upgrade completes, and a faulted upgrade throws here so apply
        // is skipped.
        await upgrade();
        apply();
    }

    internal bool TryApplyClientOnlyUpdate(Action apply)
    {
        if (_backgroundManaged())
        {
            return false;
        }

        apply();
        return true;
    }

    private void Publish(Window owner, ClientUpdateStatus status)
    {
        // When called off the owner's thread, the event is raised synchronously through its
        // dispatcher, so handlers run on the UI thread.
        if (owner.Dispatcher.CheckAccess())
        {
            NotifyStatusChanged(status);
        }
        else
        {
            owner.Dispatcher.Invoke(() => NotifyStatusChanged(status));
        }
    }

    private void NotifyStatusChanged(ClientUpdateStatus status)
    {
        try
        {
            StatusChanged?.Invoke(this, status);
        }
        catch (Exception exception)
        {
            // A throwing handler is logged instead of breaking the update flow.
            StartupDiagnostics.LogException("client_update_status_handler_failed", exception);
        }
    }

    private static string NormalizeChannel(string channel) =>
        string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();

    private static bool Prompt(Window owner, string title, string message) =>
        AppDialog.ConfirmQuestion(owner, message, title);

    private static string Text(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
