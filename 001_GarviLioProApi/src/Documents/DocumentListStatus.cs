namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// Projeta o estado apresentado aos utilizadores a partir dos factos gravados.
/// O estado técnico continua a proteger operações, mas documentos válidos não
/// passam a parecer inutilizados depois de um mapeamento incompleto na SQL.
/// </summary>
internal static class DocumentListStatus
{
    /// <summary>
    /// Envolve o resultado técnico sem alterar os filtros existentes escritos
    /// sobre `StatusCode`.
    /// </summary>
    internal static string Project(string sql)
    {
        // CASE branches are checked in order, so a cancelled or corrected credit note shows that
        // status rather than 'reverses', and 'returned' applies only when neither earlier branch
        // matched. A credit note whose linked number is blank or only spaces falls through as a
        // plain document.
        return "SELECT document_status.*, CASE WHEN CorrectionStatus IN ('cancelled','corrected') THEN CorrectionStatus "
            + "WHEN DocumentTypeCode IN ('sales_credit_note','purchase_credit_note') AND NULLIF(BTRIM(LinkedOfficialNumber),'') IS NOT NULL THEN 'reverses' "
            + "WHEN NOT CanCreateCreditNote AND ReturnedAmount > 0 THEN 'returned' "
            + "ELSE 'active' END AS PresentationStatusCode FROM (\n"
            + sql
            + "\n) document_status";
    }
}
