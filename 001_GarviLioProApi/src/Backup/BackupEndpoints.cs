/*
 * Exposes the authenticated /backup routes: a capabilities probe, an export that dumps the live
 * database into a temporary archive and streams it back, and a restore that hands an uploaded
 * archive to BackupRestoreService. Export and restore both require the "backup.restore" permission
 * claim. For its whole run, export holds a request lease on BackupMaintenanceGate. It also uses
 * client tools whose pg_dump major version is at least the server's, as found by
 * FindToolsDirectory. Failures surface as InvalidOperationException codes such as
 * "backup_restore_busy", "backup_tools_missing" or "backup_export_failed".
 */
using System.Diagnostics;
using System.Security.Claims;
using GarviLio.Pro.Api.Auth;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Runtime;
using Microsoft.AspNetCore.Mvc;

namespace GarviLio.Pro.Api.Backup;

public static class BackupEndpoints
{
    /// <summary>
    /// The restore route goes ahead only when the X-GarviLio-Restore-Confirmed header equals this
    /// value exactly; a missing or different header throws "backup_restore_confirmation_required".
    /// </summary>
    private const string RestoreConfirmation = "trusted-source-and-maintenance";

    public static IEndpointRouteBuilder MapBackupEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/backup").RequireAuthorization().WithTags("Backup");

        // Lets a client learn the restore protocol number and the archive size cap before it
        // uploads anything.
        group.MapGet("/capabilities", () => Results.Ok(new { RestoreProtocol = 2, MaximumArchiveBytes = BackupRestoreService.MaximumArchiveBytes }));

        group.MapPost("/export", async (HttpContext context, ClaimsPrincipal principal, Db db, PostgresPortableManager postgres, BackupMaintenanceGate maintenance) =>
        {
            // Without the permission the route answers 403 before any lease is taken.
            if (!Has(principal, "backup.restore")) return Results.Forbid();
            // The lease keeps a restore from starting while the database is being exported.
            using var lease = maintenance.TryEnterRequest() ?? throw new InvalidOperationException("backup_restore_busy");
            int serverMajor;
            // The connection is disposed as soon as the server version has been read, so it does
            // not stay open during the dump.
            await using (var connection = db.Open()) serverMajor = connection.PostgreSqlVersion.Major;
            // Example: a server of major 16 with a pg_dump reporting 15.4 gives null, and the
            // export throws "backup_tools_missing".
            var tools = FindToolsDirectory(postgres.BinariesDirectory, serverMajor) ?? throw new InvalidOperationException("backup_tools_missing");
            var directory = Path.Combine(Path.GetTempPath(), "garvilio-export-" + Guid.NewGuid().ToString("N"));
            // The directory is removed only once the response has completed, because Results.File
            // streams the archive from inside it.
            context.Response.OnCompleted(() => { if (Directory.Exists(directory)) Directory.Delete(directory, true); return Task.CompletedTask; });
            // Tool failures and incomplete verification are collapsed into a single
            // "backup_export_failed" code; any other exception passes through unchanged.
            try { await DatabaseBackupVerification.RunAsync(db.EffectiveConnectionString, tools, directory, true); }
            catch (InvalidOperationException error) when (error.Message.StartsWith("backup_tool_", StringComparison.Ordinal) || error.Message == "backup_verification_incomplete")
            { throw new InvalidOperationException("backup_export_failed"); }
            // The download name carries the server's local time, formatted yyyyMMdd-HHmmss.
            return Results.File(Path.Combine(directory, "database.ebbackup"), "application/octet-stream", $"garvilio-{DateTime.Now:yyyyMMdd-HHmmss}.ebbackup");
        });

        group.MapPost("/restore", async (HttpRequest request, ClaimsPrincipal principal, BackupRestoreService backups, CancellationToken cancellationToken) =>
        {
            if (!Has(principal, "backup.restore")) return Results.Forbid();
            if (request.Headers["X-GarviLio-Restore-Confirmed"] != RestoreConfirmation) throw new InvalidOperationException("backup_restore_confirmation_required");
            // The archive must arrive as the form part named "file"; its stream is disposed when
            // the handler ends.
            var file = (await request.ReadFormAsync(cancellationToken)).Files.GetFile("file") ?? throw new InvalidOperationException("backup_file_missing");
            await using var input = file.OpenReadStream();
            // A missing or unparsable claim leaves databaseOid or actorId at 0 rather than failing
            // the request.
            long.TryParse(principal.FindFirstValue(DatabaseSessionGeneration.Claim), out var databaseOid);
            long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var actorId);
            // A missing identity name is passed as an empty string, and the request's trace
            // identifier goes along with it.
            return Results.Ok(await backups.RestoreAsync(input, principal.Identity?.Name ?? "", request.HttpContext.TraceIdentifier, cancellationToken, databaseOid, actorId));
        })
        // The upload may reach 512 MiB; the multipart framing gets one more MiB on this route only.
        .WithMetadata(new RequestSizeLimitAttribute(BackupRestoreService.MaximumArchiveBytes + (1 << 20)))
        .WithFormOptions(multipartBodyLengthLimit: BackupRestoreService.MaximumArchiveBytes + (1 << 20));

        return app;
    }

    /// <summary>The binaries directory when its pg_dump and pg_restore can serve a server of this major version.</summary>
    public static string? FindToolsDirectory(string binariesDirectory, int serverMajor)
    {
        var dump = PgBackupTool.PathFor(binariesDirectory, "pg_dump");
        // Both pg_dump and pg_restore must exist, but only pg_dump's version is checked.
        if (!File.Exists(dump) || !File.Exists(PgBackupTool.PathFor(binariesDirectory, "pg_restore"))) return null;
        // pg_dump refuses a server newer than itself; its version reads "pg_dump (PostgreSQL) 15.4 ...".
        using var process = Process.Start(new ProcessStartInfo(dump, "--version") { UseShellExecute = false, RedirectStandardOutput = true });
        // Splitting "pg_dump (PostgreSQL) 15.4" on spaces gives "15.4" as the third token; a
        // failed start or shorter output leaves an empty string.
        var version = process?.StandardOutput.ReadToEnd().Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
        process?.WaitForExit();
        // "15.4" yields major 15, which is accepted for servers of major 15 or lower; an empty or
        // non-numeric version returns null.
        return int.TryParse(version.Split('.')[0], out var major) && major >= serverMajor ? binariesDirectory : null;
    }

    /// <summary>
    /// The claim value must match the permission exactly, using ordinal comparison.
    /// </summary>
    private static bool Has(ClaimsPrincipal principal, string permission) => principal.FindAll("permission").Any(c => c.Value == permission);
}
