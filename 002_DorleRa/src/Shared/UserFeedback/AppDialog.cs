/*
 * Shows modal messages and yes/no prompts, choosing between the themed AppMessageDialog and the
 * standard WPF MessageBox. The public helpers fix the buttons, icon and default result, and all of
 * them go through Display. Display uses the themed dialog only when its style, its OK string and
 * SyncfusionPilotRuntime are ready.
 */
using System.Windows;
using DorleRa.Shared.Syncfusion;

namespace DorleRa.Shared.UserFeedback;

public static class AppDialog
{
    public static void ShowInfo(string message, string title) =>
        Show(owner: null, message, title, MessageBoxImage.Information);

    public static void ShowError(string message, string title) =>
        Show(owner: null, message, title, MessageBoxImage.Error);

    public static void ShowWarning(Window? owner, string message, string title) =>
        Show(owner, message, title, MessageBoxImage.Warning);

    public static bool ConfirmWarning(Window? owner, string message, string title) =>
        Confirm(owner, message, title, MessageBoxImage.Warning);

    public static bool ConfirmQuestion(Window? owner, string message, string title) =>
        Confirm(owner, message, title, MessageBoxImage.Question);

    public static MessageBoxResult AskQuestion(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons
    ) => Display(owner, message, title, buttons,
        MessageBoxImage.Question, MessageBoxResult.None);

    private static void Show(
        Window? owner,
        string message,
        string title,
        MessageBoxImage image
    ) => Display(owner, message, title, MessageBoxButton.OK,
        image, MessageBoxResult.OK);

    /// <summary>
    /// The default result is No, and only an explicit Yes returns true.
    /// </summary>
    private static bool Confirm(
        Window? owner,
        string message,
        string title,
        MessageBoxImage image
    ) => Display(owner, message, title, MessageBoxButton.YesNo,
        image, MessageBoxResult.No) == MessageBoxResult.Yes;

    private static MessageBoxResult Display(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult
    )
    {
        // If any of the three checks fails, the standard MessageBox is used instead, so a message
        // still appears.
        var canUsePilot = Application.Current?.TryFindResource("FormPrimaryAction") is Style
            && Application.Current.TryFindResource("App.OK") is string
            && SyncfusionPilotRuntime.IsReady;
        if (canUsePilot)
        {
            // Calls without an owner, such as ShowInfo and ShowError, are attached to whichever
            // window is currently active, if there is one.
            owner ??= Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(x => x.IsActive);
            var dialog = new AppMessageDialog(
                message,
                title,
                image,
                buttons,
                defaultResult,
                GetOptions().HasFlag(MessageBoxOptions.RtlReading)
                    ? FlowDirection.RightToLeft
                    : FlowDirection.LeftToRight
            );
            // Only a visible window is used as owner; otherwise the dialog is centered on the
            // screen.
            if (owner?.IsVisible == true)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dialog.ShowDialog();
            // Returns whichever result the dialog recorded once ShowDialog comes back.
            return dialog.Result;
        }

        return owner is null
            ? MessageBox.Show(message, title, buttons, image, defaultResult, GetOptions())
            : MessageBox.Show(owner, message, title, buttons, image, defaultResult, GetOptions());
    }

    /// <summary>
    /// An Arabic UI culture gives right-to-left reading and right alignment. The themed dialog
    /// looks only at the RtlReading flag when it sets its flow direction.
    /// </summary>
    private static MessageBoxOptions GetOptions() =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar"
            ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
            : MessageBoxOptions.None;
}
