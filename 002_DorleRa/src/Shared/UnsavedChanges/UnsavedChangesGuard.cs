/*
 * Decides whether a window may close while views hold unsaved edits, asking the user through a
 * warning dialog whose text comes from application resources.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Shared.UnsavedChanges
{
    public static class UnsavedChangesGuard
    {
        public static bool HasPendingEdits(IEnumerable<object> views)
        {
            // Views that do not implement IHasUnsavedChanges are ignored, and an empty sequence
            // yields false.
            return views.OfType<IHasUnsavedChanges>().Any(view => view.HasUnsavedChanges);
        }

        public static void ConfirmWindowClose(Window owner,
            CancelEventArgs e,
            bool hasUnsavedChanges)
        {
            ConfirmWindowClose(owner, e, hasUnsavedChanges, ConfirmDiscard);
        }

        internal static void ConfirmWindowClose(Window owner,
            CancelEventArgs e,
            bool hasUnsavedChanges,
            Func<Window, bool> confirmDiscard)
        {
            if (!hasUnsavedChanges)
            {
                return;
            }

            // Closing is cancelled only when the user declines to discard; with no pending edits
            // the event is left untouched.
            if (!confirmDiscard(owner))
            {
                e.Cancel = true;
            }
        }

        public static bool ConfirmDiscard(Window owner)
        {
            return ConfirmDiscard(owner, "UnsavedChanges.Message", "UnsavedChanges.Title");
        }

        public static bool ConfirmDiscard(Window owner, string messageResourceKey, string titleResourceKey)
        {
            return AppDialog.ConfirmWarning(
                owner,
                Text(messageResourceKey),
                Text(titleResourceKey));
        }

        private static string Text(string key)
        {
            // A missing resource falls back to the key itself, so the dialog still shows some
            // text.
            return Application.Current.TryFindResource(key) as string ?? key;
        }
    }
}
