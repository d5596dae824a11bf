/*
 * Path and cluster checks that a directory must pass before capture accepts it. DirectoryPath
 * accepts only a plain drive-letter path, normalizes it and checks every ancestor for files or
 * reparse points. ExistingCluster reuses DirectoryPath to confirm that a data directory already
 * holds a PostgreSQL cluster.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using Npgsql;

namespace GarviLio.Pro.Api.Runtime;

internal static partial class BackgroundRuntimeCaptureChecks
{
    internal static string DirectoryPath(string value, bool requireExisting)
    {
        // Only paths rooted like C:\ pass: the root has length 3, index 1 is a colon and no later
        // colon may appear. This excludes UNC roots and stream suffixes such as C:\d:s.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || value.Length > 1024 || value.IndexOfAny(new[] { '%', '*', '?', '"', '<', '>', '|' }) >= 0
            || Path.GetPathRoot(value)?.Length != 3 || value[1] != ':' || value.AsSpan(2).Contains(':')) throw new InvalidOperationException("background_capture_path_invalid");
        foreach (var component in value.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            if (component.Any(char.IsControl) || component.EndsWith(' ') || (component.EndsWith('.') && component != "." && component != "..")) throw new InvalidOperationException("background_capture_path_invalid");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        // A result that is only a drive root is refused; for example, C:\x\.. normalizes to C:\.
        if (full.Length <= 3) throw new InvalidOperationException("background_capture_path_invalid");
        if (requireExisting && !Directory.Exists(full)) throw new InvalidOperationException("background_capture_existing_directory_required");
        // Walks up to the root and fails if any ancestor exists as a file or any existing ancestor
        // is a symlink or junction.
        for (var directory = new DirectoryInfo(full); directory != null; directory = directory.Parent)
        {
            if (File.Exists(directory.FullName)) throw new InvalidOperationException("background_capture_path_invalid");
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("background_capture_reparse_path");
        }
        return full;
    }
    internal static void ExistingCluster(string data)
    {
        // Each file must exist, be non-empty and not be a reparse point. Passing each file's
        // folder through DirectoryPath also checks the data directory and its global subfolder.
        foreach (var relative in new[] { "PG_VERSION", "global/pg_control" })
        {
            var file = new FileInfo(Path.Combine(data, relative));
            _ = DirectoryPath(file.DirectoryName, true);
            if (!file.Exists || file.Length == 0 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("background_capture_existing_cluster_required");
        }
    }
}
