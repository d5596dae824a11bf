/*
 * Drives backup export and restore through BackupApiClient from two buttons. Both buttons are
 * disabled while either operation runs and are re-enabled in finally blocks. Export goes through
 * the shared RunAsync wrapper. Restore asks for two confirmations, disables the main window while
 * it runs, and on success hands off to the main window to end the session, or shows a banner when
 * there is no main window of that type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared;
using DorleRa.Shared.UserFeedback;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Settings;
using Microsoft.Win32;

namespace DorleRa.Backup;

public partial class BackupView : UserControl
{
    private readonly BackupApiClient _api;

    public BackupView(AuthSession session)
    {
        InitializeComponent();
        _api = new BackupApiClient(AppSettings.Load().Api.BaseUrl, session.AccessToken);
    }

    private async void BackupExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = Text("Settings.BackupFileFilter"),
            FileName = $"garvilio-{DateTime.Now:yyyyMMdd-HHmmss}.ebbackup"
        };
        // Cancelling the file dialog does nothing.
        if (dialog.ShowDialog() != true) return;
        await RunAsync(() => _api.ExportAsync(dialog.FileName), "Settings.BackupExportDone", "Settings.BackupExportFailed");
    }

    private async void BackupRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Text("Settings.BackupFileFilter") };
        if (dialog.ShowDialog() != true) return;
        var window = Application.Current.MainWindow as MainWindow;
        // The main window's own confirmation is asked only when the main window is a MainWindow,
        // and then a warning dialog follows; refusing either one stops before any call is made.
        if (window != null && !window.ConfirmDatabaseRestore()) return;
        if (!AppDialog.ConfirmWarning(Window.GetWindow(this), Text("Settings.BackupRestoreConfirm"), Text("Menu.Backup"))) return;

        BackupExportButton.IsEnabled = false;
        BackupRestoreButton.IsEnabled = false;
        // The whole main window is disabled for the duration of the restore, not just the two
        // buttons.
        if (window != null) window.IsEnabled = false;
        FeedbackHost.Show(StatusBanner, AppMessageKind.Info, Text("Settings.BackupRestoreWorking"));
        try
        {
            var result = await _api.RestoreAsync(dialog.FileName);
            // A response that does not report Restored is turned into a SettingsApiException with
            // the backup_restore_result_unknown code, so the handler below maps it like any other
            // API error code.
            if (!result.Restored)
                throw new SettingsApiException("backup_restore_result_unknown");

            // The recovery archive returned by the server fills the placeholder of the localized
            // message.
            var message = string.Format(Text("Settings.BackupRestoreRecoverySaved"), result.RecoveryArchive);
            // With a MainWindow the session is ended after the restore, and otherwise the message
            // is shown as a success banner.
            if (window != null)
                window.EndSessionAfterDatabaseRestore(Text("Settings.BackupRestoreDone"), message);
            else
                FeedbackHost.Show(StatusBanner, AppMessageKind.Success, message);
        }
        catch (SettingsApiException ex)
        {
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error,
                ApiErrorMapper.ToMessage(ex.Code, "Settings.BackupRestoreFailed"));
        }
        catch (Exception)
        {
            // Any exception other than SettingsApiException is reported with the result-unknown
            // message, not with the restore-failed one.
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error, Text("Settings.BackupRestoreResultUnknown"));
        }
        finally
        {
            // The window and buttons are re-enabled even after EndSessionAfterDatabaseRestore has
            // been called.
            if (window != null)
                window.IsEnabled = true;
            BackupExportButton.IsEnabled = true;
            BackupRestoreButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A shared wrapper that disables both buttons, awaits the action, and then shows either the
    /// success text or an error message before re-enabling the buttons.
    /// </summary>
    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action, string successKey, string failureKey)
    {
        BackupExportButton.IsEnabled = false;
        BackupRestoreButton.IsEnabled = false;
        try
        {
            await action();
            FeedbackHost.Show(StatusBanner, AppMessageKind.Success, Text(successKey));
        }
        catch (Exception ex)
        {
            // An API error is mapped from its code, with failureKey as the fallback, while any
            // other exception shows the plain failureKey text.
            var message = ex is SettingsApiException apiException ? ApiErrorMapper.ToMessage(apiException.Code, failureKey) : Text(failureKey);
            FeedbackHost.Show(StatusBanner, AppMessageKind.Error, message);
        }
        finally
        {
            BackupExportButton.IsEnabled = true;
            BackupRestoreButton.IsEnabled = true;
        }
    }

    private static string Text(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
