using System.Diagnostics.CodeAnalysis;
using DorleRa.Shared.Grids;

namespace DorleRa.Shared;

/// <summary>
/// Supplies the localised status word, with the companion document number
/// appended when this row was cancelled, corrected or issued as a reversal.
/// Keeping the direction here prevents every screen from formatting a
/// relationship differently.
/// </summary>
public static class DocumentStatusDisplay
{
    /// <summary>
    /// The prefix is the grid label for the code, with no fallback passed. The linked number is
    /// kept only for cancelled, corrected and reverses; every other status drops it even when one
    /// is supplied.
    /// </summary>
    public static Status Describe(string statusCode, string? linkedNumber)
    {
        var prefix = GridReadLabelResources.Text("Grid.Label.DocumentStatus.", statusCode, null);
        var linked = statusCode is "cancelled" or "corrected" or "reverses"
            ? linkedNumber
            : null;
        return new Status(prefix, linked);
    }

    public readonly record struct Status(string Prefix, string? LinkNumber);
}
