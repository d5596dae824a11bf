/*
 * Validates a release, then upgrades the background service from its package inside a modal setup
 * window before the client restarts. Every failed check or setup failure is returned as an
 * exception.
 */
using System.IO;
using System.Windows;
using GarviLio.Pro.Core.Runtime.Handoff;
using DorleRa.Runtime;
using Velopack;
using Velopack.Locators;

namespace DorleRa.Shared.Updates;

internal static class ManagedUpdateCoordinator
{
    internal static Task UpgradeServiceAsync(Window owner, UpdateManager manager, VelopackAsset release,
        CancellationToken token)
    {
        // Only a MainWindow with no pending runtime edits may proceed, and any other owner type is
        // rejected as well.
        if (owner is not MainWindow { HasPendingRuntimeEdits: false })
        {
            throw new InvalidOperationException("background_update_unsaved_changes");
        }

        if (manager.CurrentVersion is null || release.Version.CompareTo(manager.CurrentVersion) <= 0)
        {
            throw new InvalidOperationException("background_update_package_invalid");
        }

        // The name must be bare, with no directory part or colon, and must end in -full.nupkg,
        // because it is joined onto the packages folder.
        if (Path.GetFileName(release.FileName) != release.FileName || release.FileName.Contains(':')
            || !release.FileName.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("background_update_package_invalid");
        }

        var packages = VelopackLocator.Current.PackagesDir
            ?? throw new InvalidOperationException("background_update_package_invalid");
        var package = Path.Combine(packages, release.FileName);
        var window = new BackgroundSetupWindow(
            () => BackgroundPackageUpgrade.ApplyServiceAsync(package, release.SHA256, release.Version.ToString(), token),
            "Updates.ReadyTitle", "Updates.ManagedUpgradeWorking")
        { Owner = owner };
        window.ShowDialog();
        // ShowDialog blocks until the window closes, so the returned task is already complete or
        // already faulted with the recorded failure.
        return window.Failure is null ? Task.CompletedTask : Task.FromException(window.Failure);
    }
}
