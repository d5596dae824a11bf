namespace GarviLio.Pro.Core.Proformas;

/// <summary>
/// Const values are copied into callers at build, so rebuild them after changes.
/// </summary>
public static class ProformaPolicy
{
    /// <summary>Document type code of a proforma.</summary>
    public const string DocumentType = "sales_proforma";

    /// <summary>Maximum number of lines on a proforma.</summary>
    public const int MaxLines = 200;
}
