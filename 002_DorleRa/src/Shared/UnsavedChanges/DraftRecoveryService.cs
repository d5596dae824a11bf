/*
 * Stores drafts per key as indented JSON files under the local application data folder, and on
 * reopening asks whether to restore one. Save, load, check and delete all swallow I/O and
 * serialization failures, so callers see no draft instead of an exception. PromptAndLoadDraft
 * loads the draft and passes it to Resolve, which either restores it or deletes the file and
 * starts fresh.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Shared.UnsavedChanges
{
    public static class DraftRecoveryService
    {
        private static readonly string DraftsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa",
            "Drafts");

        /// <summary>
        /// Each key maps to exactly one file, so saving again under the same key overwrites the
        /// earlier draft.
        /// </summary>
        private static string GetFilePath(string key) => Path.Combine(DraftsFolder, $"{key}.json");

        public static bool HasDraft(string key)
        {
            try
            {
                return File.Exists(GetFilePath(key));
            }
            catch { return false; }
        }

        public static void SaveDraft<T>(string key, T data)
        {
            try
            {
                // The folder is created on each save, so the first save works even before the
                // folder exists.
                Directory.CreateDirectory(DraftsFolder);
                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetFilePath(key), json);
            }
            catch { }
        }

        public static T? LoadDraft<T>(string key)
        {
            try
            {
                var path = GetFilePath(key);
                if (!File.Exists(path))
                    return default;

                var json = File.ReadAllText(path);
                // A file that fails to read or parse lands in the catch and is treated like no
                // draft, and a JSON null also yields default.
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }

        public static void DeleteDraft(string key)
        {
            try
            {
                var path = GetFilePath(key);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        public static DraftRecoveryDecision PromptAndLoadDraft<T>(
            Window? owner,
            string key,
            Action<T> restore,
            Action startNew) where T : class
        {
            return Resolve(owner, LoadDraft<T>(key), restore, startNew, () => DeleteDraft(key));
        }

        public static DraftRecoveryDecision Resolve<T>(
            Window? owner,
            T? draft,
            Action<T> restore,
            Action startNew,
            Action? discard = null,
            Func<bool>? confirm = null) where T : class
        {
            if (draft is null)
            {
                return DraftRecoveryDecision.Missing;
            }

            // A supplied confirm callback replaces the dialog, so the choice can be made without a
            // window; without one the user is asked.
            if (confirm?.Invoke() ?? ConfirmRecovery(owner))
            {
                restore(draft);
                return DraftRecoveryDecision.Recovered;
            }

            // On decline the stored draft is discarded before startNew runs, so the same draft is
            // not offered again.
            discard?.Invoke();
            startNew();
            return DraftRecoveryDecision.Declined;
        }

        private static bool ConfirmRecovery(Window? owner)
        {
            var title = Application.Current.TryFindResource("UnsavedChanges.RecoveryTitle") as string
                ?? "Recovery";
            var message = Application.Current.TryFindResource("UnsavedChanges.RecoveryMessage") as string
                ?? "A previous session was not saved. Do you want to recover your work?";
            return AppDialog.ConfirmQuestion(owner, message, title);
        }
    }
}
