/*
 * Builds two JSON snapshots from the database for purchase invoices only: one of the supplier as
 * counterparty, and one pairing the active company profile with the supplier.
 * BuildValidationSnapshotsAsync is the entry point. Other document types get a snapshot with both
 * parts null and cause no query. Both reads run on the caller's connection inside the caller's
 * transaction. A missing or incomplete profile stops the build with an InvalidOperationException
 * whose message is a short code, checked in this order: supplier id, company profile, supplier
 * existence, supplier activity, supplier completeness.
 */
using System.Text.Json;
using Dapper;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

public sealed class DocumentComplianceService
{
    public async Task<ComplianceSnapshot> BuildValidationSnapshotsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string documentTypeCode,
        long? supplierId,
        string? supplierInvoiceReference)
    {
        // The comparison is exact and case-sensitive, so only the literal code "purchase_invoice"
        // leads to the checks below.
        if (documentTypeCode != "purchase_invoice") return new ComplianceSnapshot(null, null);
        return await BuildPurchaseInvoiceSnapshotsAsync(connection, transaction, supplierId, supplierInvoiceReference);
    }

    private async Task<ComplianceSnapshot> BuildPurchaseInvoiceSnapshotsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long? supplierId,
        string? supplierInvoiceReference)
    {
        // This runs before any query, so a missing supplier id fails without reading the company
        // profile.
        if (!supplierId.HasValue) throw new InvalidOperationException("supplier_legal_profile_required");
        // If several company profiles are active, the one with the lowest id is used. With none
        // active the result is null and the next check fails. The column aliases let Dapper fill
        // the PascalCase properties.
        var company = await connection.QuerySingleOrDefaultAsync<CompanyLegalProfileRow>(
            """
            SELECT legal_name AS LegalName,
                   trade_name AS TradeName,
                   legal_form AS LegalForm,
                   activity_nature AS ActivityNature,
                   capital_social AS CapitalSocial,
                   rc,
                   nif,
                   nis,
                   ai,
                   address,
                   city,
                   country,
                   phone,
                   fax,
                   email
            FROM company_legal_profiles
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """, transaction: transaction);
        // A field counts as filled only if it is non-blank and does not start with the placeholder
        // prefix. Ai, trade name, capital, city, country and email are not required for the
        // company.
        if (company is null
            || !HasValue(company.LegalName)
            || !HasValue(company.LegalForm)
            || !HasValue(company.ActivityNature)
            || !HasValue(company.Address)
            || !HasValue(company.Phone)
            || !HasValue(company.Fax)
            || !HasValue(company.Rc)
            || !HasValue(company.Nif)
            || !HasValue(company.Nis)
            || IsPlaceholder(company.LegalName)
            || IsPlaceholder(company.LegalForm)
            || IsPlaceholder(company.ActivityNature)
            || IsPlaceholder(company.Address)
            || IsPlaceholder(company.Phone)
            || IsPlaceholder(company.Fax)
            || IsPlaceholder(company.Rc)
            || IsPlaceholder(company.Nif)
            || IsPlaceholder(company.Nis))
        {
            throw new InvalidOperationException("seller_legal_profile_incomplete");
        }
        // Unlike the company lookup, this reads the supplier whatever its is_active value, so an
        // inactive supplier is reported separately from a missing one.
        var supplier = await connection.QuerySingleOrDefaultAsync<SupplierLegalProfileRow>(
            """
            SELECT id,
                   code,
                   name,
                   phone,
                   fax,
                   email,
                   address,
                   legal_form AS LegalForm,
                   activity_nature AS ActivityNature,
                   rc,
                   nif,
                   nis,
                   ai,
                   is_active AS IsActive
            FROM suppliers
            WHERE id = @Id
            LIMIT 1
            """, new { Id = supplierId.Value }, transaction);
        if (supplier is null) throw new InvalidOperationException("supplier_not_found");
        if (!supplier.IsActive) throw new InvalidOperationException("supplier_inactive");
        // The supplier must have every field the company needs, plus Ai. Code and email stay
        // optional.
        if (!HasValue(supplier.Name)
            || !HasValue(supplier.Address)
            || !HasValue(supplier.Phone)
            || !HasValue(supplier.Fax)
            || !HasValue(supplier.LegalForm)
            || !HasValue(supplier.ActivityNature)
            || !HasValue(supplier.Rc)
            || !HasValue(supplier.Nif)
            || !HasValue(supplier.Nis)
            || !HasValue(supplier.Ai)
            || IsPlaceholder(supplier.Name)
            || IsPlaceholder(supplier.Address)
            || IsPlaceholder(supplier.LegalForm)
            || IsPlaceholder(supplier.Phone)
            || IsPlaceholder(supplier.Fax)
            || IsPlaceholder(supplier.ActivityNature)
            || IsPlaceholder(supplier.Rc)
            || IsPlaceholder(supplier.Nif)
            || IsPlaceholder(supplier.Nis)
            || IsPlaceholder(supplier.Ai))
        {
            throw new InvalidOperationException("supplier_legal_profile_incomplete");
        }
        // In the legal snapshot, the whole company row goes under seller, optional fields
        // included. The supplier's fields go under buyer, tagged with role "operator" and a fixed
        // source code.
        var legalSnapshot = JsonSerializer.Serialize(new
        {
            seller = company,
            buyer = new
            {
                role = "operator",
                supplier.Id, supplier.Code, supplier.Name,
                supplier.Phone, supplier.Fax, supplier.Email, supplier.Address,
                supplier.LegalForm, supplier.ActivityNature,
                supplier.Rc, supplier.Nif, supplier.Nis, supplier.Ai
            },
            source = "algeria_decret_05_468"
        });
        // Holds the same supplier fields tagged as supplier, plus the caller's invoice reference.
        // The reference is trimmed, so "  F-12 " becomes "F-12", and it becomes null when it is
        // null, empty or whitespace.
        var counterpartySnapshot = JsonSerializer.Serialize(new
        {
            role = "supplier",
            supplier.Id, supplier.Code, supplier.Name,
            supplier.Phone, supplier.Fax, supplier.Email, supplier.Address,
            supplier.LegalForm, supplier.ActivityNature,
            supplier.Rc, supplier.Nif, supplier.Nis, supplier.Ai,
            supplierInvoiceReference = string.IsNullOrWhiteSpace(supplierInvoiceReference) ? null : supplierInvoiceReference.Trim()
        });
        // The positional order is counterparty first and legal second, matching the record's
        // parameters.
        return new ComplianceSnapshot(counterpartySnapshot, legalSnapshot);
    }

    /// <summary>
    /// Returns false for null, empty and whitespace-only strings.
    /// </summary>
    private static bool HasValue(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Blank values return false here, so HasValue reports them instead. The prefix test trims
    /// first and ignores case, so " a_configurer_x" counts as a placeholder.
    /// </summary>
    private static bool IsPlaceholder(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Trim().StartsWith("A_CONFIGURER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both members are null for document types that need no compliance data.
    /// </summary>
    public sealed record ComplianceSnapshot(string? CounterpartySnapshotJson, string? LegalSnapshotJson);

    /// <summary>
    /// Dapper target for the company query. Unaliased columns such as rc and nif bind to these
    /// properties because Dapper matches names ignoring case.
    /// </summary>
    private sealed class CompanyLegalProfileRow
    {
        public string LegalName { get; set; } = "";
        public string? TradeName { get; set; }
        public string? LegalForm { get; set; }
        public string? ActivityNature { get; set; }
        public string? CapitalSocial { get; set; }
        public string? Rc { get; set; }
        public string? Nif { get; set; }
        public string? Nis { get; set; }
        public string? Ai { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// Dapper target for the supplier query; IsActive drives the supplier_inactive check.
    /// </summary>
    private sealed class SupplierLegalProfileRow
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? LegalForm { get; set; }
        public string? ActivityNature { get; set; }
        public string? Rc { get; set; }
        public string? Nif { get; set; }
        public string? Nis { get; set; }
        public string? Ai { get; set; }
        public bool IsActive { get; set; }
    }
}
