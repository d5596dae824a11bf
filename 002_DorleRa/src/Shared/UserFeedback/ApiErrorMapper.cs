/*
 * Turns a failure code from the API layer into a user-facing message drawn from the WPF
 * application resources. FromException takes the code from an exception that implements
 * IApiFailure and passes it to ToMessage. ToMessage trims the code, lets LicenseAccessCoordinator
 * see it, and looks it up in a fixed table of resource keys. Text resolves each chosen key against
 * Application.Current resources and falls back to the key text itself, so a missing resource shows
 * as its key name rather than failing. Codes with no table entry still produce a message, built
 * from a generic template that embeds the raw code.
 */
using System.Globalization;
using System.Windows;
using GarviLio.Pro.Core.Runtime;
using DorleRa.Ops;

namespace DorleRa.Shared.UserFeedback;

/// <summary>
/// Holds no state: every member is static, and the only lookup data is the switch table inside
/// ToMessage. Supporting a new server code means adding one arm there and a matching string
/// resource that Application.Current can find. Without that resource the user sees the bare key.
/// </summary>
public static class ApiErrorMapper
{
    /// <summary>
    /// Accepts any exception, but only one that implements IApiFailure contributes a code. Every
    /// other exception, and a null one, leaves the code null. That yields the fallback message, not
    /// the "unknown error with code" text, so callers can safely pass exceptions of any origin.
    /// </summary>
    public static string FromException(
        Exception error,
        string fallbackResourceKey = "Feedback.UnknownError"
    )
    {
        // Using `as` with `?.` keeps a non-API exception from throwing here. The Code it returns
        // may itself be null or blank, and ToMessage treats that the same as having no code.
        var code = (error as IApiFailure)?.Code;
        // The fallback key is passed on unchanged. A caller-supplied key, for example a
        // screen-specific load-failure text, replaces the generic unknown-error text only when
        // there is no usable code.
        return ToMessage(code, fallbackResourceKey);
    }

