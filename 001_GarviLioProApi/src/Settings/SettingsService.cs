/*
 * Reads and saves the application's settings: company legal profile, tax defaults, branding and
 * logo, per-document print profiles, product label printing and document numbering series.
 * GetAsync and SaveAsync each open their own connection, create any missing default rows, and
 * return the same six-part AppSettingsResponse built by the private Load methods. SaveAsync
 * validates the whole request in memory first, then writes every section, the series checks and
 * three audit rows inside one transaction. It reloads all sections inside that transaction before
 * committing, so the response reflects what was written. Validation failures surface as
 * InvalidOperationException carrying a short code string as the message.
 */
namespace GarviLio.Pro.Api.Settings;

using GarviLio.Pro.Api.Data;
using Dapper;
using GarviLio.Pro.Api.Products;
using GarviLio.Pro.Core.Calculations;
using GarviLio.Pro.Core.Products;
using Npgsql;

public sealed class SettingsService
{
    /// <summary>
    /// Connection source only; the service keeps no other state, so concurrent calls share nothing
    /// but the database.
    /// </summary>
    private readonly Db _db;

    public SettingsService(Db db)
    {
        _db = db;
    }

    /// <summary>
    /// Runs the default-row inserts without a transaction, so a first read can create branding,
    /// label and print profile rows as a side effect before loading all six sections.
    /// </summary>
    public async Task<AppSettingsResponse> GetAsync()
    {
        await using var connection = _db.Open();
        await EnsureSettingsRowsAsync(connection);
        var company = await LoadCompanyAsync(connection, null);
        var tax = await LoadTaxAsync(connection, null);
        var branding = await LoadBrandingAsync(connection, null);
        var printProfiles = await LoadPrintProfilesAsync(connection, null);
        var productLabels = await LoadProductLabelsAsync(connection, null);
        var documentSeries = await LoadDocumentSeriesAsync(connection, null);
        return new AppSettingsResponse(company, tax, branding, printProfiles, productLabels, documentSeries);
    }

