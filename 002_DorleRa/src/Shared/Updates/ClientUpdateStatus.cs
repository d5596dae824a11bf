/*
 * Immutable status snapshot for the update flow, with one factory per kind. Only the download
 * factory sets a percentage; every other kind leaves it null.
 */
namespace DorleRa.Shared.Updates;

public sealed record ClientUpdateStatus(ClientUpdateStatusKind Kind, string Message, int? ProgressPercent)
{
    public static ClientUpdateStatus Disabled(string message) =>
        new(ClientUpdateStatusKind.Disabled, message, null);

    public static ClientUpdateStatus Active(string message) =>
        new(ClientUpdateStatusKind.Active, message, null);

    public static ClientUpdateStatus Available(string message) =>
        new(ClientUpdateStatusKind.Available, message, null);

    public static ClientUpdateStatus Downloading(string message, int progressPercent) =>
        new(ClientUpdateStatusKind.Downloading, message, Math.Clamp(progressPercent, 0, 100));

    public static ClientUpdateStatus Ready(string message) =>
        new(ClientUpdateStatusKind.Ready, message, null);

    public static ClientUpdateStatus Warning(string message) =>
        new(ClientUpdateStatusKind.Warning, message, null);
}
