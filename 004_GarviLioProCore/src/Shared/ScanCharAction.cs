namespace GarviLio.Pro.Core.Shared;

/// <summary>
/// What a scan filter does with one character.
/// </summary>
public enum ScanCharAction
{
    /// <summary>Ordinary typing — let the control handle it normally.</summary>
    PassThrough,

    /// <summary>
    /// Swallow this character AND undo the stray text the control already typed for it.
    /// </summary>
    SwallowAndUndoStray,

    /// <summary>Swallow this character without touching the box.</summary>
    Swallow,
}