    /// <summary>
    /// Order matters: every Validate call runs before a connection is opened, so a malformed
    /// request fails without touching the database. The editability check then runs inside the
    /// transaction, and because the transaction is disposed without commit on any exception, a
    /// failure at any later step rolls back all writes, including the default rows inserted in this
    /// call.
    /// </summary>
    public async Task<AppSettingsResponse> SaveAsync(SaveAppSettingsRequest request, long? userId)
    {
        ValidateCompany(request.Company);
        ValidateTax(request.Tax);
        ValidateBranding(request.Branding);
        ValidatePrintProfiles(request.PrintProfiles);
        // Product label validation also parses the label size, and the parsed value's Code is what
        // gets written later, not the raw request string.
        var labelSize = ValidateProductLabels(request.ProductLabels);
        ValidateDocumentSeries(request.DocumentSeries);
        await using var connection = _db.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        await EnsureSettingsRowsAsync(connection, transaction);
        // Confirms every submitted series id names an active row of the six supported document
        // types before any update runs; otherwise the per-series UPDATE below would silently match
        // nothing.
        await EnsureDocumentSeriesEditableAsync(connection, transaction, request.DocumentSeries);

        // Updates every active company row and returns an id for the audit entry.
        // EnsureSettingsRowsAsync creates no company or tax row, so these updates affect only rows
        // that already exist. Required text is trimmed; optional text becomes null when blank.
        var companyId = await connection.ExecuteScalarAsync<long>(
            """
            UPDATE company_legal_profiles
            SET legal_name = @LegalName,
                trade_name = @TradeName,
                legal_form = @LegalForm,
                activity_nature = @ActivityNature,
                capital_social = @CapitalSocial,
                rc = @Rc,
                nif = @Nif,
                nis = @Nis,
                ai = @Ai,
                address = @Address,
                city = @City,
                country = @Country,
                phone = @Phone,
                fax = @Fax,
                email = @Email,
                updated_at = now()
            WHERE is_active = TRUE
            RETURNING id
            """,
            new
            {
                LegalName = NormalizeRequired(request.Company.LegalName),
                TradeName = Normalize(request.Company.TradeName),
                LegalForm = Normalize(request.Company.LegalForm),
                ActivityNature = Normalize(request.Company.ActivityNature),
                CapitalSocial = Normalize(request.Company.CapitalSocial),
                Rc = Normalize(request.Company.Rc),
                Nif = Normalize(request.Company.Nif),
                Nis = Normalize(request.Company.Nis),
                Ai = Normalize(request.Company.Ai),
                Address = Normalize(request.Company.Address),
                City = Normalize(request.Company.City),
                Country = Normalize(request.Company.Country),
                Phone = Normalize(request.Company.Phone),
                Fax = Normalize(request.Company.Fax),
                Email = Normalize(request.Company.Email)
            },
            transaction);

        // Rounding method and calculation method are written as fixed values whatever the request
        // holds; only the two VAT rates and the rounding precision come from the caller.
        await connection.ExecuteAsync(
            """
            UPDATE tax_settings
            SET default_purchase_vat_rate = @DefaultPurchaseVatRate,
                default_sales_vat_rate = @DefaultSalesVatRate,
                rounding_precision = @RoundingPrecision,
                rounding_method = 'away_from_zero',
                calculation_method = 'line',
                updated_at = now()
            WHERE is_active = TRUE
            """,
            new
            {
                request.Tax.DefaultPurchaseVatRate,
                request.Tax.DefaultSalesVatRate,
                request.Tax.RoundingPrecision
            },
            transaction);

        // A null LogoBytes clears the stored logo, since validation guarantees file name and
        // content type are blank in that case. logo_updated_at moves only when the bytes actually
        // change; IS DISTINCT FROM treats two nulls as equal, so saving with no logo twice keeps
        // the old timestamp.
        var brandingId = await connection.ExecuteScalarAsync<long>(
            """
            UPDATE company_branding_settings
            SET logo_file_name = @LogoFileName,
                logo_content_type = @LogoContentType,
                logo_bytes = @LogoBytes,
                logo_updated_at = CASE
                    WHEN @LogoBytes IS DISTINCT FROM logo_bytes THEN now()
                    ELSE logo_updated_at
                END,
                header_accent_color = @HeaderAccentColor,
                footer_text = @FooterText,
                bank_details = @BankDetails,
                updated_at = now()
            WHERE is_active = TRUE
            RETURNING id
            """,
            new
            {
                LogoFileName = Normalize(request.Branding.LogoFileName),
                LogoContentType = Normalize(request.Branding.LogoContentType),
                request.Branding.LogoBytes,
                HeaderAccentColor = NormalizeRequired(request.Branding.HeaderAccentColor),
                FooterText = Normalize(request.Branding.FooterText),
                BankDetails = Normalize(request.Branding.BankDetails)
            },
            transaction);

        // Upserts one row per submitted profile keyed by document_type_code: an existing row is
        // overwritten, a new code gets a fresh row. Profiles not included in the request are left
        // as they are.
        foreach (var profile in request.PrintProfiles)
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO document_print_profiles (
                    document_type_code,
                    layout_kind,
                    paper_kind,
                    include_logo,
                    include_signature,
                    archive_pdf_on_post,
                    default_copies,
                    printer_name,
                    updated_at
                )
                VALUES (
                    @DocumentTypeCode,
                    @LayoutKind,
                    @PaperKind,
                    @IncludeLogo,
                    @IncludeSignature,
                    @ArchivePdfOnPost,
                    @DefaultCopies,
                    @PrinterName,
                    now()
                )
                ON CONFLICT (document_type_code) DO UPDATE
                SET layout_kind = EXCLUDED.layout_kind,
                    paper_kind = EXCLUDED.paper_kind,
                    include_logo = EXCLUDED.include_logo,
                    include_signature = EXCLUDED.include_signature,
                    archive_pdf_on_post = EXCLUDED.archive_pdf_on_post,
                    default_copies = EXCLUDED.default_copies,
                    printer_name = EXCLUDED.printer_name,
                    updated_at = now()
                """,
                new
                {
                    DocumentTypeCode = NormalizeRequired(profile.DocumentTypeCode),
                    LayoutKind = NormalizeRequired(profile.LayoutKind),
                    PaperKind = NormalizeRequired(profile.PaperKind),
                    profile.IncludeLogo,
                    profile.IncludeSignature,
                    profile.ArchivePdfOnPost,
                    profile.DefaultCopies,
                    PrinterName = Normalize(profile.PrinterName)
                },
                transaction);
        }

        // layout_json is cast to jsonb in SQL; the value passed is the re-serialized layout, not
        // the caller's raw text.
        await connection.ExecuteAsync(
            """
            UPDATE product_label_print_settings
            SET label_size = @LabelSize,
                barcode_symbology = @BarcodeSymbology,
                show_product_name = @ShowProductName,
                show_sale_price = @ShowSalePrice,
                show_barcode_text = @ShowBarcodeText,
                default_copies = @DefaultCopies,
                printer_name = @PrinterName,
                layout_json = @LayoutJson::jsonb,
                updated_at = now()
            WHERE is_active = TRUE
            """,
            new
            {
                LabelSize = labelSize.Code,
                BarcodeSymbology = NormalizeRequired(request.ProductLabels.BarcodeSymbology),
                request.ProductLabels.ShowProductName,
                request.ProductLabels.ShowSalePrice,
                request.ProductLabels.ShowBarcodeText,
                request.ProductLabels.DefaultCopies,
                PrinterName = Normalize(request.ProductLabels.PrinterName),
                LayoutJson = NormalizeLayoutJson(request.ProductLabels.LayoutJson)
            },
            transaction);

        // Only name, prefix, period and padding are editable here; document type, current year,
        // site code and the active flag are never changed by this method.
        foreach (var series in request.DocumentSeries)
        {
            await connection.ExecuteAsync(
                """
                UPDATE document_series
                SET name = @Name,
                    prefix = @Prefix,
                    period_kind = @PeriodKind,
                    sequence_padding = @SequencePadding,
                    updated_at = now()
                WHERE id = @Id
                  AND is_active = TRUE
                """,
                new
                {
                    series.Id,
                    Name = NormalizeRequired(series.Name),
                    Prefix = NormalizePrefix(series.Prefix),
                    PeriodKind = NormalizeRequired(series.PeriodKind),
                    series.SequencePadding
                },
                transaction);
        }

        // The series audit entity id is the submitted ids sorted and comma-joined, for example ids
        // 7, 3, 5 become "3,5,7", so the same set always logs the same string.
        var seriesEntityId = string.Join(",", request.DocumentSeries.Select(x => x.Id).OrderBy(x => x));
        // Writes three audit rows in one statement; userId may be null, and the machine name is
        // the API host's, not the client's.
        await connection.ExecuteAsync(
            """
            INSERT INTO audit_logs (user_id, action, entity_type, entity_id, machine_name)
            VALUES (@UserId, 'settings.updated', 'company_legal_profiles', @EntityId, @MachineName),
                   (@UserId, 'settings.branding_updated', 'company_branding_settings', @BrandingId, @MachineName),
                   (@UserId, 'settings.document_series_updated', 'document_series', @SeriesEntityId, @MachineName)
            """,
            new
            {
                UserId = userId,
                EntityId = companyId.ToString(),
                BrandingId = brandingId.ToString(),
                SeriesEntityId = seriesEntityId,
                MachineName = Environment.MachineName
            },
            transaction);

        // Reloads through the open transaction so the response shows the uncommitted writes; if
        // the commit then fails, the exception propagates and no response is returned.
        var company = await LoadCompanyAsync(connection, transaction);
        var tax = await LoadTaxAsync(connection, transaction);
        var branding = await LoadBrandingAsync(connection, transaction);
        var printProfiles = await LoadPrintProfilesAsync(connection, transaction);
        var productLabels = await LoadProductLabelsAsync(connection, transaction);
        var documentSeries = await LoadDocumentSeriesAsync(connection, transaction);
        var response = new AppSettingsResponse(company, tax, branding, printProfiles, productLabels, documentSeries);
        await transaction.CommitAsync();
        return response;
    }

    /// <summary>
    /// QuerySingleAsync throws when no active company row exists; with several active rows, the one
    /// with the lowest id is returned.
    /// </summary>
    private static async Task<CompanyLegalProfileItem> LoadCompanyAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        return await connection.QuerySingleAsync<CompanyLegalProfileItem>(
            """
            SELECT id,
                   legal_name AS LegalName,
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
    }

