/*
 * Reads one page of documents for a grid through GridPageSql. It either projects all candidates
 * directly or pages the document keys first and projects only each batch. Types narrows a list of
 * document type codes to a scope before the query.
 */
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Lists;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

internal static class DocumentGridReader
{
    internal static Task<ReadPage<T>> ReadAsync<T>(
        NpgsqlConnection connection,
        string candidates,
        Func<string, string> projection,
        object? parameters,
        GridReadQuery query,
        GridReadDefinition<T> definition,
        CancellationToken cancellationToken,
        bool pageCandidates = true)
    {
        query.Validate();
        // Filters, or a sort on anything but DocumentDate or DocumentId, need the full projected
        // columns, so the projection runs over all candidates. An empty sort list keeps the keyed
        // path.
        if (!pageCandidates || query.Filters.Count > 0
            || query.Sorts.Any(x => x.Field is not ("DocumentDate" or "DocumentId")))
        {
            return GridPageSql.ReadAsync(
                connection, projection(candidates), parameters, query, definition,
                cancellationToken);
        }

        // On the keyed path, candidates must yield document_id and document_date and end in a
        // WHERE clause on alias d. Each batch of keys is appended as "AND d.id IN (...)" before
        // projecting.
        return GridPageSql.ReadAsync(
            connection,
            "SELECT document_id AS DocumentId, document_date AS DocumentDate " +
            "FROM (" + candidates + ") document_keys",
            parameters,
            query,
            definition,
            cancellationToken,
            batch => projection(candidates + """

                 AND d.id IN (SELECT DocumentId FROM (

                """ + batch + """

                ) bounded_keys)
                """));
    }

    /// <summary>
    /// Matching is ordinal and by suffix, and input order is kept. For example, "purchase_invoice"
    /// stays in operational and returnable but not in creditNotes. Unknown scopes throw
    /// grid_query_invalid.
    /// </summary>
    internal static string[] Types(string scope, string[] listedTypes) =>
        scope switch
        {
            null or "operational" => listedTypes.Where(x =>
                !x.EndsWith("_credit_note", StringComparison.Ordinal)).ToArray(),
            "creditNotes" => listedTypes.Where(x =>
                x.EndsWith("_credit_note", StringComparison.Ordinal)).ToArray(),
            "returnable" => listedTypes.Where(x =>
                x.EndsWith("_invoice", StringComparison.Ordinal)
                || x.EndsWith("_receipt", StringComparison.Ordinal)
                || x.EndsWith("_delivery", StringComparison.Ordinal)).ToArray(),
            _ => throw new ArgumentException("grid_query_invalid")
        };
}