    /// <summary>
    /// The result comes from one of three paths: a blank code gives the fallback resource, a code
    /// in the table gives its mapped resource, and any other code gives the generic template with
    /// the code inserted. Example: "  sales_cart_limit " is trimmed to "sales_cart_limit", mapped
    /// to "Sales.Carts.Limit", and the string stored under that key is returned.
    /// </summary>
    public static string ToMessage(
        string? code,
        string fallbackResourceKey = "Feedback.UnknownError"
    )
    {
        // Null, empty and whitespace-only codes all count as missing. They return before the
        // license hook runs, so that hook only ever receives non-blank codes.
        if (string.IsNullOrWhiteSpace(code))
        {
            // The fallback also goes through Text, so if the resource is absent the caller gets
            // the key name itself, e.g. "Feedback.UnknownError".
            return Text(fallbackResourceKey);
        }

        // The code is trimmed once, and the trimmed value is used for the hook, the lookup and the
        // unknown-code message. Surrounding whitespace therefore cannot cause a table miss or leak
        // into the displayed text.
        var normalized = code.Trim();
        // Called for every non-blank code, mapped or not, before the message is chosen. The lookup
        // below uses nothing it returns, so any effect it has is a side effect separate from the
        // text this method produces.
        LicenseAccessCoordinator.HandleIfLicenseError(normalized);
        // Matching is ordinal and case-sensitive: "Forbidden" maps to "Feedback.Forbidden", but
        // "forbidden" falls through to the unknown-code path. Many codes share a key, through `or`
        // patterns or separate arms; for example, six codes about missing, unposted or unsupported
        // source documents all show "CreditNotes.LoadFailed". The one guarded arm catches any code
        // starting with "background_capture_", so "background_capture_timeout" yields
        // "Settings.BackgroundSetupFailed". No constant arm has that prefix, so the arm's position
        // does not matter. The discard arm yields null to mark an unmapped code.
        var key = normalized switch
        {
            "grid_query_invalid" => "Grid.InvalidQuery",
            "grid_page_invalid" or "grid_page_missing" => "Grid.LoadFailed",
            "invalid_ticket_print_settings" => "Settings.Ticket.Invalid",
            "document_ticket_paper_mismatch" => "Settings.Ticket.PaperMismatch",
            "sales_cart_conflict" => "Sales.Carts.Conflict",
            "sales_cart_last_required" => "Sales.Carts.LastRequired",
            "sales_cart_limit" => "Sales.Carts.Limit",
            "sales_cart_invalid" or "sales_cart_save_failed" => "Sales.Carts.SaveFailed",
            "background_installer_cancelled" => "Settings.BackgroundSetupCancelled",
            "mobile_retry_renewal_failed" => "Settings.MobileRenewalFailed",
            "background_update_unsaved_changes" => "Settings.BackgroundSetupSaveFirst",
            "background_update_package_invalid" or "background_update_service_failed" => "Updates.ManagedUpgradeFailed",
            "background_installer_not_approved"
            or "background_broker_version_conflict" => "Settings.BackgroundSetupPackageRequired",
            "background_installer_local_request_required" => "Settings.BackgroundSetupLocalOnly",
            "background_installer_authentication_required" => "Feedback.Unauthorized",
            "background_installer_admin_required" => "Feedback.Forbidden",
            "background_installer_remote_access_required" => "Settings.RemoteAccessGated",
            "background_installer_busy" => "Settings.BackgroundSetupBusy",
            "background_installer_restored" => "Settings.BackgroundSetupRestored",
            "background_installer_result_unknown" => "Settings.BackgroundSetupUnknown",
            "background_installer_reconnect_failed" => "Feedback.ConnectionFailed",
            "background_installer_failed" or "background_installer_unsafe_environment" => "Settings.BackgroundSetupFailed",
            var value when value.StartsWith("background_capture_", StringComparison.Ordinal)
                => "Settings.BackgroundSetupFailed",
            "proforma_request_mismatch" => "Proformas.RequestMismatch",
            "proforma_already_converted" => "Proformas.AlreadyConverted",
            "proforma_conversion_request_mismatch" => "Proformas.RequestMismatch",
            "proforma_expired" => "Proformas.Expired",
            "proforma_source_changed" => "Proformas.SourceChanged",
            "proforma_customer_mismatch" => "Proformas.CustomerMismatch",
            "proforma_unit_mismatch" => "Proformas.UnitMismatch",
            "invalid_proforma_conversion" or "invalid_proforma_conversion_line" or "proforma_conversion_incomplete" => "Proformas.MappingRequired",
            "proforma_not_found" => "Proformas.LoadFailed",
            "invalid_sales_document_type" => "Sales.InvalidDocumentType",
            "invalid_proforma_document" or "invalid_proforma_request" or "invalid_proforma_line" => "Proformas.Failed",
            "proforma_lines_required" => "Proformas.LineLimit",
            "proforma_pdf_requires_visual_export" => "Proformas.VisualExportRequired",
            "Forbidden" => "Feedback.Forbidden",
            "duplicate_user" => "Users.Duplicate",
            "invalid_role" => "Users.InvalidRole",
            "weak_password" => "Users.WeakPassword",
            "admin_permissions_cannot_change" => "Users.AdminPermissionsBlocked",
            "user_not_found" => "Users.NotFound",
            "Unauthorized" => "Feedback.Unauthorized",
            "session_database_changed" => "Feedback.Unauthorized",
            "InternalServerError" => "Feedback.ServerError",
            "ServiceUnavailable" => "Feedback.ServerError",
            "HttpRequestError" => "Feedback.ConnectionFailed",
            "backup_restore_offline_required" => "Settings.BackupRestoreOfflineRequired",
            "backup_restore_confirmation_required" => "Settings.BackupRestoreConfirmationRequired",
            "backup_restore_busy" => "Settings.BackupRestoreBusy",
            "backup_restore_recovery_required" => "Settings.BackupRestoreRecoveryRequired",
            "backup_restore_permissions_required" => "Settings.BackupRestorePermissionsRequired",
            "backup_restore_forbidden" => "Feedback.Forbidden",
            "backup_restore_incompatible" => "Settings.BackupRestoreIncompatible",
            "backup_restore_incoherent" => "Settings.BackupRestoreIncoherent",
            "backup_restore_sequence_invalid" => "Settings.BackupRestoreIncoherent",
            "backup_restore_no_admin" => "Settings.BackupRestoreNoAdmin",
            "backup_restore_file_too_large" => "Settings.BackupRestoreFileTooLarge",
            "backup_restore_target_invalid" => "Settings.BackupRestoreFailed",
            "backup_restore_failed" => "Settings.BackupRestoreFailed",
            "backup_export_failed" => "Settings.BackupExportFailed",
            "backup_file_missing" => "Settings.BackupRestoreFileMissing",
            "backup_tools_missing" => "Settings.BackupRestoreToolsMissing",
            "backup_restore_result_unknown" => "Settings.BackupRestoreResultUnknown",
            "backup_tool_timeout" => "Settings.BackupRestoreFailed",
            "invalid_client_request_id" => "Feedback.ServerError",
            "credit_note_request_conflict" => "CreditNotes.RequestConflict",
            "client_api_contract_required" => "Network.Compatibility.ApiContractRequired",
            "client_api_contract_mismatch" => "Network.Compatibility.ApiContractMismatch",
            "client_version_required" => "Network.Compatibility.ClientVersionRequired",
            "client_update_required" => "Network.Compatibility.ClientUpdateRequired",
            "client_server_version_mismatch" => "Network.Compatibility.AppVersionMismatch",
            "license_required" => "License.ApiRequired",
            "license_expired" => "License.TrialExpired",
            "customer_name_required" => "Customers.NameRequired",
            "duplicate_customer" => "Customers.Duplicate",
            "customer_not_found" => "Customers.NotFound",
            "supplier_name_required" => "Suppliers.NameRequired",
            "duplicate_supplier" => "Suppliers.Duplicate",
            "probable_duplicate_supplier" => "Suppliers.ProbableDuplicate",
            "supplier_not_found" => "Suppliers.NotFound",
            "supplier_inactive" => "Suppliers.Inactive",
            "supplier_legal_profile_incomplete" => "Suppliers.LegalProfileIncomplete",
            "supplier_api_schema_mismatch" => "Suppliers.ApiRestartRequired",
            "duplicate_product" => "Products.Duplicate",
            "probable_duplicate_product" => "Products.ProbableDuplicate",
            "invalid_product_price" => "Products.InvalidPrice",
            "invalid_product_payload" => "Products.RequiredFields",
            "invalid_lot_tracking" => "Products.InvalidLotTracking",
            "invalid_serial_tracking" => "Products.InvalidSerialTracking",
            "invalid_tracking_mode" => "Products.InvalidTrackingMode",
            "invalid_primary_barcode" => "Products.InvalidBarcodes",
            "product_barcode_required" => "Products.BarcodeRequired",
            "invalid_product_barcode" => "Products.InvalidBarcodes",
            "invalid_product_barcode_generation_count" => "Products.InvalidBarcodeGenerationCount",
            "invalid_product_barcode_format" => "Products.InvalidBarcodeFormat",
            "product_barcode_generation_exhausted" => "Products.BarcodeGenerationFailed",
            "serial_not_available_for_sale" => "Sales.SerialNotAvailableForSale",
            "product_not_found" => "Products.NotFound",
            "lot_code_required" => "Purchases.LotRequired",
            "serial_units_required" => "Purchases.SerialRequired",
            "serial_units_not_allowed" => "Purchases.SerialNotAllowed",
            "serial_quantity_must_be_integer" => "Purchases.SerialQuantityIntegerRequired",
            "serial_quantity_mismatch" => "Purchases.SerialQuantityMismatch",
            "duplicate_serial_unit" => "Purchases.SerialDuplicate",
            "duplicate_serial_unit_in_request" => "Sales.SerialDuplicate",
            "invalid_serial_unit" => "Purchases.SerialRequired",
            "invalid_serial_condition" => "Purchases.InvalidLine",
            "invalid_serial_price" => "Purchases.InvalidLine",
            "invalid_purchase_line" => "Purchases.InvalidLine",
            "invalid_purchase_payload" => "Purchases.InvalidOrder",
            "supplier_required" => "Purchases.SupplierRequired",
            "supplier_invoice_reference_required" => "Purchases.InvoiceReferenceRequired",
            "duplicate_supplier_invoice" => "Purchases.DuplicateSupplierInvoice",
            "purchase_line_name_required" => "Purchases.LineNameRequired",
            "purchase_line_unit_required" => "Purchases.LineUnitRequired",
            "free_order_line_not_allowed" => "Purchases.FreeLineNotAllowed",
            "invalid_purchase_payment" => "Purchases.InvalidPayment",
            "purchase_order_payment_not_allowed" => "Purchases.OrderPaymentNotAllowed",
            "payment_method_required" => "Purchases.PaymentMethodRequired",
            "supplier_legal_profile_required" => "Suppliers.LegalProfileIncomplete",
            "seller_legal_profile_incomplete" => "Documents.SellerLegalProfileIncomplete",
            "invalid_line_discount" => "Documents.InvalidLineDiscount",
            "sales_documents_load_failed" => "SalesDocuments.LoadFailed",
            "purchase_documents_load_failed" => "Transactions.PurchasesLoadFailed",
            "customer_required" => "Sales.CustomerRequired",
            "customer_inactive" => "Sales.CustomerInactive",
            "customer_legal_profile_incomplete" => "Sales.CustomerLegalProfileIncomplete",
            "sales_lines_required" => "Sales.LinesRequired",
            "product_not_sellable" => "Sales.ProductNotSellable",
            "invalid_sales_line" => "Sales.InvalidLine",
            "insufficient_stock" => "Sales.InsufficientStock",
            "lot_required" => "Sales.LotRequired",
            "lot_not_found" => "Inventory.LotNotFound",
            "lot_product_mismatch" => "Inventory.LotProductMismatch",
            "product_not_stocked" => "Inventory.ProductNotStocked",
            "serial_unit_required" => "Inventory.SerialRequired",
            "inventory_loss_reason_required" => "Inventory.ReasonRequired",
            "invalid_stock_quantity" => "Inventory.InvalidLossQuantity",
            "inventory_adjustment_not_found" => "Inventory.LossNotFound",
            "inventory_adjustment_not_posted" => "Inventory.OnlyPostedLossCanCancel",
            "count_session_not_found" => "InventoryCount.SessionNotFound",
            "count_line_not_found" => "InventoryCount.LineNotFound",
            "count_incomplete" => "InventoryCount.Incomplete",
            "count_gain_requires_approval" => "InventoryCount.GainRequiresApproval",
            "count_session_not_counting" => "InventoryCount.NotCounting",
            "count_session_invalid_status" => "InventoryCount.InvalidStatus",
            "count_stock_changed" => "InventoryCount.StockChanged",
            "count_stock_incoherent" => "InventoryCount.StockIncoherent",
            "count_serial_stock_incoherent" => "InventoryCount.SerialStockIncoherent",
            "count_serial_reservations_unresolved" => "InventoryCount.SerialReservationsUnresolved",
            "count_stock_snapshot_missing" => "InventoryCount.StockSnapshotMissing",
            "count_session_not_in_review" => "InventoryCount.NotInReview",
            "count_session_already_validated" => "InventoryCount.AlreadyValidated",
            "scope_category_required" => "InventoryCount.CategoryRequired",
            "scope_selection_required" => "InventoryCount.SelectionRequired",
            "serial_lot_mismatch" => "Sales.SerialLotMismatch",
            "serial_unit_not_available" => "Sales.SerialUnavailable",
            "invalid_sales_payment" => "Sales.InvalidPayment",
            "invalid_cash_amount" => "Cash.InvalidAmount",
            "cash_session_already_open" => "Cash.SessionAlreadyOpen",
            "cash_admin_required" => "Cash.AdminRequired",
            "cash_session_not_open" => "Cash.SessionNotOpen",
            "cash_session_not_found" => "Cash.SessionNotFound",
            "cash_session_not_pending_close" => "Cash.SessionNotOpen",
            "treasury_account_not_found" => "Cash.RegisterRequired",
            "treasury_register_account_required" => "Cash.RegisterRequired",
            "source_sales_document_not_found" => "CreditNotes.LoadFailed",
            "source_sales_document_not_posted" => "CreditNotes.LoadFailed",
            "unsupported_credit_note_source" => "CreditNotes.LoadFailed",
            "credit_note_allocation_requires_review" => "CreditNotes.AllocationReviewRequired",
            "credit_note_recovery_not_confirmed" => "CreditNotes.RecoveryNotConfirmed",
            "credit_note_recovery_requires_review" => "CreditNotes.RecoveryReviewRequired",
            "credit_note_recovery_confirmation_required" => "CreditNotes.ResumeConfirm",
            "credit_note_recovery_storage_failed" => "CreditNotes.RecoveryStorageFailed",
            "credit_note_recovery_pending" => "CreditNotes.RecoveryPending",
            "document_rounding_policy_missing" => "Documents.RoundingPolicyMissing",
            "document_rounding_precision_unsupported" => "Documents.UnsupportedRoundingPrecision",
            "document_line_precision_invalid" => "Documents.InvalidLinePrecision",
            "inventory_cost_source_missing" => "Inventory.CostSourceMissing",
            "inventory_loss_request_conflict" => "Inventory.LossRequestConflict",
            "credit_note_lines_required" => "CreditNotes.LinesRequired",
            "invalid_credit_note_line" => "CreditNotes.QuantityTooHigh",
            "duplicate_credit_note_source_line" => "CreditNotes.LinesRequired",
            "credit_note_quantity_exceeds_source" => "CreditNotes.QuantityTooHigh",
            "unsupported_correction_source" => "Transactions.CorrectionFailed",
            "document_already_corrected" => "Transactions.DocumentAlreadyCorrected",
            "document_already_cancelled" => "Transactions.DocumentAlreadyCancelled",
            "stock_already_consumed" => "Transactions.StockAlreadyConsumed",
            "document_already_partially_returned" => "Transactions.DocumentAlreadyPartiallyReturned",
            "serial_unit_not_sold" => "CreditNotes.PostFailed",
            "serial_sale_line_mismatch" => "CreditNotes.PostFailed",
            "source_purchase_document_not_found" => "CreditNotes.LoadFailed",
            "source_purchase_document_not_posted" => "CreditNotes.LoadFailed",
            "unsupported_purchase_credit_note_source" => "CreditNotes.LoadFailed",
            "unsupported_purchase_correction_source" => "Transactions.CorrectionFailed",
            "purchase_credit_note_lines_required" => "CreditNotes.LinesRequired",
            "invalid_purchase_credit_note_line" => "CreditNotes.QuantityTooHigh",
            "duplicate_purchase_credit_note_source_line" => "CreditNotes.LinesRequired",
            "purchase_credit_note_quantity_exceeds_source" => "CreditNotes.QuantityTooHigh",
            "serial_purchase_line_mismatch" => "CreditNotes.PostFailed",
            "serial_unit_not_returnable_to_supplier" => "CreditNotes.PostFailed",
            "payment_amount_required" => "Payments.InvalidAmount",
            "payment_request_conflict" => "Payments.RequestConflict",
            "payment_pending_request" or "payment_outcome_unknown" or "invalid_payment_response" => "Payments.OutcomeUnknown",
            "payment_submission_busy" => "Payments.SubmissionBusy",
            "payment_allocation_invalid" => "Payments.AllocationInvalid",
            "payment_allocation_duplicate" => "Payments.AllocationInvalid",
            "payment_allocation_exceeds_amount" => "Payments.AllocationTooHigh",
            "payment_client_request_id_required" => "Payments.AllocationInvalid",
            "payment_method_invalid" => "Payments.PaymentMethodInvalid",
            "settlement_amount_required" => "Payments.InvalidAmount",
            "settlement_entry_not_found" => "Payments.AllocationInvalid",
            "settlement_counterparty_mismatch" => "Payments.AllocationInvalid",
            "settlement_direction_invalid" => "Payments.AllocationInvalid",
            "settlement_exceeds_open_amount" => "Payments.AllocationTooHigh",
            "payments_schema_migration_required" => "Payments.SchemaMigrationRequired",
            "payments_query_failed" => "Payments.QueryFailed",
            _ => null,
        };

        // An unmapped code is passed as the single format argument to the
        // "Feedback.UnknownErrorWithCode" template, using the current culture. For example,
        // "xyz_failed" becomes that template with "xyz_failed" in place of {0}. If the template
        // resource is missing, Text returns the bare key, which has no placeholder, so the key
        // itself is shown and the code does not appear.
        return key is null
            ? string.Format(
                CultureInfo.CurrentCulture,
                Text("Feedback.UnknownErrorWithCode"),
                normalized
            )
            : Text(key);
    }

    /// <summary>
    /// Shared by both mapping methods and public for callers that need a plain resource lookup. It
    /// returns the key itself whenever no string resource is found under it.
    /// </summary>
    public static string Text(string key)
    {
        // TryFindResource searches the application's resources and returns null when the key is
        // absent. The `as string` also discards a resource of another type, such as a Style. Both
        // cases fall back to the key text instead of failing.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
}