    /// <summary>
    /// Same single-row rule as the company load: lowest-id active row, and an exception if there is
    /// none.
    /// </summary>
    private static async Task<TaxSettingsItem> LoadTaxAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction)
    {
        return await connection.QuerySingleAsync<TaxSettingsItem>(
            """
            SELECT id,
                   default_purchase_vat_rate AS DefaultPurchaseVatRate,
                   default_sales_vat_rate AS DefaultSalesVatRate,
                   rounding_precision AS RoundingPrecision,
                   rounding_method AS RoundingMethod,
                   calculation_method AS CalculationMethod
            FROM tax_settings
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Includes the raw logo bytes, so every settings read and save response carries the full
    /// image, up to the 1 MiB accepted by validation.
    /// </summary>
    private static async Task<CompanyBrandingSettingsItem> LoadBrandingAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        return await connection.QuerySingleAsync<CompanyBrandingSettingsItem>(
            """
            SELECT id,
                   logo_file_name AS LogoFileName,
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
    }

    /// <summary>
    /// Starts from document_types and LEFT JOINs profiles, so each of the six supported types
    /// yields a row even without a saved profile. The COALESCE defaults repeat those in
    /// EnsureSettingsRowsAsync: compact for sales_delivery, two copies for both invoice types. Rows
    /// come in a fixed order: sales invoice, delivery, credit note, then the purchase equivalents.
    /// </summary>
    private static async Task<IReadOnlyCollection<DocumentPrintProfileItem>> LoadPrintProfilesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        var rows = await connection.QueryAsync<DocumentPrintProfileItem>(
            """
            SELECT dt.code AS DocumentTypeCode,
                   dt.name AS DocumentTypeName,
                   COALESCE(profile.layout_kind, CASE WHEN dt.code = 'sales_delivery' THEN 'compact' ELSE 'standard' END) AS LayoutKind,
                   COALESCE(profile.paper_kind, 'a4') AS PaperKind,
                   COALESCE(profile.include_logo, TRUE) AS IncludeLogo,
                   COALESCE(profile.include_signature, FALSE) AS IncludeSignature,
                   COALESCE(profile.archive_pdf_on_post, TRUE) AS ArchivePdfOnPost,
                   COALESCE(profile.default_copies, CASE WHEN dt.code IN ('sales_invoice', 'purchase_invoice') THEN 2 ELSE 1 END) AS DefaultCopies,
                   profile.printer_name AS PrinterName
            FROM document_types dt
            LEFT JOIN document_print_profiles profile ON profile.document_type_code = dt.code
            WHERE dt.code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note', 'purchase_receipt', 'purchase_invoice', 'purchase_credit_note')
            ORDER BY CASE dt.code
                WHEN 'sales_invoice' THEN 1
                WHEN 'sales_delivery' THEN 2
                WHEN 'sales_credit_note' THEN 3
                WHEN 'purchase_invoice' THEN 4
                WHEN 'purchase_receipt' THEN 5
                WHEN 'purchase_credit_note' THEN 6
                ELSE 99
            END
            """,
            transaction: transaction);
        return rows.AsList();
    }

    /// <summary>
    /// Returns layout_json as stored; it was normalized on save, so it is whatever
    /// ProductLabelLayout.Serialize produced.
    /// </summary>
    private static async Task<ProductLabelPrintSettingsItem> LoadProductLabelsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        return await connection.QuerySingleAsync<ProductLabelPrintSettingsItem>(
            """
            SELECT id,
                   label_size AS LabelSize,
                   barcode_symbology AS BarcodeSymbology,
                   show_product_name AS ShowProductName,
                   show_sale_price AS ShowSalePrice,
                   show_barcode_text AS ShowBarcodeText,
                   default_copies AS DefaultCopies,
                   printer_name AS PrinterName,
                   layout_json AS LayoutJson
            FROM product_label_print_settings
            WHERE is_active = TRUE
            ORDER BY id
            LIMIT 1
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Unlike the editability check, this query does not filter on is_active, so inactive series
    /// are listed too, with IsActive exposed. Rows are ordered by the same document type ranking as
    /// print profiles, then by id within each type.
    /// </summary>
    private static async Task<IReadOnlyCollection<DocumentSeriesSettingsItem>> LoadDocumentSeriesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        var rows = await connection.QueryAsync<DocumentSeriesSettingsItem>(
            """
            SELECT ds.id AS Id,
                   ds.document_type_code AS DocumentTypeCode,
                   dt.name AS DocumentTypeName,
                   ds.name AS Name,
                   ds.prefix AS Prefix,
                   ds.period_kind AS PeriodKind,
                   ds.sequence_padding AS SequencePadding,
                   ds.current_year AS CurrentYear,
                   ds.site_code AS SiteCode,
                   ds.is_active AS IsActive
            FROM document_series ds
            JOIN document_types dt ON dt.code = ds.document_type_code
            WHERE ds.document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note', 'purchase_receipt', 'purchase_invoice', 'purchase_credit_note')
            ORDER BY CASE ds.document_type_code
                WHEN 'sales_invoice' THEN 1
                WHEN 'sales_delivery' THEN 2
                WHEN 'sales_credit_note' THEN 3
                WHEN 'purchase_invoice' THEN 4
                WHEN 'purchase_receipt' THEN 5
                WHEN 'purchase_credit_note' THEN 6
                ELSE 99
            END,
            ds.id
            """,
            transaction: transaction);
        return rows.AsList();
    }

    /// <summary>
    /// Idempotent seeding: each insert runs only when its target row is absent, so repeated calls
    /// add nothing. Branding and label rows are created with only is_active set and rely on column
    /// defaults for the rest. Print profiles use ON CONFLICT on document_type_code, which requires
    /// a unique constraint on that column and keeps any saved profile untouched. Only codes present
    /// in document_types get a row.
    /// </summary>
    private static async Task EnsureSettingsRowsAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction = null)
    {
        await connection.ExecuteAsync(
            """
            INSERT INTO company_branding_settings (is_active)
            SELECT TRUE
            WHERE NOT EXISTS (SELECT 1 FROM company_branding_settings WHERE is_active = TRUE);

            INSERT INTO product_label_print_settings (is_active)
            SELECT TRUE
            WHERE NOT EXISTS (SELECT 1 FROM product_label_print_settings WHERE is_active = TRUE);

            INSERT INTO document_print_profiles (
                document_type_code,
                layout_kind,
                paper_kind,
                include_logo,
                include_signature,
                archive_pdf_on_post,
                default_copies
            )
            SELECT code,
                   CASE WHEN code = 'sales_delivery' THEN 'compact' ELSE 'standard' END,
                   'a4',
                   TRUE,
                   FALSE,
                   TRUE,
                   CASE WHEN code IN ('sales_invoice', 'purchase_invoice') THEN 2 ELSE 1 END
            FROM document_types
            WHERE code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note', 'purchase_receipt', 'purchase_invoice', 'purchase_credit_note')
            ON CONFLICT (document_type_code) DO NOTHING;
            """,
            transaction: transaction);
    }

    /// <summary>
    /// Nine fields are mandatory; trade name, capital, AI, city, country and email may be blank.
    /// IsMissing also rejects placeholder values, so a field still holding its seeded marker text
    /// counts as incomplete.
    /// </summary>
    private static void ValidateCompany(SaveCompanyLegalProfileRequest company)
    {
        if (IsMissing(company.LegalName) || IsMissing(company.LegalForm) || IsMissing(company.ActivityNature) ||
            IsMissing(company.Rc) || IsMissing(company.Nif) || IsMissing(company.Nis) || IsMissing(company.Address) ||
            IsMissing(company.Phone) || IsMissing(company.Fax))
        {
            throw new InvalidOperationException("company_legal_profile_incomplete");
        }
    }

    /// <summary>
    /// Both VAT rates must lie in 0 to 100 inclusive, so 0 and 100 pass and 100.01 fails. Which
    /// rounding increments are acceptable is decided entirely by DocumentPrecision.
    /// </summary>
    private static void ValidateTax(SaveTaxSettingsRequest tax)
    {
        if (tax.DefaultPurchaseVatRate < 0 || tax.DefaultPurchaseVatRate > 100 ||
            tax.DefaultSalesVatRate < 0 || tax.DefaultSalesVatRate > 100 ||
            !DocumentPrecision.IsSupportedIncrement(tax.RoundingPrecision))
        {
            throw new InvalidOperationException("invalid_tax_settings");
        }
    }

    /// <summary>
    /// The accent colour is trimmed before checking, so " #1A2b3C " passes: seven characters, a
    /// leading '#', then six hex digits of either case. "#FFF" or "1A2B3C" fail.
    /// </summary>
    private static void ValidateBranding(SaveCompanyBrandingSettingsRequest branding)
    {
        var accent = NormalizeRequired(branding.HeaderAccentColor);
        if (accent.Length != 7 || accent[0] != '#' || !accent.Skip(1).All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("invalid_branding_settings");
        }

        // Without logo bytes, the name and content type must also be blank; this keeps the
        // clear-logo path in SaveAsync consistent.
        if (branding.LogoBytes is null)
        {
            if (!string.IsNullOrWhiteSpace(branding.LogoFileName) || !string.IsNullOrWhiteSpace(branding.LogoContentType))
            {
                throw new InvalidOperationException("invalid_branding_settings");
            }

            return;
        }

        // A logo may be at most 1,048,576 bytes (1 MiB) and needs a file name. The content type
        // must be exactly image/png or image/jpeg, compared case-sensitively and without trimming.
        if (branding.LogoBytes.Length > 1_048_576 ||
            string.IsNullOrWhiteSpace(branding.LogoFileName) ||
            branding.LogoContentType is not ("image/png" or "image/jpeg"))
        {
            throw new InvalidOperationException("invalid_branding_settings");
        }
    }

    /// <summary>
    /// An empty list is rejected outright. Layout and paper values are compared exactly, before the
    /// trimming done at write time, so "A4" or "a4 " fail.
    /// </summary>
    private static void ValidatePrintProfiles(IReadOnlyCollection<SaveDocumentPrintProfileRequest> profiles)
    {
        if (profiles.Count == 0)
        {
            throw new InvalidOperationException("invalid_print_profile");
        }

        foreach (var profile in profiles)
        {
            // Only presence is checked for the document type code; copies must be 1 to 5
            // inclusive.
            if (IsMissing(profile.DocumentTypeCode) ||
                profile.LayoutKind is not ("standard" or "compact" or "thermal") ||
                profile.PaperKind is not ("a4" or "ticket_80") ||
                profile.DefaultCopies is < 1 or > 5)
            {
                throw new InvalidOperationException("invalid_print_profile");
            }
        }
    }

    /// <summary>
    /// Label copies allow up to 100, unlike the 1 to 5 range for document print profiles. The
    /// barcode symbology must match one of three lowercase values exactly.
    /// </summary>
    private static ProductLabelSize ValidateProductLabels(SaveProductLabelPrintSettingsRequest settings)
    {
        if (!ProductLabelSize.TryParse(settings.LabelSize, out var labelSize) ||
            settings.BarcodeSymbology is not ("auto" or "code128" or "ean13") ||
            settings.DefaultCopies is < 1 or > 100)
        {
            throw new InvalidOperationException("invalid_product_label_settings");
        }

        return labelSize;
    }

    /// <summary>
    /// Round-trips the layout through the layout model, so what gets stored is in the model's own
    /// serialized form rather than the caller's text.
    /// </summary>
    private static string NormalizeLayoutJson(string? json)
    {
        return ProductLabelLayout.Serialize(ProductLabelLayout.Deserialize(json));
    }

    /// <summary>
    /// Requires at least one row and no repeated ids, so two edits to the same series in one
    /// request are rejected rather than applied in sequence.
    /// </summary>
    private static void ValidateDocumentSeries(IReadOnlyCollection<SaveDocumentSeriesSettingsRequest> seriesRows)
    {
        if (seriesRows.Count == 0)
        {
            throw new InvalidOperationException("invalid_document_series");
        }

        if (seriesRows.Select(x => x.Id).Distinct().Count() != seriesRows.Count)
        {
            throw new InvalidOperationException("invalid_document_series");
        }

        foreach (var series in seriesRows)
        {
            // The prefix is upper-cased before checking, so "fa" is accepted and stored as "FA";
            // the same normalization runs again when writing.
            var prefix = NormalizePrefix(series.Prefix);
            // Padding 1 to 12 bounds the digits of the sequence number; period kind must be
            // exactly yearly or monthly.
            if (series.Id <= 0 ||
                IsMissing(series.Name) ||
                string.IsNullOrWhiteSpace(prefix) ||
                !IsValidSeriesPrefix(prefix) ||
                series.PeriodKind is not ("yearly" or "monthly") ||
                series.SequencePadding is < 1 or > 12)
            {
                throw new InvalidOperationException("invalid_document_series");
            }
        }
    }

    /// <summary>
    /// Compares how many distinct submitted ids match active, supported series with how many ids
    /// were sent. Example: ids 4 and 9 where series 9 is inactive give count 1 against length 2, so
    /// the save aborts inside the transaction.
    /// </summary>
    private static async Task EnsureDocumentSeriesEditableAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyCollection<SaveDocumentSeriesSettingsRequest> seriesRows)
    {
        var ids = seriesRows.Select(x => x.Id).Distinct().ToArray();
        var count = await connection.ExecuteScalarAsync<int>(
            """
            SELECT count(*)::INT
            FROM document_series
            WHERE id = ANY(@Ids)
              AND is_active = TRUE
              AND document_type_code IN ('sales_delivery', 'sales_invoice', 'sales_credit_note', 'purchase_receipt', 'purchase_invoice', 'purchase_credit_note')
            """,
            new { Ids = ids },
            transaction);
        if (count != ids.Length)
        {
            throw new InvalidOperationException("invalid_document_series");
        }
    }

    /// <summary>
    /// Trims only; callers use it for values that validation has already required or that the
    /// schema treats as mandatory.
    /// </summary>
    private static string NormalizeRequired(string value)
    {
        return value.Trim();
    }

    private static string NormalizePrefix(string value)
    {
        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Accepts 1 to 12 characters, starting with an uppercase letter or digit and continuing with
    /// letters, digits, underscore, hyphen, dot or slash. "FAC-01/" passes; "-FA" fails on its
    /// first character; "FA 01" fails on the space. Lowercase letters are rejected, so input must
    /// be upper-cased first.
    /// </summary>
    private static bool IsValidSeriesPrefix(string value)
    {
        if (value.Length is < 1 or > 12 ||
            !((value[0] is >= 'A' and <= 'Z') || (value[0] is >= '0' and <= '9')))
        {
            return false;
        }

        return value.All(c =>
            (c is >= 'A' and <= 'Z') ||
            (c is >= '0' and <= '9') ||
            c is '_' or '-' or '.' or '/');
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional columns store NULL rather than
    /// empty strings: "  " becomes null, " Alger " becomes "Alger".
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Treats null, whitespace and any value starting with the A_CONFIGURER marker, in any letter
    /// case and after trimming, as missing.
    /// </summary>
    private static bool IsMissing(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Trim().StartsWith("A_CONFIGURER", StringComparison.OrdinalIgnoreCase);
    }
}
