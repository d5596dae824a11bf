using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared.Forms;

namespace DorleRa.Shared.UnsavedChanges;

/// <summary>Outcome of checking a form-level draft before new-document recovery.</summary>
public enum DraftRecoveryDecision
{
    Missing,
    Recovered,
    Declined
}

/// <summary>
/// Lets a view report whether it holds edits that are not yet saved.
/// </summary>
public interface IHasUnsavedChanges
{
    bool HasUnsavedChanges { get; }
}
