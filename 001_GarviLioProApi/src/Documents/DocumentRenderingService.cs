/*
 * Renders posted documents for output: a PDF, a print profile, or a structured print payload for
 * client-side printing. Each entry point opens a connection, loads the joined document header, and
 * requires status "posted" with a non-blank official number. It then loads the last payment date,
 * the lines, the seller (from the document's legal snapshot, else the active company profile), the
 * branding and the per-type print profile. From these it builds plain text lines for
 * SimplePdfWriter. Official PDFs are archived once per document with a SHA-256 hash and an audit
 * row. The archived copy is served in preference when archiving is requested. Company, branding
 * and profile lookups are shared through the memory cache for 60 seconds.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Api.Documents;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;

namespace GarviLio.Pro.Api.Documents;

public sealed class DocumentRenderingService
{
    /// <summary>
    /// French culture drives date order and number punctuation: comma decimals and a no-break space
    /// as thousands separator, which NormalizePdfNumber then turns into a plain space.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Absolute expiry, so edits to company, branding or print-profile rows reach rendering within
    /// at most 60 seconds of the entry's creation.
    /// </summary>
    private static readonly TimeSpan StaticLookupTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Case-insensitive matching lets legal snapshot keys such as "legalName" bind to
    /// DocumentRenderCompany properties.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new() { PropertyNameCaseInsensitive = true };
    private readonly Db _db;
    private readonly IMemoryCache _cache;

    public DocumentRenderingService(Db db, IMemoryCache cache)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// The cache key does not include the connection. The first caller's connection loads the row,
    /// and later calls within the TTL get the cached object without touching the database.
    /// </summary>
    private Task<DocumentRenderCompany> GetCompanyCachedAsync(NpgsqlConnection connection) =>
        _cache.GetOrCreateAsync("doc-render:company", async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = StaticLookupTtl;
            return await LoadCompanyAsync(connection, null);
        })!;

    private Task<DocumentRenderBranding> GetBrandingCachedAsync(NpgsqlConnection connection) =>
        _cache.GetOrCreateAsync("doc-render:branding", async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = StaticLookupTtl;
            return await LoadBrandingAsync(connection, null);
        })!;

    /// <summary>
    /// The key includes the type code, so each document type keeps its own cached profile entry.
    /// </summary>
    private Task<DocumentRenderProfile> GetProfileCachedAsync(NpgsqlConnection connection, string documentTypeCode) =>
        _cache.GetOrCreateAsync($"doc-render:profile:{documentTypeCode}", async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = StaticLookupTtl;
            return await LoadProfileAsync(connection, null, documentTypeCode);
        })!;

    /// <summary>
    /// An archived copy is looked up before any status check. When archive is true and a row
    /// exists, its bytes are returned as stored, with the archived flag set.
    /// </summary>
    public async Task<DocumentPdfResult> GetPdfAsync(long documentId, bool archive, long? userId)
    {
        await using var connection = _db.Open();
        if (archive)
        {
            var archived = await LoadArchiveAsync(connection, null, documentId);
            if (archived is not null)
                return new DocumentPdfResult(archived.DocumentId, archived.FileName, archived.ContentType, archived.PdfBytes, archived.Sha256Hex, true);
        }

        var header = await LoadHeaderAsync(connection, null, documentId)
            ?? throw new InvalidOperationException("document_not_found");
        // Drafts or documents without an official number cannot be rendered; the same guard
        // appears in every public method except the client-archive path, which returns false
        // instead of throwing.
        if (header.Status != "posted" || string.IsNullOrWhiteSpace(header.OfficialNumber))
            throw new InvalidOperationException("invalid_document_status");
        // Proformas are never rendered server-side. Only a previously stored archive, such as one
        // saved through TryStoreClientArchiveAsync, can be returned, otherwise the call fails.
        // This second lookup matters when archive is false, since the first one was skipped.
        if (header.DocumentTypeCode == "sales_proforma")
        {
            var archivedProforma = await LoadArchiveAsync(connection, null, documentId);
            if (archivedProforma is null)
                throw new InvalidOperationException("proforma_pdf_requires_visual_export");
            return new DocumentPdfResult(documentId, archivedProforma.FileName, archivedProforma.ContentType,
                archivedProforma.PdfBytes, archivedProforma.Sha256Hex, true);
        }

        // Must run before BuildPdfLines, because it fills header.LastPaymentDate, which the
        // payment section prints.
        await LoadPrintPaymentDateAsync(connection, header);
        var lines = await LoadLinesAsync(connection, null, header);
        if (lines.Count == 0)
            throw new InvalidOperationException("document_lines_required");
        // Prefers the seller frozen in the document's legal snapshot over the current company
        // profile.
        var company = await LoadRenderCompanyAsync(connection, header);
        var branding = await GetBrandingCachedAsync(connection);
        var profile = await GetProfileCachedAsync(connection, header.DocumentTypeCode);
        var fileName = BuildFileName(header);
        var pdf = SimplePdfWriter.Create(BuildPdfLines(company, branding, profile, header, lines), branding.HeaderAccentColor, profile.PaperKind);
        // Lowercase hex of the SHA-256 digest, 64 characters, stored alongside the bytes.
        var hash = Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant();
        // Without archiving, or when the type's profile disables it, the freshly rendered PDF is
        // returned with the archived flag false and nothing is written.
        if (!archive || !profile.ArchivePdfOnPost)
            return new DocumentPdfResult(documentId, fileName, "application/pdf", pdf, hash, false);

        // Insert and re-read share one transaction. If another request archived the document
        // first, ON CONFLICT skips this insert and the re-read returns the row that is actually
        // stored, so the caller gets the official copy rather than this render.
        await using var transaction = await connection.BeginTransactionAsync();
        await InsertArchiveRowAsync(connection, transaction, documentId, header, profile, fileName, hash, pdf, userId);
        var archived2 = await LoadArchiveAsync(connection, transaction, documentId)
            ?? throw new InvalidOperationException("document_archive_failed");
        await transaction.CommitAsync();
        return new DocumentPdfResult(archived2.DocumentId, archived2.FileName, archived2.ContentType,
            archived2.PdfBytes, archived2.Sha256Hex, true);
    }

    /// <summary>
    /// Stores caller-supplied PDF bytes as the document's official archive without inspecting them.
    /// Returns false when the document is missing, not posted, or its type does not archive.
    /// Returns true when a row already exists or was just inserted.
    /// </summary>
    public async Task<bool> TryStoreClientArchiveAsync(
        long documentId,
        byte[] pdfBytes,
        long? userId)
    {
        await using var connection = _db.Open();
        var header = await LoadHeaderAsync(connection, null, documentId);
        if (header is null || header.Status != "posted" || string.IsNullOrWhiteSpace(header.OfficialNumber))
            return false;
        var profile = await GetProfileCachedAsync(connection, header.DocumentTypeCode);
        if (!profile.ArchivePdfOnPost)
            return false;
        // An existing archive is kept untouched; the new bytes are discarded but the call still
        // reports success.
        var existing = await LoadArchiveAsync(connection, null, documentId);
        if (existing is not null)
            return true;

        var fileName = BuildFileName(header);
        var hash = Convert.ToHexString(SHA256.HashData(pdfBytes)).ToLowerInvariant();
        // The archive row and its audit row commit together or not at all.
        await using var transaction = await connection.BeginTransactionAsync();
        await InsertArchiveRowAsync(connection, transaction, documentId, header, profile, fileName, hash, pdfBytes, userId);
        await transaction.CommitAsync();
        return true;
    }

    /// <summary>
    /// Runs on the caller's transaction. The audit insert runs whether or not the archive insert
    /// added a row.
    /// </summary>
    private static async Task InsertArchiveRowAsync(
        NpgsqlConnection connection, NpgsqlTransaction transaction, long documentId,
        DocumentRenderHeader header, DocumentRenderProfile profile, string fileName,
        string hash, byte[] pdf, long? userId)
    {
        // The conflict target (document_id, archive_kind) keeps at most one 'official_pdf' per
        // document, and the first stored copy wins.
        await connection.ExecuteAsync(
            """
            INSERT INTO document_render_archives (
                document_id,
                document_type_code,
                official_number,
                archive_kind,
                layout_kind,
                paper_kind,
                content_type,
                file_name,
                sha256_hex,
                pdf_bytes,
                generated_by_user_id
            )
            VALUES (
                @DocumentId,
                @DocumentTypeCode,
                @OfficialNumber,
                'official_pdf',
                @LayoutKind,
                @PaperKind,
                'application/pdf',
                @FileName,
                @Sha256Hex,
                @PdfBytes,
                @GeneratedByUserId
            )
            ON CONFLICT (document_id, archive_kind) DO NOTHING
            """,
            new { DocumentId = documentId, header.DocumentTypeCode, header.OfficialNumber, profile.LayoutKind,
                profile.PaperKind, FileName = fileName, Sha256Hex = hash, PdfBytes = pdf,
                GeneratedByUserId = userId },
            transaction);
        // entity_id is the document id as invariant text, and machine_name records the host
        // running this service.
        await connection.ExecuteAsync(
            "INSERT INTO audit_logs (user_id, action, entity_type, entity_id, machine_name)\r\n"
                + "VALUES (@UserId, 'documents.pdf_archived', 'documents', @EntityId, @MachineName)",
            new { UserId = userId, EntityId = documentId.ToString(CultureInfo.InvariantCulture), MachineName = Environment.MachineName },
            transaction);
    }

    /// <summary>
    /// Returns the type's print settings for a posted document. DefaultCopies is passed through as
    /// stored here, unlike the payload, which clamps it.
    /// </summary>
    public async Task<DocumentPrintProfileResult> GetPrintProfileAsync(long documentId)
    {
        await using var connection = _db.Open();
        var header = await LoadHeaderAsync(connection, null, documentId)
            ?? throw new InvalidOperationException("document_not_found");
        if (header.Status != "posted" || string.IsNullOrWhiteSpace(header.OfficialNumber))
            throw new InvalidOperationException("invalid_document_status");
        var profile = await GetProfileCachedAsync(connection, header.DocumentTypeCode);
        return new DocumentPrintProfileResult(documentId, header.DocumentTypeCode, profile.LayoutKind,
            profile.PaperKind, profile.IncludeLogo, profile.IncludeSignature,
            profile.ArchivePdfOnPost, profile.DefaultCopies, profile.PrinterName);
    }

    /// <summary>
    /// Gathers everything a client needs to print a posted document itself: structured company,
    /// header, lines and totals plus branding, and the same text lines the PDF path uses.
    /// </summary>
    public async Task<DocumentPrintPayload> GetPrintPayloadAsync(long documentId)
    {
        await using var connection = _db.Open();
        var header = await LoadHeaderAsync(connection, null, documentId)
            ?? throw new InvalidOperationException("document_not_found");
        if (header.Status != "posted" || string.IsNullOrWhiteSpace(header.OfficialNumber))
            throw new InvalidOperationException("invalid_document_status");
        // Order matters as in GetPdfAsync: the payment date must be set on the header before
        // ToPrintHeader and BuildPdfLines read it.
        await LoadPrintPaymentDateAsync(connection, header);
        var lines = await LoadLinesAsync(connection, null, header);
        if (lines.Count == 0)
            throw new InvalidOperationException("document_lines_required");

        var company = await LoadRenderCompanyAsync(connection, header);
        var branding = await GetBrandingCachedAsync(connection);
        var profile = await GetProfileCachedAsync(connection, header.DocumentTypeCode);

        // Copies are clamped to 1..5, so a stored 0 prints once and 8 prints five times. Proformas
        // get an empty text-line array because they are only rendered from a visual export.
        return new DocumentPrintPayload(
            documentId,
            header.DocumentTypeCode,
            header.OfficialNumber,
            profile.PaperKind,
            profile.LayoutKind,
            Math.Clamp(profile.DefaultCopies, 1, 5),
            profile.PrinterName,
            branding.HeaderAccentColor,
            ToPrintCompany(company),
            ToPrintHeader(header),
            lines.Select(line => ToPrintLine(line, header)).ToArray(),
            BuildTotals(lines, header),
            branding.FooterText,
            branding.BankDetails,
            branding.LogoContentType,
            branding.LogoBytes,
            profile.IncludeLogo,
            profile.IncludeSignature,
            header.DocumentTypeCode == "sales_proforma"
                ? Array.Empty<string>()
                : BuildPdfLines(company, branding, profile, header, lines));
    }

    /// <summary>
    /// Reads only the 'official_pdf' archive kind. The unique conflict key on (document_id,
    /// archive_kind) means at most one row can match. The optional transaction lets the archive
    /// path read its own uncommitted insert.
    /// </summary>
    private static async Task<DocumentRenderArchiveRow?> LoadArchiveAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, long documentId) =>
        await connection.QuerySingleOrDefaultAsync<DocumentRenderArchiveRow>(
            """
            SELECT document_id AS DocumentId,
                   file_name AS FileName,
                   content_type AS ContentType,
                   pdf_bytes AS PdfBytes,
                   sha256_hex AS Sha256Hex
            FROM document_render_archives
            WHERE document_id = @DocumentId
              AND archive_kind = 'official_pdf'
            """,
            new { DocumentId = documentId }, transaction);

    /// <summary>
    /// One row joins the document to its purchase order, sales order or proforma; COALESCE picks
    /// whichever side exists, defaulting discounts to 0 and mode to 'none'. Counterparty name
    /// rules: a proforma uses its customer, purchase_* types use the supplier or '', a
    /// sales_delivery with no customer shows 'Vente comptoir', and everything else uses the sales
    /// customer or ''. ValidatedAt falls back to posted_at.
    /// </summary>
    private static async Task<DocumentRenderHeader?> LoadHeaderAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, long documentId) =>
        await connection.QuerySingleOrDefaultAsync<DocumentRenderHeader>(
            """
            SELECT d.id AS DocumentId,
                   d.document_type_code AS DocumentTypeCode,
                   dt.name AS DocumentTypeName,
                   d.status AS Status,
                   d.official_number AS OfficialNumber,
                   d.document_date AS DocumentDate,
                   d.posting_date AS PostingDate,
                   COALESCE(d.validated_at, d.posted_at) AS ValidatedAt,
                   CASE
                       WHEN d.document_type_code = 'sales_proforma' THEN p.customer_name
                       WHEN d.document_type_code LIKE 'purchase_%' THEN COALESCE(po.supplier_name, '')
                       WHEN so.customer_id IS NULL AND d.document_type_code = 'sales_delivery' THEN 'Vente comptoir'
                       ELSE COALESCE(so.customer_name, '')
                   END AS CounterpartyName,
                   po.supplier_invoice_number AS CounterpartyReference,
                   COALESCE(po.payment_status, so.payment_status, '') AS PaymentStatus,
                   COALESCE(po.payment_method, so.payment_method) AS PaymentMethod,
                   COALESCE(po.paid_amount, so.paid_amount, 0) AS PaidAmount,
                   COALESCE(po.global_discount_amount, so.global_discount_amount, p.global_discount_amount, 0) AS GlobalDiscountAmount,
                   COALESCE(po.global_discount_mode, so.global_discount_mode, p.global_discount_mode, 'none') AS GlobalDiscountMode,
                   COALESCE(po.global_discount_value, so.global_discount_value, p.global_discount_value, 0) AS GlobalDiscountValue,
                   COALESCE(po.notes, so.notes, p.notes) AS Notes,
                   d.counterparty_snapshot::text AS CounterpartySnapshotJson,
                   d.legal_snapshot::text AS LegalSnapshotJson,
                   p.valid_until AS ValidUntil,
                   proforma_source.official_number AS SourceProformaNumber
            FROM documents d
            JOIN document_types dt ON dt.code = d.document_type_code
            LEFT JOIN purchase_orders po ON po.document_id = d.id
            LEFT JOIN sales_orders so ON so.document_id = d.id
            LEFT JOIN sales_proformas p ON p.document_id = d.id
            LEFT JOIN proforma_conversions conversion ON conversion.target_document_id = d.id
            LEFT JOIN documents proforma_source ON proforma_source.id = conversion.source_document_id
            WHERE d.id = @DocumentId
            """,
            new { DocumentId = documentId }, transaction);

    /// <summary>
    /// Proformas read their own line table. Other types read purchase or sales order lines joined
    /// to the report_*_line_amounts function, which supplies subtotal, tax and total per line id.
    /// </summary>
    private static async Task<IReadOnlyCollection<DocumentRenderLine>> LoadLinesAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, DocumentRenderHeader header)
    {
        if (header.DocumentTypeCode == "sales_proforma")
            return await LoadProformaLinesAsync(connection, transaction, header.DocumentId);
        // The table and column fragments interpolated below only ever take the two fixed pairs
        // chosen here, purchase/unit_cost or sales/unit_price.
        var isPurchase = header.DocumentTypeCode.StartsWith("purchase_", StringComparison.Ordinal);
        var table = isPurchase ? "purchase" : "sales";
        var unitColumn = isPurchase ? "unit_cost" : "unit_price";
        // DiscountPercent is derived from the amounts: a 15 discount on a 300 gross line gives
        // ROUND(15/300*100, 2) = 5.00, and zero gross gives 0. A percent-mode line with
        // discount_value 0 reports discount_percent instead. TaxRate is zeroed when
        // document_tax_applies is false.
        var rows = await connection.QueryAsync<DocumentRenderLine>(
            $@"SELECT l.product_sku AS ProductSku,
                       l.product_name AS ProductName,
                       l.unit_code AS UnitCode,
                       l.quantity AS Quantity,
                       l.{unitColumn} AS UnitPrice,
                       l.discount_mode AS DiscountMode,
                       CASE WHEN l.discount_mode = 'percent' AND l.discount_value = 0 THEN l.discount_percent ELSE l.discount_value END AS DiscountValue,
                       l.line_discount_amount AS LineDiscountAmount,
                       l.line_global_discount_amount AS LineGlobalDiscountAmount,
                       CASE WHEN calc.line_gross > 0
                            THEN ROUND((l.line_discount_amount / calc.line_gross) * 100, 2)
                            ELSE 0 END AS DiscountPercent,
                       CASE WHEN document_tax_applies(d.document_type_code, d.id) THEN l.tax_rate ELSE 0 END AS TaxRate,
                       calc.line_total AS LineTotal,
                       calc.line_subtotal AS LineSubtotal,
                       calc.line_tax AS LineTax
                FROM documents d
                JOIN {table}_orders o ON o.document_id = d.id
                CROSS JOIN LATERAL report_{table}_line_amounts(d.document_type_code, o.id) calc
                JOIN {table}_order_lines l ON l.id = calc.line_id
                WHERE d.id = @DocumentId
                ORDER BY l.id",
            new { DocumentId = header.DocumentId }, transaction);
        // Lines come out in line id order, which is the order they are printed.
        return rows.AsList();
    }

    /// <summary>
    /// Takes the active legal profile with the lowest id; QuerySingleAsync throws when no active
    /// row exists.
    /// </summary>
    private static async Task<DocumentRenderCompany> LoadCompanyAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction) =>
        await connection.QuerySingleAsync<DocumentRenderCompany>(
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
            """,
            transaction: transaction);

    /// <summary>
    /// Same selection rule as the company: the lowest-id active branding row, and zero rows throws.
    /// </summary>
    private static async Task<DocumentRenderBranding> LoadBrandingAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction) =>
        await connection.QuerySingleAsync<DocumentRenderBranding>(
            """
            SELECT logo_file_name AS LogoFileName,
                   logo_content_type AS LogoContentType,
                   logo_bytes AS LogoBytes,
                   header_accent_color AS HeaderAccentColor,
                   footer_text AS FooterText,
                   bank_details AS BankDetails
            FROM company_branding_settings
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """,
            transaction: transaction);

    /// <summary>
    /// The document type must exist, since zero rows throws. The LEFT JOIN fills defaults when no
    /// print profile is set: layout compact for sales_delivery and standard otherwise, paper a4,
    /// logo on, signature off, archiving on, one copy. Proformas are forced to a4 regardless of the
    /// profile.
    /// </summary>
    private static async Task<DocumentRenderProfile> LoadProfileAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, string documentTypeCode) =>
        await connection.QuerySingleAsync<DocumentRenderProfile>(
            """
            SELECT COALESCE(layout_kind, CASE WHEN @DocumentTypeCode = 'sales_delivery' THEN 'compact' ELSE 'standard' END) AS LayoutKind,
                   CASE WHEN @DocumentTypeCode = 'sales_proforma' THEN 'a4' ELSE COALESCE(paper_kind, 'a4') END AS PaperKind,
                   COALESCE(include_logo, TRUE) AS IncludeLogo,
                   COALESCE(include_signature, FALSE) AS IncludeSignature,
                   COALESCE(archive_pdf_on_post, TRUE) AS ArchivePdfOnPost,
                   COALESCE(default_copies, 1) AS DefaultCopies,
                   printer_name AS PrinterName
            FROM document_types dt
            LEFT JOIN document_print_profiles profile ON profile.document_type_code = dt.code
            WHERE dt.code = @DocumentTypeCode
            """,
            new { DocumentTypeCode = documentTypeCode }, transaction);

    /// <summary>
    /// Proforma lines keep their stored discount percent instead of deriving it. They are capped at
    /// the first 200 by line_number, and LineTotal is computed as line_ht + line_tax.
    /// </summary>
    private static async Task<IReadOnlyCollection<DocumentRenderLine>> LoadProformaLinesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        long id) =>
        (await connection.QueryAsync<DocumentRenderLine>(
            @"SELECT product_sku AS ProductSku, product_name AS ProductName, unit_code AS UnitCode,
    quantity, unit_price AS UnitPrice, discount_percent AS DiscountPercent, tax_rate AS TaxRate,
    discount_mode AS DiscountMode, discount_value AS DiscountValue,
    global_discount_share AS LineGlobalDiscountAmount,
    line_ht AS LineSubtotal, line_tax AS LineTax, line_ht + line_tax AS LineTotal
FROM sales_proforma_lines WHERE document_id = @id ORDER BY line_number LIMIT 200",
            new { id }, transaction)).AsList();

    /// <summary>
    /// Builds the PDF text top to bottom: seller block, title and dates, counterparty block,
    /// payment, line table, totals, amounts in words, bank, footer, signature and notes. Empty
    /// strings act as blank spacer lines.
    /// </summary>
    private static IReadOnlyCollection<string> BuildPdfLines(
        DocumentRenderCompany company,
        DocumentRenderBranding branding,
        DocumentRenderProfile profile,
        DocumentRenderHeader header,
        IReadOnlyCollection<DocumentRenderLine> lines)
    {
        var counterparty = ParseCounterpartySnapshot(header.CounterpartySnapshotJson);
        var isPurchase = header.DocumentTypeCode.StartsWith("purchase_", StringComparison.Ordinal);
        var counterpartyLabel = isPurchase ? "Fournisseur" : "Client";
        // Seller RC/NIF/NIS/AI and Tel/Fax labels always print, even with empty values, because
        // the prefixed string is never blank. Only capital is omitted when blank; the counterparty
        // block below drops empty identifiers instead.
        List<string> output =
        [
            company.LegalName,
            JoinNonEmpty(company.LegalForm, company.ActivityNature),
            JoinNonEmpty(company.Address, company.City, company.Country),
            JoinNonEmpty(
                string.IsNullOrWhiteSpace(company.CapitalSocial) ? null : $"Capital {company.CapitalSocial}",
                $"RC {company.Rc}",
                $"NIF {company.Nif}",
                $"NIS {company.Nis}",
                $"AI {company.Ai}"),
            JoinNonEmpty($"Tel {company.Phone}", $"Fax {company.Fax}", company.Email),
            "",
            $"{header.DocumentTypeName} - {header.OfficialNumber}",
            $"Date document: {FormatDate(header.DocumentDate)}    Date comptable: {FormatDate(header.PostingDate ?? header.DocumentDate)}",
            "",
            $"{counterpartyLabel}: {header.CounterpartyName}"
        ];
        // Counterparty details come from the JSON snapshot on the document. Each line is added
        // only when it has content.
        if (!string.IsNullOrWhiteSpace(counterparty.Address))
            output.Add($"Adresse: {counterparty.Address}");
        var counterpartyLegal = JoinNonEmpty(counterparty.LegalForm, counterparty.ActivityNature);
        if (!string.IsNullOrWhiteSpace(counterpartyLegal))
            output.Add(counterpartyLegal);
        var counterpartyIds = JoinNonEmpty(
            string.IsNullOrWhiteSpace(counterparty.Rc) ? null : $"RC {counterparty.Rc}",
            string.IsNullOrWhiteSpace(counterparty.Nif) ? null : $"NIF {counterparty.Nif}",
            string.IsNullOrWhiteSpace(counterparty.Nis) ? null : $"NIS {counterparty.Nis}",
            string.IsNullOrWhiteSpace(counterparty.Ai) ? null : $"AI {counterparty.Ai}");
        if (!string.IsNullOrWhiteSpace(counterpartyIds))
            output.Add(counterpartyIds);
        var counterpartyContact = JoinNonEmpty(counterparty.Phone, counterparty.Fax, counterparty.Email);
        if (!string.IsNullOrWhiteSpace(counterpartyContact))
            output.Add(counterpartyContact);
        if (!string.IsNullOrWhiteSpace(header.CounterpartyReference))
            output.Add($"Reference tiers: {header.CounterpartyReference}");
        // Payment text comes from the status and method labels, for example "Partiel - Espèces".
        output.Add($"Paiement: {FormatPayment(header.PaymentStatus, header.PaymentMethod)}");
        if (header.LastPaymentDate.HasValue)
            output.Add($"Dernier reglement enregistre: {FormatDate(header.LastPaymentDate.Value)}");
        output.Add("");
        output.Add("Lignes");
        // Column headings line up with the widths used in the row format below: 9, 34, 7, 9, 8,
        // rate plus '%', and 11.
        output.Add("SKU       Designation                         Qte     PU HT    Remise TVA   Montant HT");
        foreach (var line in lines)
        {
            var detail = ToPrintLine(line, header);
            var remise = DocumentPrintDiscountText.Line(detail.DiscountMode, detail.DiscountValue, detail.DiscountPercent, "DA");
            // SKU and name are clipped to fit; other columns pad but can overflow. The amount
            // shows the line's HT before global discount, falling back to the stored subtotal when
            // that is null.
            output.Add($"{Clip(line.ProductSku, 9),-9} {Clip(line.ProductName, 34),-34} {FormatQty(line.Quantity),7} {FormatAmount(line.UnitPrice),9} {remise,8} {line.TaxRate,4:0.##}% {FormatAmount(detail.LineHtBeforeGlobalDiscount ?? line.LineSubtotal),11}");
        }
        var totals = BuildTotals(lines, header);
        output.Add("");
        // The global discount line appears only for a positive amount, labelled with its mode and
        // value.
        if (totals.GlobalDiscountAmount > 0)
        {
            var globalLabel = DocumentPrintDiscountText.GlobalLabel("Remise globale", totals.GlobalDiscountMode, totals.GlobalDiscountValue, "DA");
            output.Add($"{globalLabel}: {FormatAmount(totals.GlobalDiscountAmount)}");
        }
        output.Add($"Total HT: {FormatAmount(totals.TotalHt)}");
        // Breakdown rows with a zero rate and zero tax are skipped; a nonzero rate prints even
        // when its tax is 0.
        if (totals.TaxBreakdown is not null)
            foreach (var taxLine in totals.TaxBreakdown.Where(x => x.Rate > 0 || x.TaxAmount != 0))
                output.Add($"TVA {taxLine.Rate:0.##}% (base {FormatAmount(taxLine.BaseHt)}): {FormatAmount(taxLine.TaxAmount)}");
        output.Add($"Total TVA: {FormatAmount(totals.TotalTax)}");
        output.Add($"Total TTC: {FormatAmount(totals.TotalTtc)}");
        // Proformas carry no payment, so paid and remaining lines are left out.
        if (header.DocumentTypeCode != "sales_proforma")
        {
            output.Add($"Regle: {FormatAmount(header.PaidAmount)}");
            output.Add($"Reste: {FormatAmount(totals.RemainingAmount)}");
        }
        // The French amount-in-words sentence uses invoice wording for every document type; the
        // Arabic wording follows on its own line.
        if (!string.IsNullOrWhiteSpace(totals.TotalTtcInWords))
            output.Add($"Arrete la presente facture a la somme de: {totals.TotalTtcInWords}.");
        if (!string.IsNullOrWhiteSpace(totals.TotalTtcInWordsAr))
            output.Add(totals.TotalTtcInWordsAr!);
        if (!string.IsNullOrWhiteSpace(branding.BankDetails))
            output.Add($"Banque: {branding.BankDetails}");
        if (!string.IsNullOrWhiteSpace(branding.FooterText))
            output.Add(branding.FooterText);
        if (profile.IncludeSignature)
            output.Add("Signature:");
        if (!string.IsNullOrWhiteSpace(header.Notes))
            output.Add($"Notes: {header.Notes}");
        // Drops any null entry, for example a seller field read as null, before handing lines to
        // the writer.
        return output.Where(x => x is not null).ToArray();
    }

    private static DocumentPrintCompany ToPrintCompany(DocumentRenderCompany company) =>
        new(
            company.LegalName,
            company.TradeName,
            company.LegalForm,
            company.ActivityNature,
            company.CapitalSocial,
            company.Rc,
            company.Nif,
            company.Nis,
            company.Ai,
            company.Address,
            company.City,
            company.Country,
            company.Phone,
            company.Fax,
            company.Email);

    /// <summary>
    /// Counterparty fields read from the document's snapshot; a missing or blank field stays null
    /// so its output line is skipped.
    /// </summary>
    private sealed record CounterpartySnapshotFields(
        string? Address,
        string? LegalForm,
        string? ActivityNature,
        string? Rc,
        string? Nif,
        string? Nis,
        string? Ai,
        string? Phone,
        string? Fax,
        string? Email)
    {
        public static CounterpartySnapshotFields Empty { get; } =
            new(
                Address: null,
                LegalForm: null,
                ActivityNature: null,
                Rc: null,
                Nif: null,
                Nis: null,
                Ai: null,
                Phone: null,
                Fax: null,
                Email: null);
    }

    /// <summary>
    /// A blank, non-object or unparsable snapshot yields Empty rather than failing the render; only
    /// JsonException is caught.
    /// </summary>
    private static CounterpartySnapshotFields ParseCounterpartySnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return CounterpartySnapshotFields.Empty;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return CounterpartySnapshotFields.Empty;
            return new CounterpartySnapshotFields(
                Address: ReadString(root, "Address"),
                LegalForm: ReadString(root, "LegalForm"),
                ActivityNature: ReadString(root, "ActivityNature"),
                Rc: ReadString(root, "Rc"),
                Nif: ReadString(root, "Nif"),
                Nis: ReadString(root, "Nis"),
                Ai: ReadString(root, "Ai"),
                Phone: ReadString(root, "Phone"),
                Fax: ReadString(root, "Fax"),
                Email: ReadString(root, "Email"));
        }
        catch (JsonException)
        {
            return CounterpartySnapshotFields.Empty;
        }
    }

    /// <summary>
    /// Matches property names case-insensitively and returns on the first string-valued match.
    /// {"rc":"","RC":"X"} therefore gives null, because the blank "rc" is found first. Non-string
    /// values are skipped, and a blank string becomes null.
    /// </summary>
    private static string? ReadString(JsonElement root, string propertyName)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                var value = property.Value.GetString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        return null;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '-': type sales_invoice with number
    /// "FV/0012" gives "sales_invoice-FV-0012.pdf". The document id is used when the number is
    /// null.
    /// </summary>
    private static string BuildFileName(DocumentRenderHeader header)
    {
        var number = header.OfficialNumber ?? header.DocumentId.ToString(CultureInfo.InvariantCulture);
        var safeNumber = new string(number.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        return $"{header.DocumentTypeCode}-{safeNumber}.pdf";
    }

    /// <summary>
    /// Converts to the server's local time zone before formatting, so a UTC timestamp near midnight
    /// can show the neighbouring day.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) => value.LocalDateTime.ToString("dd/MM/yyyy", DisplayCulture);
    /// <summary>
    /// Two fixed decimals with grouping: 1234567.5 becomes "1 234 567,50" once the separator is
    /// normalised.
    /// </summary>
    private static string FormatAmount(decimal value) => NormalizePdfNumber(value.ToString("#,0.00", DisplayCulture));
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2.500 prints "2,5" and 3 prints "3".
    /// </summary>
    private static string FormatQty(decimal value) => NormalizePdfNumber(value.ToString("#,0.###", DisplayCulture));

    /// <summary>
    /// Unknown status or method codes print as their raw code. ("paid", null) gives "Réglé", and
    /// ("partial", "cash") gives "Partiel - Espèces".
    /// </summary>
    private static string FormatPayment(string status, string? method)
    {
        var statusLabel = status switch
        {
            "paid" => "Réglé",
            "partial" => "Partiel",
            "pending" => "À terme",
            _ => status
        };
        var methodLabel = method switch
        {
            "cash" => "Espèces",
            "bank" => "Banque",
            "cheque" => "Chèque",
            "card" => "Carte",
            "" or null => "",
            _ => method
        };
        return string.IsNullOrWhiteSpace(methodLabel) ? statusLabel : $"{statusLabel} - {methodLabel}";
    }
    /// <summary>
    /// Replaces the no-break and narrow no-break spaces that French group separators produce with
    /// ordinary spaces.
    /// </summary>
    private static string NormalizePdfNumber(string value) => value.Replace('\u00A0', ' ').Replace('\u202F', ' ');
    /// <summary>
    /// Truncates without an ellipsis; strings at or under max are returned unchanged.
    /// </summary>
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];
    /// <summary>
    /// Skips null and whitespace-only parts: ("SARL", null, " ") gives "SARL", and all-blank input
    /// gives "".
    /// </summary>
    private static string JoinNonEmpty(params string?[] values) => string.Join(" - ", values.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Only invoices, deliveries and receipts get a last payment date; other types return early and
    /// leave the header value as it was. The latest of three sources wins: settlements applied to
    /// the document's own ledger entry, payments booked directly against the document, and positive
    /// cash-sale receipts.
    /// </summary>
    private static async Task LoadPrintPaymentDateAsync(NpgsqlConnection connection, DocumentRenderHeader header)
    {
        if (header.DocumentTypeCode is not ("sales_invoice" or "sales_delivery" or "purchase_invoice" or "purchase_receipt"))
            return;
        var customerScope = header.DocumentTypeCode.StartsWith("sales_", StringComparison.Ordinal);
        var party = customerScope ? "customer" : "supplier";
        // The document entry sits on the debit side for customers and suppliers alike (as written by
        // the accounting services and read by DocumentSettlementSql).
        var debit = "debit";
        var credit = "credit";
        // Money movements of another kind fail the LEFT JOIN condition, so those settlements fall
        // back to the linked payment's date.
        var settlementKind = customerScope ? "customer_receipt" : "supplier_payment";
        // The party prefix is only "customer" or "supplier". MAX ignores null dates, and the
        // result is null when no source yields a date. The document's ledger entry must have
        // entry_type equal to the document type code.
        var paidAt = await connection.ExecuteScalarAsync<DateTime?>(
            $@"SELECT MAX(paid_at) FROM (
    SELECT COALESCE(m.movement_date, p.payment_date) AS paid_at
    FROM {party}_ledger_entries d
    JOIN {party}_settlements s ON s.{debit}_ledger_entry_id = d.id
        AND s.settlement_kind = 'payment_to_document'
    JOIN {party}_ledger_entries e ON e.id = s.{credit}_ledger_entry_id
    LEFT JOIN {party}_money_movements m ON m.id = COALESCE(s.money_movement_id, e.money_movement_id)
        AND m.movement_kind = @Kind
    LEFT JOIN {party}_payments p ON p.id = e.payment_id
    WHERE d.document_id = @Id AND d.entry_type = @Type
    UNION ALL
    SELECT p.payment_date FROM {party}_ledger_entries e
    JOIN {party}_payments p ON p.id = e.payment_id
    WHERE e.document_id = @Id AND e.entry_type = 'payment'
    UNION ALL
    SELECT entry_date FROM cash_journal_entries
    WHERE source_document_id = @Id AND entry_type = 'cash_sale_receipt' AND amount > 0
) payments",
            new { Id = header.DocumentId, Type = header.DocumentTypeCode, Kind = settlementKind });
        // The stored timestamp is taken as UTC, giving an offset-zero DateTimeOffset that
        // FormatDate later shifts to local time.
        header.LastPaymentDate = paidAt is null ? null : new DateTimeOffset(DateTime.SpecifyKind(paidAt.Value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Totals are rebuilt from each line's stored subtotal, rate and tax instead of being
    /// recomputed from prices. Remaining is floored at zero: TTC 1190 with 500 paid leaves 690, and
    /// with 1500 paid leaves 0. Proformas report 0 paid and 0 remaining. The last value is HT
    /// before global discount, so HT 900 with a 100 global discount gives 1000.
    /// </summary>
    private static DocumentPrintTotals BuildTotals(
        IReadOnlyCollection<DocumentRenderLine> lines,
        DocumentRenderHeader header)
    {
        var isProforma = header.DocumentTypeCode == "sales_proforma";
        var fiscal = DocumentFiscalSummaryBuilder.FromStoredLines(lines.Select(x =>
            new DocumentFiscalLine(x.LineSubtotal, x.TaxRate, x.LineTax)).ToArray());
        var paid = isProforma ? 0m : header.PaidAmount;
        var remaining = isProforma ? 0m : Math.Max(0, fiscal.TotalTtc - paid);
        return new DocumentPrintTotals(
            fiscal.TotalTtc,
            paid,
            remaining,
            fiscal.TotalHt,
            fiscal.TotalTax,
            AmountToWordsConverter.ToWords(fiscal.TotalTtc, "fr"),
            AmountToWordsConverter.ToWords(fiscal.TotalTtc, "ar"),
            fiscal.TaxBreakdown.Select(x => new DocumentPrintTaxLine(x.Rate, x.BaseHt, x.TaxAmount)).ToArray(),
            header.GlobalDiscountAmount,
            header.GlobalDiscountMode,
            header.GlobalDiscountValue,
            fiscal.TotalHt + header.GlobalDiscountAmount);
    }

    /// <summary>
    /// A null official number becomes an empty string and a missing posting date falls back to the
    /// document date. Counterparty details come from the same snapshot parse the PDF uses.
    /// </summary>
    private static DocumentPrintHeader ToPrintHeader(DocumentRenderHeader header)
    {
        var counterparty = ParseCounterpartySnapshot(header.CounterpartySnapshotJson);
        return new DocumentPrintHeader(
            header.DocumentTypeName,
            header.OfficialNumber ?? "",
            header.DocumentDate,
            header.PostingDate ?? header.DocumentDate,
            header.CounterpartyName,
            header.CounterpartyReference,
            header.PaymentStatus,
            header.PaymentMethod,
            header.Notes,
            counterparty.Address,
            counterparty.LegalForm,
            counterparty.ActivityNature,
            counterparty.Rc,
            counterparty.Nif,
            counterparty.Nis,
            counterparty.Ai,
            header.ValidUntil,
            header.SourceProformaNumber,
            counterparty.Phone,
            counterparty.Fax,
            counterparty.Email,
            header.LastPaymentDate,
            header.ValidatedAt);
    }

    /// <summary>
    /// For *_credit_note types with an amount-mode discount, the printed discount value is the
    /// computed line discount amount rather than the stored value. The pre-global HT adds the
    /// line's global share only when the header has a positive global discount: subtotal 90 plus
    /// share 10 gives 100.
    /// </summary>
    private static DocumentPrintLine ToPrintLine(DocumentRenderLine line, DocumentRenderHeader header)
    {
        var returnGlobal = header.DocumentTypeCode.EndsWith("_credit_note", StringComparison.Ordinal);
        return new DocumentPrintLine(
            line.ProductSku,
            line.ProductName,
            line.UnitCode,
            line.Quantity,
            line.UnitPrice,
            line.DiscountPercent,
            line.TaxRate,
            line.LineTotal,
            line.LineSubtotal,
            line.LineTax,
            line.DiscountMode,
            returnGlobal && line.DiscountMode == "amount" ? line.LineDiscountAmount : line.DiscountValue,
            line.LineSubtotal + (header.GlobalDiscountAmount > 0 ? line.LineGlobalDiscountAmount : 0m));
    }

    /// <summary>
    /// Uses the seller frozen in the legal snapshot, read from its "seller" object or from the root
    /// object itself, as long as it has a non-blank LegalName. Malformed snapshot JSON throws here,
    /// because Parse is not guarded. Without a usable snapshot, proformas fail and other types fall
    /// back to the cached active company profile.
    /// </summary>
    private Task<DocumentRenderCompany> LoadRenderCompanyAsync(NpgsqlConnection connection, DocumentRenderHeader header)
    {
        if (!string.IsNullOrWhiteSpace(header.LegalSnapshotJson))
        {
            using var document = JsonDocument.Parse(header.LegalSnapshotJson);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("seller", out var seller))
                root = seller;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var snapshot = JsonSerializer.Deserialize<DocumentRenderCompany>(root, SnapshotJson);
                if (snapshot is not null && !string.IsNullOrWhiteSpace(snapshot.LegalName))
                    return Task.FromResult(snapshot);
            }
        }
        if (header.DocumentTypeCode == "sales_proforma")
            throw new InvalidOperationException("invalid_proforma_document");
        return GetCompanyCachedAsync(connection);
    }
}
