/*
 * Wipes the business tables of a PostgreSQL database and refills them with one small,
 * self-consistent trading scenario, all inside a single transaction so that either every row lands
 * or none does. One method runs a fixed sequence: reference data first (treasury accounts,
 * suppliers, customers, products, barcodes), then a chain of posted documents (a stock receipt, a
 * paid purchase invoice, two counter sales, a part-paid customer invoice and a credit note for a
 * return), each with its own stock, serial, ledger, settlement and cash rows. Ids returned by each
 * insert are kept in locals and in dictionaries keyed by business code, and later inserts read
 * them, so the steps cannot be reordered freely. It ends by rebuilding the per-series document
 * counters from the numbers it wrote, then commits; any failure rolls back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Npgsql;

/// <summary>
/// Holds no state of its own. Every id and map lives in locals of SeedAsync, so each call starts
/// from scratch and two calls share nothing but the database.
/// </summary>
public static class DatabaseSeeder
{
    /// <summary>
    /// Destructive: it empties the listed tables before inserting. It expects the schema to exist
    /// already, with rows in users and an active document_series row for each of the five type
    /// codes it looks up (purchase_receipt, purchase_invoice, sales_delivery, sales_invoice,
    /// sales_credit_note). If one is missing, the dictionary lookup throws KeyNotFoundException,
    /// the catch block rolls everything back and the exception reaches the caller. Amounts are
    /// literals chosen so that ledgers, cash sessions and lot balances agree with one another.
    /// Changing one line's quantity or price means recomputing the totals traced in the comments
    /// below.
    /// </summary>
    public static async Task SeedAsync(string connectionString)
    {
        // The connection is disposed when the method exits, after the transaction declared below
        // it, because await using disposes in reverse order of declaration.
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();

        // Every statement below passes this transaction explicitly, so the truncate, all the
        // inserts and the counter rebuild commit or roll back together.
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            Console.WriteLine("Nettoyage des tables transactionnelles et de base...");
            // One TRUNCATE for all tables lets PostgreSQL clear tables that reference each other
            // without ordering problems. RESTART IDENTITY resets the identity sequences of these
            // tables, so a re-run hands out the same low ids again. CASCADE also empties any other
            // table whose foreign keys point at these. users and document_series are not named;
            // the admin lookup and the series query below read rows already stored there.
            await connection.ExecuteAsync(@"TRUNCATE TABLE 
    audit_logs,
    document_status_history,
    document_links,
    document_render_archives,
    customer_payment_allocations,
    customer_payments,
    customer_ledger_entries,
    customer_money_movements,
    customer_settlements,
    supplier_payment_allocations,
    supplier_payments,
    supplier_ledger_entries,
    supplier_money_movements,
    supplier_settlements,
    cash_journal_entries,
    cash_sessions,
    treasury_movements,
    treasury_accounts,
    purchase_order_line_serials,
    purchase_order_lines,
    purchase_orders,
    sales_order_line_serials,
    sales_order_lines,
    sales_orders,
    sales_credit_note_line_links,
    purchase_credit_note_line_links,
    product_serial_events,
    product_serial_units,
    inventory_movements,
    inventory_lot_balances,
    inventory_lots,
    product_barcodes,
    products,
    customers,
    suppliers,
    documents,
    document_counters
RESTART IDENTITY CASCADE;", transaction: transaction);

            // Récupérer l'utilisateur administrateur (normalement id = 1)
            var adminId = await connection.ExecuteScalarAsync<long?>("SELECT id FROM users WHERE username = 'admin'", transaction: transaction) ?? 1L;

            // 1. Insert Treasury Accounts
            Console.WriteLine("Création des comptes de trésorerie...");
            // The register cash account. Its id is the destination of every opening float and
            // every cash receipt below, and each cash session points at it together with the same
            // register code.
            var regCashId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_accounts (account_type, code, name, register_code, is_system, is_active) 
VALUES ('register_cash', 'REG-01', 'Caisse Principale', 'REG-01', TRUE, TRUE) 
RETURNING id", transaction: transaction);

            // The safe is the source account of each opening float, so money moved into the
            // register is drawn from here.
            var safeId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_accounts (account_type, code, name, is_system, is_active) 
VALUES ('safe', 'SAFE-01', 'Coffre-fort Magasin', TRUE, TRUE) 
RETURNING id", transaction: transaction);

            // The bank account is used once, as the source of the supplier invoice payment; that
            // movement has no destination account.
            var bankId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_accounts (account_type, code, name, is_system, is_active) 
VALUES ('bank', 'BNA-01', 'Compte BNA', TRUE, TRUE) 
RETURNING id", transaction: transaction);

            // 2. Insert Suppliers
            Console.WriteLine("Insertion des fournisseurs...");
            // Each tuple carries a phone but no fax, so the insert below fills the fax column from
            // the phone. Codes are the keys later steps use to look up database ids.
            var suppliers = new List<(string Code, string Name, string Phone, string Email, string Address, string LegalForm, string Activity, string Rc, string Nif, string Nis, string Ai)> {
                ("SUP-001", "EURL SMART DISTRIB", "021 54 87 96", "contact@smartdistrib.dz", "05, Boulevard des Martyrs, Alger", "EURL", "Importateur de téléphones et accessoires", "16/00-0123456B24", "001616012345678", "198016160123456", "16123456789"),
                ("SUP-002", "SPA ACCESS PHONE", "031 64 21 00", "sales@accessphone.dz", "Zone Industrielle Rhumel, Constantine", "SPA", "Grossiste accessoires de téléphonie", "25/00-0987654B22", "002525098765432", "198025250987654", "25987654321")
            };

            // Maps supplier code to generated id. Later lookups such as supplierIds["SUP-001"]
            // throw KeyNotFoundException if the code is not in the list above, which aborts the
            // whole seed.
            var supplierIds = new Dictionary<string, long>();
            // One insert per supplier, in list order. The awaits run one after another on the
            // single connection.
            foreach (var s in suppliers)
            {
                // RETURNING id turns the insert into a one-value query, so
                // ExecuteScalarAsync<long> yields the new key directly. Fax = s.Phone copies the
                // phone number into the fax column.
                var sId = await connection.ExecuteScalarAsync<long>(
                    @"INSERT INTO suppliers (code, name, phone, fax, email, address, legal_form, activity_nature, rc, nif, nis, ai, is_active)
VALUES (@Code, @Name, @Phone, @Fax, @Email, @Address, @LegalForm, @Activity, @Rc, @Nif, @Nis, @Ai, TRUE)
RETURNING id", new { Code = s.Code, Name = s.Name, Phone = s.Phone, Fax = s.Phone, Email = s.Email, Address = s.Address, LegalForm = s.LegalForm, Activity = s.Activity, Rc = s.Rc, Nif = s.Nif, Nis = s.Nis, Ai = s.Ai }, transaction: transaction);
                // The indexer assignment does not throw on a repeated code; it keeps the id of the
                // last row with that code.
                supplierIds[s.Code] = sId;
            }

            // 3. Insert Customers
            Console.WriteLine("Insertion des clients...");
            // Same shape as the supplier tuples. The customers insert has no fax column, so only
            // phone is used.
            var customers = new List<(string Code, string Name, string Phone, string Email, string Address, string LegalForm, string Activity, string Rc, string Nif, string Nis, string Ai)> {
                ("CUST-001", "SARL ALGER PHONE SHOP", "023 45 67 89", "contact@algerphoneshop.dz", "12, Rue Didouche Mourad, Alger", "SARL", "Commerce de détail de téléphonie", "16/00-0456789B25", "001616045678912", "198016160456789", "16456789123"),
                ("CUST-002", "ETS MOBILE ORAN", "041 32 45 76", "contact@mobileoran.dz", "45, Avenue Larbi Ben M'hidi, Oran", "EURL", "Distributeur régional", "31/00-0654321B23", "003131065432174", "198031310654321", "31654321741")
            };

            // Maps customer code to id. Only CUST-001 is used later, for the invoice, its payment
            // and the credit note.
            var customerIds = new Dictionary<string, long>();
            // Inserted in list order, one awaited statement at a time.
            foreach (var c in customers)
            {
                // The same RETURNING pattern as for suppliers. is_active is fixed to TRUE in the
                // SQL rather than taken from the tuple.
                var cId = await connection.ExecuteScalarAsync<long>(
                    @"INSERT INTO customers (code, name, phone, email, address, legal_form, activity_nature, rc, nif, nis, ai, is_active)
VALUES (@Code, @Name, @Phone, @Email, @Address, @LegalForm, @Activity, @Rc, @Nif, @Nis, @Ai, TRUE)
RETURNING id", new { Code = c.Code, Name = c.Name, Phone = c.Phone, Email = c.Email, Address = c.Address, LegalForm = c.LegalForm, Activity = c.Activity, Rc = c.Rc, Nif = c.Nif, Nis = c.Nis, Ai = c.Ai }, transaction: transaction);
                // Like the supplier map, a duplicate code would keep the last id instead of
                // failing here.
                customerIds[c.Code] = cId;
            }

            // 4. Insert Products
            Console.WriteLine("Insertion du catalogue produits...");
            // Tracking is one of "serial", "lot" or "none" and selects how stock is followed.
            // TaxRate is a percentage (19.00 means 19%), used below as the 1.19 multiplier in
            // invoice totals. MinStock and ReorderPoint go straight into their columns, and every
            // row sets TrackInventory to true.
            var products = new List<(string Sku, string Name, string Description, string Category, string Brand, string Tracking, decimal PurchasePrice, decimal SalePrice, decimal TaxRate, decimal MinStock, decimal ReorderPoint, bool TrackInventory)> {
                ("APP-IP15PM-256", "iPhone 15 Pro Max 256Go", "Smartphone Apple haut de gamme avec écran Super Retina XDR", "Téléphones", "Apple", "serial", 180000.00m, 215000.00m, 19.00m, 2m, 5m, true),
                ("SAM-S24U-512", "Samsung Galaxy S24 Ultra 512Go", "Smartphone Samsung avec stylet S Pen intégré et fonctions IA avancées", "Téléphones", "Samsung", "serial", 165000.00m, 198000.00m, 19.00m, 2m, 4m, true),
                ("XIA-RN13P-256", "Xiaomi Redmi Note 13 Pro 256Go", "Smartphone milieu de gamme avec appareil photo 200MP", "Téléphones", "Xiaomi", "serial", 42000.00m, 49500.00m, 19.00m, 5m, 10m, true),
                ("APP-CHG-20W", "Chargeur Apple USB-C 20W", "Adaptateur secteur USB-C de charge rapide officiel d'Apple", "Accessoires", "Apple", "lot", 3200.00m, 4500.00m, 19.00m, 10m, 20m, true),
                ("APP-CAB-USBC-1M", "Câble Apple USB-C vers Lightning 1m", "Câble de charge et de synchronisation officiel d'Apple", "Accessoires", "Apple", "lot", 1500.00m, 2500.00m, 19.00m, 15m, 30m, true),
                ("SAM-BUDS2P", "Samsung Galaxy Buds 2 Pro", "Écouteurs sans fil avec réduction active du bruit", "Accessoires", "Samsung", "none", 12500.00m, 16000.00m, 19.00m, 5m, 10m, true),
                ("GEN-SHD-IP15", "Pochette Silicone iPhone 15", "Coque de protection en silicone transparente de qualité supérieure", "Protections", "Générique", "none", 450.00m, 1200.00m, 19.00m, 20m, 40m, true),
                ("GEN-GLS-S24U", "Verre Trempé Incassable S24 Ultra", "Film protecteur d'écran en verre trempé dureté 9H", "Protections", "Générique", "none", 250.00m, 800.00m, 19.00m, 30m, 50m, true)
            };

            // Maps SKU to product id. Barcodes, lots, order lines, serial units and inventory
            // movements all read from it.
            var productIds = new Dictionary<string, long>();
            // Products are inserted in list order. The barcode loop below depends on every SKU it
            // names being present here.
            foreach (var p in products)
            {
                // TrackByLot is derived rather than listed: only rows whose Tracking equals "lot"
                // get true, which here is the two accessory SKUs used for lot-based receipts.
                // Serial and untracked products get false. lifecycle_state, unit_code and the
                // sell, purchase and active flags are fixed in the SQL.
                var pId = await connection.ExecuteScalarAsync<long>(
                    @"INSERT INTO products (sku, name, description, category, brand, tracking_mode, purchase_price, sale_price, tax_rate, minimum_stock, reorder_point, track_inventory, track_by_lot, lifecycle_state, unit_code, can_be_sold, can_be_purchased, is_active)
VALUES (@Sku, @Name, @Description, @Category, @Brand, @TrackingMode, @PurchasePrice, @SalePrice, @TaxRate, @MinStock, @ReorderPoint, @TrackInventory, @TrackByLot, 'active', 'pcs', TRUE, TRUE, TRUE)
RETURNING id", new { Sku = p.Sku, Name = p.Name, Description = p.Description, Category = p.Category, Brand = p.Brand, TrackingMode = p.Tracking, PurchasePrice = p.PurchasePrice, SalePrice = p.SalePrice, TaxRate = p.TaxRate, MinStock = p.MinStock, ReorderPoint = p.ReorderPoint, TrackInventory = p.TrackInventory, TrackByLot = p.Tracking == "lot" }, transaction: transaction);
                // Overwrites on a duplicate SKU instead of throwing; no duplicate exists in the
                // list above.
                productIds[p.Sku] = pId;
            }

            // Product barcodes
            var barcodesList = new List<(string Sku, string Code, bool IsPrimary)>{
                ("APP-IP15PM-256", "0195949000010", true),
                ("SAM-S24U-512", "8806090000020", true),
                ("XIA-RN13P-256", "6971650000030", true),
                ("APP-CHG-20W", "0190190000040", true),
                ("APP-CAB-USBC-1M", "0190190000050", true),
                ("SAM-BUDS2P", "8806090000060", true),
                ("GEN-SHD-IP15", "0000000000077", true),
                ("GEN-GLS-S24U", "0000000000088", true)
            };
            // One primary barcode per product. productIds[bc.Sku] throws if a barcode names a SKU
            // that was not inserted.
            foreach (var bc in barcodesList)
            {
                // The label is built by appending the SKU to a fixed prefix, so each barcode gets
                // a distinct label without listing one by hand.
                await connection.ExecuteAsync(
                    @"INSERT INTO product_barcodes (product_id, barcode, label, is_primary)
VALUES (@ProductId, @Barcode, @Label, @IsPrimary)",
                    new { ProductId = productIds[bc.Sku], Barcode = bc.Code, Label = "Code-barres principal " + bc.Sku, IsPrimary = bc.IsPrimary }, transaction: transaction);
            }

            // 5. Retrieve Document Series & Legal profile
            var seriesMap = (await connection.QueryAsync<(long Id, string TypeCode)>(
                "SELECT id, document_type_code AS TypeCode FROM document_series WHERE is_active = TRUE", transaction: transaction))
                .ToDictionary(x => x.TypeCode, x => x.Id);
            
            // Serialized once and reused as legal_snapshot on every document below, so all
            // documents carry the same company profile. Default System.Text.Json options keep the
            // C# property names as the JSON keys. The result is a plain string, which each insert
            // casts to jsonb in SQL. The series dictionary built just above uses ToDictionary, so
            // two active series with the same type code would throw ArgumentException before any
            // document is written.
            var legalProfileJson = JsonSerializer.Serialize(new
            {
                LegalName = "GarviLio PRO Algerie",
                TradeName = "GarviLio",
                LegalForm = "SARL",
                ActivityNature = "Commerce de gros et de détail",
                CapitalSocial = "1 000 000,00 DA",
                Rc = "16/00-9876543B25",
                Nif = "001616987654321",
                Nis = "198016169876543",
                Ai = "16987654321",
                Address = "Zone d'Activité, Lot 14, Chéraga",
                City = "Alger",
                Country = "Algérie",
                Phone = "021 00 00 00",
                Email = "contact@garvilio.example"
            });

            // 6. Session de caisse du 2026-06-01 (matin)
            Console.WriteLine("Création de la session de caisse 1...");
            // First cash session, already closed. With no cash activity booked to it, the
            // theoretical and counted amounts both equal the 10,000 opening amount and the
            // difference is 0.00. The id is needed for the opening float movement that follows.
            var cs1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO cash_sessions (session_number, status, opened_at, closed_at, opening_amount, counted_amount, theoretical_amount, difference_amount, opened_by_user_id, closed_by_user_id, notes, close_notes, treasury_account_id, register_code, counted_by_user_id, counted_at)
VALUES ('CS-20260601-01', 'closed', '2026-06-01 08:00:00+01', '2026-06-01 18:00:00+01', 10000.00, 10000.00, 10000.00, 0.00, @UserId, @UserId, 'Ouverture de caisse pour test', 'Clôture de caisse conforme', @RegCashId, 'REG-01', @UserId, '2026-06-01 18:00:00+01')
RETURNING id", new { UserId = adminId, RegCashId = regCashId }, transaction: transaction);

            // Records the opening float as money moved from the safe to the register for this
            // session, in the same amount as opening_amount. The idempotency key is built in SQL
            // by appending the session id to a fixed prefix, so each session gets its own key; the
            // same pattern repeats for the other two sessions.
            await connection.ExecuteAsync(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('opening_float', '2026-06-01 08:00:00+01', @SafeId, @RegCashId, 10000.00, @SessionId, 'cash_session_opening:' || @SessionId, 'Fonds de caisse initial', @UserId, @UserId)",
                new { SafeId = safeId, RegCashId = regCashId, SessionId = cs1Id, UserId = adminId }, transaction: transaction);

            // 7. Bon de Réception Fournisseur (BRA) - 2026-06-02
            Console.WriteLine("Création du bon de réception achat...");
            // Stock receipt from SUP-001, inserted directly as posted. document_date and
            // posting_date are fixed literals, while validated_at and posted_at use now(), the
            // transaction start time in PostgreSQL. seriesMap["purchase_receipt"] throws
            // KeyNotFoundException if no active series of that type exists.
            var docId1 = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('purchase_receipt', @SeriesId, 'BRA/2026/000001', 'posted', '2026-06-02 09:30:00+01', '2026-06-02 09:30:00+01', 'supplier', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["purchase_receipt"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "supplier", SupplierId = supplierIds["SUP-001"], Code = "SUP-001", Name = "EURL SMART DISTRIB", Address = "05, Boulevard des Martyrs, Alger" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // Three history rows in one statement walk the status from NULL to draft, then to
            // validated, then to posted, so the last to_status matches the status stored on the
            // document. Every document below gets the same three-step history with different
            // notes.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Création du brouillon'), (@DocId, 'draft', 'validated', @UserId, 'Validation'), (@DocId, 'validated', 'posted', @UserId, 'Validation finale & comptabilisation')",
                new { DocId = docId1, UserId = adminId }, transaction: transaction);

            // Purchase order
            var po1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_orders (document_id, supplier_id, document_number, supplier_name, status, order_date, payment_status, payment_method, paid_amount, client_request_id, notes, received_by_user_id)
VALUES (@DocId, @SupplierId, 'BRA/2026/000001', 'EURL SMART DISTRIB', 'posted', '2026-06-02 09:30:00+01', 'pending', NULL, 0.00, 'req_bra_001', 'Réception de stock initial en attente de facturation', @UserId)
RETURNING id", new { DocId = docId1, SupplierId = supplierIds["SUP-001"], UserId = adminId }, transaction: transaction);

            // Lots inventory
            var lotIp15Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO inventory_lots (product_id, lot_code, received_at, unit_cost, status) VALUES (@ProductId, 'LOT-IP15PM-01', '2026-06-02 09:30:00+01', 180000.00, 'available') RETURNING id",
                new { ProductId = productIds["APP-IP15PM-256"] }, transaction: transaction);
            // The lot balance is written directly as 5 on hand: the same quantity as the order
            // line and the number of IMEIs created below. Receipts set balances this way, while
            // the sales later adjust them with UPDATE statements.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved) VALUES (@LotId, 5, 0)", new { LotId = lotIp15Id }, transaction: transaction);

            // Second lot, for the other serial-tracked phone, with unit cost 165,000, matching its
            // order line and serial units.
            var lotS24Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO inventory_lots (product_id, lot_code, received_at, unit_cost, status) VALUES (@ProductId, 'LOT-S24U-01', '2026-06-02 09:30:00+01', 165000.00, 'available') RETURNING id",
                new { ProductId = productIds["SAM-S24U-512"] }, transaction: transaction);
            // Three on hand, matching the three IMEIs in imeisS24. Over the whole seed this lot
            // goes 3 → 2 on the invoice sale and back to 3 on the return.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved) VALUES (@LotId, 3, 0)", new { LotId = lotS24Id }, transaction: transaction);

            // Order line for five units at 180,000 each with tax_rate 0, so the line is worth
            // 900,000. It carries the lot id and lot code so stock and serials can be traced to
            // the lot. pol1Id is read again by the movement, the serial units and their events.
            var pol1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_order_lines (purchase_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_cost, sale_price, discount_percent, tax_rate, lot_id, lot_code)
VALUES (@PoId, @ProductId, 'APP-IP15PM-256', 'iPhone 15 Pro Max 256Go', 'pcs', 5, 180000.00, 215000.00, 0, 0, @LotId, 'LOT-IP15PM-01')
RETURNING id", new { PoId = po1Id, ProductId = productIds["APP-IP15PM-256"], LotId = lotIp15Id }, transaction: transaction);

            // Three units at 165,000 = 495,000, also untaxed. The supplier ledger debit booked
            // after the serial loops, 1,395,000, is 900,000 + 495,000. The receipt's purchase
            // order records it as pending with 0 paid, so that debt stays open.
            var pol2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_order_lines (purchase_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_cost, sale_price, discount_percent, tax_rate, lot_id, lot_code)
VALUES (@PoId, @ProductId, 'SAM-S24U-512', 'Samsung Galaxy S24 Ultra 512Go', 'pcs', 3, 165000.00, 198000.00, 0, 0, @LotId, 'LOT-S24U-01')
RETURNING id", new { PoId = po1Id, ProductId = productIds["SAM-S24U-512"], LotId = lotS24Id }, transaction: transaction);

            // Receipts are positive quantities with movement type purchase_receipt. The line ids
            // are passed through ToString, so reference_id gets their text form. These rows do not
            // change inventory_lot_balances themselves; the balances above were written separately
            // with the same numbers, and the two must be kept in step by hand.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES 
    (@ProductId1, @LotId1, 'purchase_receipt', 5, 'purchase_order_line', @LineId1, '2026-06-02 09:30:00+01', 'Réception iPhone 15 Pro Max', @UserId),
    (@ProductId2, @LotId2, 'purchase_receipt', 3, 'purchase_order_line', @LineId2, '2026-06-02 09:30:00+01', 'Réception S24 Ultra', @UserId)",
                new { ProductId1 = productIds["APP-IP15PM-256"], LotId1 = lotIp15Id, LineId1 = pol1Id.ToString(), ProductId2 = productIds["SAM-S24U-512"], LotId2 = lotS24Id, LineId2 = pol2Id.ToString(), UserId = adminId }, transaction: transaction);

            // Create Serial Units
            var imeisIp15 = new string[] { "IMEI-IP15PM-001", "IMEI-IP15PM-002", "IMEI-IP15PM-003", "IMEI-IP15PM-004", "IMEI-IP15PM-005" };
            // Ids are added in array order, so suIds15[0] is the unit for the first IMEI in the
            // array. The counter sale further down relies on that when it pairs suIds15[0] with a
            // literal IMEI snapshot.
            var suIds15 = new List<long>();
            // Each IMEI produces three rows: the serial unit, a copy on the purchase line, and a
            // received event. The event needs the unit id, so the unit insert must come first.
            foreach (var imei in imeisIp15)
            {
                // The IMEI is stored both as imei and as serial_number. Each unit links back to
                // its lot, supplier, receipt document and order line, and carries the same
                // purchase and planned sale prices as the line: 180,000 and 215,000.
                var suId = await connection.ExecuteScalarAsync<long>(
                    @"INSERT INTO product_serial_units (product_id, imei, serial_number, condition_code, status, lot_id, supplier_id, purchase_document_id, purchase_line_id, purchase_price, planned_sale_price, received_at, created_by_user_id)
VALUES (@ProductId, @Imei, @Imei, 'good', 'available', @LotId, @SupplierId, @DocId, @LineId, 180000.00, 215000.00, '2026-06-02 09:30:00+01', @UserId)
RETURNING id", new { ProductId = productIds["APP-IP15PM-256"], Imei = imei, LotId = lotIp15Id, SupplierId = supplierIds["SUP-001"], DocId = docId1, LineId = pol1Id, UserId = adminId }, transaction: transaction);
                // Collected for the later sale; only index 0 is used, so four units stay
                // available.
                suIds15.Add(suId);

                // The purchase-line serial row is keyed by line id and IMEI, not by the serial
                // unit id, and repeats the same condition and prices.
                await connection.ExecuteAsync(
                    @"INSERT INTO purchase_order_line_serials (purchase_order_line_id, imei, serial_number, condition_code, purchase_price, planned_sale_price) VALUES (@LineId, @Imei, @Imei, 'good', 180000.00, 215000.00)",
                    new { LineId = pol1Id, Imei = imei }, transaction: transaction);

                // First event in the unit's history: from_status is NULL and to_status is
                // available, the status the unit was inserted with. The later sold event starts
                // from available, continuing this chain.
                await connection.ExecuteAsync(
                    @"INSERT INTO product_serial_events (serial_unit_id, event_type, from_status, to_status, document_id, document_line_id, occurred_at, notes, created_by_user_id) VALUES (@SuId, 'received', NULL, 'available', @DocId, @LineId, '2026-06-02 09:30:00+01', 'Réception initiale', @UserId)",
                    new { SuId = suId, DocId = docId1, LineId = pol1Id, UserId = adminId }, transaction: transaction);
            }

            // Three IMEIs for the second serial-tracked product, matching the quantity 3 on pol2
            // and the lot balance of 3.
            var imeisS24 = new string[] { "IMEI-S24U-001", "IMEI-S24U-002", "IMEI-S24U-003" };
            // Index 0 is sold on the customer invoice and then returned on the credit note; the
            // other two units stay available.
            var suIdsS24 = new List<long>();
            // Same three inserts per IMEI as the loop above, pointed at lotS24Id and pol2Id.
            foreach (var imei in imeisS24)
            {
                // Prices 165,000 and 198,000 match pol2 and the product's catalogue prices.
                var suId = await connection.ExecuteScalarAsync<long>(
                    @"INSERT INTO product_serial_units (product_id, imei, serial_number, condition_code, status, lot_id, supplier_id, purchase_document_id, purchase_line_id, purchase_price, planned_sale_price, received_at, created_by_user_id)
VALUES (@ProductId, @Imei, @Imei, 'good', 'available', @LotId, @SupplierId, @DocId, @LineId, 165000.00, 198000.00, '2026-06-02 09:30:00+01', @UserId)
RETURNING id", new { ProductId = productIds["SAM-S24U-512"], Imei = imei, LotId = lotS24Id, SupplierId = supplierIds["SUP-001"], DocId = docId1, LineId = pol2Id, UserId = adminId }, transaction: transaction);
                // Kept in array order, so suIdsS24[0] is the unit for the first IMEI in imeisS24.
                suIdsS24.Add(suId);

                // Purchase-line serial copy for pol2, keyed by line id and IMEI.
                await connection.ExecuteAsync(
                    @"INSERT INTO purchase_order_line_serials (purchase_order_line_id, imei, serial_number, condition_code, purchase_price, planned_sale_price) VALUES (@LineId, @Imei, @Imei, 'good', 165000.00, 198000.00)",
                    new { LineId = pol2Id, Imei = imei }, transaction: transaction);

                // Received event from NULL to available, tied to the receipt document and pol2.
                await connection.ExecuteAsync(
                    @"INSERT INTO product_serial_events (serial_unit_id, event_type, from_status, to_status, document_id, document_line_id, occurred_at, notes, created_by_user_id) VALUES (@SuId, 'received', NULL, 'available', @DocId, @LineId, '2026-06-02 09:30:00+01', 'Réception initiale', @UserId)",
                    new { SuId = suId, DocId = docId1, LineId = pol2Id, UserId = adminId }, transaction: transaction);
            }

            // Supplier Ledger: Dette pour la réception
            await connection.ExecuteAsync(
                @"INSERT INTO supplier_ledger_entries (supplier_id, entry_date, entry_type, document_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@SupplierId, '2026-06-02 09:30:00+01', 'purchase_receipt', @DocId, 'BRA/2026/000001', 1395000.00, 0, 'Dette sur réception de stock', @UserId)",
                new { SupplierId = supplierIds["SUP-001"], DocId = docId1, UserId = adminId }, transaction: transaction);

            // 8. Facture Fournisseur Accessoires (FAA) - 2026-06-02
            Console.WriteLine("Création de la facture d'achat...");
            // Purchase invoice from SUP-002, posted directly. Unlike the receipt, its lines are
            // taxed and its purchase order records the full amount as paid by bank transfer.
            var docId2 = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('purchase_invoice', @SeriesId, 'FAA/2026/000001', 'posted', '2026-06-02 14:00:00+01', '2026-06-02 14:00:00+01', 'supplier', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["purchase_invoice"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "supplier", SupplierId = supplierIds["SUP-002"], Code = "SUP-002", Name = "SPA ACCESS PHONE", Address = "Zone Industrielle Rhumel, Constantine" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // The same NULL → draft → validated → posted history as the receipt, with
            // invoice-specific notes.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Création facture'), (@DocId, 'draft', 'validated', @UserId, 'Facture validée'), (@DocId, 'validated', 'posted', @UserId, 'Comptabilisation facture')",
                new { DocId = docId2, UserId = adminId }, transaction: transaction);

            // Purchase order for invoice
            var po2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_orders (document_id, supplier_id, document_number, supplier_name, supplier_invoice_number, status, order_date, payment_status, payment_method, paid_amount, client_request_id, notes, received_by_user_id)
VALUES (@DocId, @SupplierId, 'FAA/2026/000001', 'SPA ACCESS PHONE', 'INV-2026-001', 'posted', '2026-06-02 14:00:00+01', 'paid', 'bank', 368900.00, 'req_faa_001', 'Achat chargeurs et câbles', @UserId)
RETURNING id", new { DocId = docId2, SupplierId = supplierIds["SUP-002"], UserId = adminId }, transaction: transaction);

            // Lots inventory
            var lotChgId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO inventory_lots (product_id, lot_code, received_at, unit_cost, expires_at, status) VALUES (@ProductId, 'LOT-CHG20W-01', '2026-06-02 14:00:00+01', 3200.00, '2029-06-02 14:00:00+01', 'available') RETURNING id",
                new { ProductId = productIds["APP-CHG-20W"] }, transaction: transaction);
            // Fifty chargers on hand, matching pol3. Both accessory lots carry an expires_at,
            // which the phone lots do not. Over the seed this lot drops to 48 after the first
            // counter sale and to 43 after the customer invoice.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved) VALUES (@LotId, 50, 0)", new { LotId = lotChgId }, transaction: transaction);

            // Cable lot at unit cost 1,500, received at the same time as the charger lot.
            var lotCabId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO inventory_lots (product_id, lot_code, received_at, unit_cost, expires_at, status) VALUES (@ProductId, 'LOT-CAB1M-01', '2026-06-02 14:00:00+01', 1500.00, '2029-06-02 14:00:00+01', 'available') RETURNING id",
                new { ProductId = productIds["APP-CAB-USBC-1M"] }, transaction: transaction);
            // A hundred on hand, matching pol4. The first counter sale takes it down to 98.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_lot_balances (lot_id, quantity_on_hand, quantity_reserved) VALUES (@LotId, 100, 0)", new { LotId = lotCabId }, transaction: transaction);

            // 50 × 3,200 = 160,000 before tax, at 19%.
            var pol3Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_order_lines (purchase_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_cost, sale_price, discount_percent, tax_rate, lot_id, lot_code)
VALUES (@PoId, @ProductId, 'APP-CHG-20W', 'Chargeur Apple USB-C 20W', 'pcs', 50, 3200.00, 4500.00, 0, 19.00, @LotId, 'LOT-CHG20W-01')
RETURNING id", new { PoId = po2Id, ProductId = productIds["APP-CHG-20W"], LotId = lotChgId }, transaction: transaction);

            // 100 × 1,500 = 150,000. Together with pol3 that is 310,000 before tax, and 310,000 ×
            // 1.19 = 368,900. That figure recurs as the purchase order's paid amount, the ledger
            // debit, the payment, the allocation, the settlement and the bank movement.
            var pol4Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO purchase_order_lines (purchase_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_cost, sale_price, discount_percent, tax_rate, lot_id, lot_code)
VALUES (@PoId, @ProductId, 'APP-CAB-USBC-1M', 'Câble Apple USB-C vers Lightning 1m', 'pcs', 100, 1500.00, 2500.00, 0, 19.00, @LotId, 'LOT-CAB1M-01')
RETURNING id", new { PoId = po2Id, ProductId = productIds["APP-CAB-USBC-1M"], LotId = lotCabId }, transaction: transaction);

            // Positive receipt movements for the two lots, again with line ids passed as text. The
            // lot balances were already set above.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES 
    (@ProductId1, @LotId1, 'purchase_receipt', 50, 'purchase_order_line', @LineId1, '2026-06-02 14:00:00+01', 'Réception chargeurs Apple', @UserId),
    (@ProductId2, @LotId2, 'purchase_receipt', 100, 'purchase_order_line', @LineId2, '2026-06-02 14:00:00+01', 'Réception câbles Lightning', @UserId)",
                new { ProductId1 = productIds["APP-CHG-20W"], LotId1 = lotChgId, LineId1 = pol3Id.ToString(), ProductId2 = productIds["APP-CAB-USBC-1M"], LotId2 = lotCabId, LineId2 = pol4Id.ToString(), UserId = adminId }, transaction: transaction);

            // Supplier ledger for invoice
            var sleFactureId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO supplier_ledger_entries (supplier_id, entry_date, entry_type, document_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@SupplierId, '2026-06-02 14:00:00+01', 'purchase_invoice', @DocId, 'FAA/2026/000001', 368900.00, 0, 'Facture d''achat d''accessoires', @UserId)
RETURNING id", new { SupplierId = supplierIds["SUP-002"], DocId = docId2, UserId = adminId }, transaction: transaction);

            // Supplier Payment (Settlement)
            var spId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO supplier_payments (supplier_id, source_document_id, payment_date, payment_method, amount, notes, created_by_user_id)
VALUES (@SupplierId, @DocId, '2026-06-02 14:15:00+01', 'bank', 368900.00, 'Règlement de la facture FAA/2026/000001', @UserId)
RETURNING id", new { SupplierId = supplierIds["SUP-002"], DocId = docId2, UserId = adminId }, transaction: transaction);

            // The payment's credit entry mirrors the invoice's 368,900 debit. Its reference number
            // is built in SQL by appending the payment id to a fixed prefix. money_movement_id is
            // left NULL.
            var slePaiementId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO supplier_ledger_entries (supplier_id, entry_date, entry_type, document_id, payment_id, money_movement_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@SupplierId, '2026-06-02 14:15:00+01', 'payment', @DocId, @PaymentId, NULL, 'PF-' || @PaymentId, 0, 368900.00, 'Paiement par virement BNA', @UserId)
RETURNING id", new { SupplierId = supplierIds["SUP-002"], DocId = docId2, PaymentId = spId, UserId = adminId }, transaction: transaction);

            // Allocates the whole payment to the invoice document, so nothing of it is left
            // unapplied.
            await connection.ExecuteAsync(
                @"INSERT INTO supplier_payment_allocations (payment_id, document_id, allocated_amount) VALUES (@PaymentId, @DocId, 368900.00)",
                new { PaymentId = spId, DocId = docId2 }, transaction: transaction);

            // Pairs the invoice's debit entry with the payment's credit entry for the full
            // 368,900, so SUP-002 ends with no open balance. The idempotency key joins the payment
            // id and the document id, so the same pair would produce the same key. The bank
            // movement that follows takes money out of the bank account with no destination
            // account and no money-movement link.
            await connection.ExecuteAsync(
                @"INSERT INTO supplier_settlements (supplier_id, debit_ledger_entry_id, credit_ledger_entry_id, amount, settlement_kind, source_document_id, money_movement_id, idempotency_key, created_by_user_id)
VALUES (@SupplierId, @DebitEntryId, @CreditEntryId, 368900.00, 'payment_to_document', @DocId, NULL, 'supplier:payment:' || @PaymentId || ':document:' || @DocId, @UserId)",
                new { SupplierId = supplierIds["SUP-002"], DebitEntryId = sleFactureId, CreditEntryId = slePaiementId, DocId = docId2, PaymentId = spId, UserId = adminId }, transaction: transaction);

            // Treasury Movement (Bank)
            await connection.ExecuteAsync(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, supplier_money_movement_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('supplier_payment', '2026-06-02 14:15:00+01', @BankId, NULL, 368900.00, NULL, 'supplier_payment:' || @PaymentId, 'Réglement fournisseur SPA ACCESS PHONE', @UserId, @UserId)",
                new { BankId = bankId, PaymentId = spId, UserId = adminId }, transaction: transaction);

            // 9. Session de caisse 2026-06-03 (mercredi)
            Console.WriteLine("Création de la session de caisse 2...");
            // Second session. Closing cash = 10,000 float + 14,000 (first counter sale) + 215,000
            // (second counter sale) = 239,000, so counted equals theoretical and the difference is
            // zero. Both sale receipts below reference cs2Id.
            var cs2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO cash_sessions (session_number, status, opened_at, closed_at, opening_amount, counted_amount, theoretical_amount, difference_amount, opened_by_user_id, closed_by_user_id, notes, close_notes, treasury_account_id, register_code, counted_by_user_id, counted_at)
VALUES ('CS-20260603-01', 'closed', '2026-06-03 08:00:00+01', '2026-06-03 18:00:00+01', 10000.00, 239000.00, 239000.00, 0.00, @UserId, @UserId, 'Session de caisse mercredi', 'Clôture de caisse conforme', @RegCashId, 'REG-01', @UserId, '2026-06-03 18:00:00+01')
RETURNING id", new { UserId = adminId, RegCashId = regCashId }, transaction: transaction);

            // Opening float for the second session, again 10,000 from the safe to the register.
            await connection.ExecuteAsync(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('opening_float', '2026-06-03 08:00:00+01', @SafeId, @RegCashId, 10000.00, @SessionId, 'cash_session_opening:' || @SessionId, 'Fonds de caisse initial', @UserId, @UserId)",
                new { SafeId = safeId, RegCashId = regCashId, SessionId = cs2Id, UserId = adminId }, transaction: transaction);

            // 10. Sales Delivery (Walk-in sale) - 2026-06-03
            Console.WriteLine("Création de la vente au comptoir 1...");
            // Counter sale with no customer record: counterparty_kind is walk_in_customer and the
            // snapshot holds only kind and name. This series is shared with the second counter
            // sale, which matters for the counter rebuild at the end.
            var saledocId1 = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('sales_delivery', @SeriesId, 'BLV/2026/000001', 'posted', '2026-06-03 10:15:00+01', '2026-06-03 10:15:00+01', 'walk_in_customer', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["sales_delivery"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "walk_in_customer", Name = "Client comptoir" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // Three-step history ending in posted, as for every document.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Vente'), (@DocId, 'draft', 'validated', @UserId, 'Validation'), (@DocId, 'validated', 'posted', @UserId, 'Livraison et encaissement comptoir')",
                new { DocId = saledocId1, UserId = adminId }, transaction: transaction);

            // customer_id is NULL for a walk-in sale. paid_amount 14,000 equals the line total
            // computed below, and payment_status is paid.
            var so1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_orders (document_id, customer_id, document_number, customer_name, status, document_date, payment_status, payment_method, paid_amount, client_request_id, notes, created_by_user_id)
VALUES (@DocId, NULL, 'BLV/2026/000001', 'Client comptoir', 'posted', '2026-06-03 10:15:00+01', 'paid', 'cash', 14000.00, 'req_blv_001', 'Vente rapide d''accessoires', @UserId)
RETURNING id", new { DocId = saledocId1, UserId = adminId }, transaction: transaction);

            // 2 × 4,500 = 9,000. tax_rate is 0 on counter-sale lines, so the line price is also
            // the amount collected. unit_cost 3,200 is the lot's cost.
            var sol1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'APP-CHG-20W', 'Chargeur Apple USB-C 20W', 'pcs', 2, 4500.00, 3200.00, 0, 0, @LotId)
RETURNING id", new { SoId = so1Id, ProductId = productIds["APP-CHG-20W"], LotId = lotChgId }, transaction: transaction);

            // 2 × 2,500 = 5,000. Adding the charger line gives the 14,000 booked as paid and
            // received into the register.
            var sol2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'APP-CAB-USBC-1M', 'Câble Apple USB-C vers Lightning 1m', 'pcs', 2, 2500.00, 1500.00, 0, 0, @LotId)
RETURNING id", new { SoId = so1Id, ProductId = productIds["APP-CAB-USBC-1M"], LotId = lotCabId }, transaction: transaction);

            // Sales issues are stored as negative quantities (-2 each). As with receipts, these
            // rows do not move the balances; the two UPDATE statements below do.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES 
    (@ProductId1, @LotId1, 'sales_issue', -2, 'sales_order_line', @LineId1, '2026-06-03 10:15:00+01', 'Vente comptoir 1 - Chargeur', @UserId),
    (@ProductId2, @LotId2, 'sales_issue', -2, 'sales_order_line', @LineId2, '2026-06-03 10:15:00+01', 'Vente comptoir 1 - Câble', @UserId)",
                new { ProductId1 = productIds["APP-CHG-20W"], LotId1 = lotChgId, LineId1 = sol1Id.ToString(), ProductId2 = productIds["APP-CAB-USBC-1M"], LotId2 = lotCabId, LineId2 = sol2Id.ToString(), UserId = adminId }, transaction: transaction);

            // Charger lot 50 → 48. The quantity subtracted must match the -2 movement above.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 2 WHERE lot_id = @LotId", new { LotId = lotChgId }, transaction: transaction);
            // Cable lot 100 → 98.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 2 WHERE lot_id = @LotId", new { LotId = lotCabId }, transaction: transaction);

            // Treasury movement for cash sale
            var tm1Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, source_document_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('cash_sale_receipt', '2026-06-03 10:15:00+01', NULL, @RegCashId, 14000.00, @SessionId, @DocId, 'cash_sale_receipt:' || @DocId, 'Vente comptoir accessoires', @UserId, @UserId)
RETURNING id", new { RegCashId = regCashId, SessionId = cs2Id, DocId = saledocId1, UserId = adminId }, transaction: transaction);

            // Links the cash journal line to the treasury movement inserted just before it, whose
            // id is in tm1Id, so that movement must exist first. That movement has no source
            // account, has the register as destination, and builds its idempotency key from the
            // document id.
            await connection.ExecuteAsync(
                @"INSERT INTO cash_journal_entries (cash_session_id, source_document_id, entry_type, entry_date, amount, payment_method, notes, created_by_user_id, treasury_movement_id)
VALUES (@SessionId, @DocId, 'cash_sale_receipt', '2026-06-03 10:15:00+01', 14000.00, 'cash', 'Vente comptoir BLV/2026/000001', @UserId, @TmId)",
                new { SessionId = cs2Id, DocId = saledocId1, UserId = adminId, TmId = tm1Id }, transaction: transaction);


            // 11. Vente comptoir iPhone 15 Pro Max - 2026-06-03
            Console.WriteLine("Création de la vente au comptoir 2 (iPhone)...");
            // Second counter sale in the same series as the first, sold from the first phone lot.
            var saledocId2 = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('sales_delivery', @SeriesId, 'BLV/2026/000002', 'posted', '2026-06-03 15:30:00+01', '2026-06-03 15:30:00+01', 'walk_in_customer', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["sales_delivery"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "walk_in_customer", Name = "Client comptoir" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // Same three-step history with its own final note.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Vente'), (@DocId, 'draft', 'validated', @UserId, 'Validation'), (@DocId, 'validated', 'posted', @UserId, 'Livraison iPhone comptoir')",
                new { DocId = saledocId2, UserId = adminId }, transaction: transaction);

            // Paid 215,000 in cash: the single untaxed unit below.
            var so2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_orders (document_id, customer_id, document_number, customer_name, status, document_date, payment_status, payment_method, paid_amount, client_request_id, notes, created_by_user_id)
VALUES (@DocId, NULL, 'BLV/2026/000002', 'Client comptoir', 'posted', '2026-06-03 15:30:00+01', 'paid', 'cash', 215000.00, 'req_blv_002', 'Vente iPhone 15 Pro Max', @UserId)
RETURNING id", new { DocId = saledocId2, UserId = adminId }, transaction: transaction);

            // One unit at 215,000 with tax_rate 0, costing 180,000 from lotIp15Id.
            var sol3Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'APP-IP15PM-256', 'iPhone 15 Pro Max 256Go', 'pcs', 1, 215000.00, 180000.00, 0, 0, @LotId)
RETURNING id", new { SoId = so2Id, ProductId = productIds["APP-IP15PM-256"], LotId = lotIp15Id }, transaction: transaction);

            // Moves the first phone unit from available to sold and records the sale document, the
            // sale line and the actual price on the unit. suIds15[0] is the unit created from the
            // first IMEI because the list was filled in array order.
            await connection.ExecuteAsync(
                @"UPDATE product_serial_units 
SET status = 'sold', sale_document_id = @DocId, sale_line_id = @LineId, actual_sale_price = 215000.00, sold_at = '2026-06-03 15:30:00+01', updated_at = now()
WHERE id = @SerialId", new { DocId = saledocId2, LineId = sol3Id, SerialId = suIds15[0] }, transaction: transaction);

            // imei_snapshot is a literal equal to the first IMEI in imeisIp15, matching
            // suIds15[0]; changing that array means changing this literal too.
            await connection.ExecuteAsync(
                @"INSERT INTO sales_order_line_serials (sales_order_line_id, serial_unit_id, imei_snapshot, sale_price)
VALUES (@LineId, @SerialId, 'IMEI-IP15PM-001', 215000.00)", new { LineId = sol3Id, SerialId = suIds15[0] }, transaction: transaction);

            // The event's from_status and to_status repeat the status change just made on the
            // unit, continuing from the received event.
            await connection.ExecuteAsync(
                @"INSERT INTO product_serial_events (serial_unit_id, event_type, from_status, to_status, document_id, document_line_id, occurred_at, notes, created_by_user_id) VALUES (@SuId, 'sold', 'available', 'sold', @DocId, @LineId, '2026-06-03 15:30:00+01', 'Vendu au comptoir', @UserId)",
                new { SuId = suIds15[0], DocId = saledocId2, LineId = sol3Id, UserId = adminId }, transaction: transaction);

            // One unit out, -1, referencing the sale line as text.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES (@ProductId, @LotId, 'sales_issue', -1, 'sales_order_line', @LineId, '2026-06-03 15:30:00+01', 'Vente iPhone 15 Pro Max comptoir', @UserId)",
                new { ProductId = productIds["APP-IP15PM-256"], LotId = lotIp15Id, LineId = sol3Id.ToString(), UserId = adminId }, transaction: transaction);

            // Phone lot 5 → 4, leaving four available units and four on hand in agreement.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 1 WHERE lot_id = @LotId", new { LotId = lotIp15Id }, transaction: transaction);

            // Cash receipt of 215,000 into the register for the second session. The key prefix and
            // document id make it distinct from the first sale's receipt.
            var tm2Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, source_document_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('cash_sale_receipt', '2026-06-03 15:30:00+01', NULL, @RegCashId, 215000.00, @SessionId, @DocId, 'cash_sale_receipt:' || @DocId, 'Vente comptoir iPhone', @UserId, @UserId)
RETURNING id", new { RegCashId = regCashId, SessionId = cs2Id, DocId = saledocId2, UserId = adminId }, transaction: transaction);

            // Journal line tied to tm2Id, so it follows that movement.
            await connection.ExecuteAsync(
                @"INSERT INTO cash_journal_entries (cash_session_id, source_document_id, entry_type, entry_date, amount, payment_method, notes, created_by_user_id, treasury_movement_id)
VALUES (@SessionId, @DocId, 'cash_sale_receipt', '2026-06-03 15:30:00+01', 215000.00, 'cash', 'Vente comptoir BLV/2026/000002', @UserId, @TmId)",
                new { SessionId = cs2Id, DocId = saledocId2, UserId = adminId, TmId = tm2Id }, transaction: transaction);

            // 12. Session de caisse 2026-06-04 (jeudi)
            Console.WriteLine("Création de la session de caisse 3...");
            // Third session. The only cash taken is the 150,000 deposit below, so 10,000 + 150,000
            // = 160,000 counted and theoretical.
            var cs3Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO cash_sessions (session_number, status, opened_at, closed_at, opening_amount, counted_amount, theoretical_amount, difference_amount, opened_by_user_id, closed_by_user_id, notes, close_notes, treasury_account_id, register_code, counted_by_user_id, counted_at)
VALUES ('CS-20260604-01', 'closed', '2026-06-04 08:00:00+01', '2026-06-04 18:00:00+01', 10000.00, 160000.00, 160000.00, 0.00, @UserId, @UserId, 'Session de caisse jeudi', 'Clôture de caisse conforme', @RegCashId, 'REG-01', @UserId, '2026-06-04 18:00:00+01')
RETURNING id", new { UserId = adminId, RegCashId = regCashId }, transaction: transaction);

            // Opening float for the third session.
            await connection.ExecuteAsync(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('opening_float', '2026-06-04 08:00:00+01', @SafeId, @RegCashId, 10000.00, @SessionId, 'cash_session_opening:' || @SessionId, 'Fonds de caisse initial', @UserId, @UserId)",
                new { SafeId = safeId, RegCashId = regCashId, SessionId = cs3Id, UserId = adminId }, transaction: transaction);

            // 13. Facture de vente client avec acompte - 2026-06-04
            Console.WriteLine("Création de la facture de vente client...");
            // Invoice for CUST-001. Its counterparty snapshot copies the customer's full legal
            // identifiers, while the credit note below stores only code, name and address.
            var saledocId3 = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('sales_invoice', @SeriesId, 'FVV/2026/000001', 'posted', '2026-06-04 11:00:00+01', '2026-06-04 11:00:00+01', 'customer', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["sales_invoice"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "customer", CustomerId = customerIds["CUST-001"], Code = "CUST-001", Name = "SARL ALGER PHONE SHOP", Address = "12, Rue Didouche Mourad, Alger", LegalForm = "SARL", ActivityNature = "Commerce de détail de téléphonie", Rc = "16/00-0456789B25", Nif = "001616045678912", Nis = "198016160456789", Ai = "16456789123" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // Same three-step history with invoice notes.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Création brouillon facture'), (@DocId, 'draft', 'validated', @UserId, 'Facture validée'), (@DocId, 'validated', 'posted', @UserId, 'Validation finale & comptabilisation facture')",
                new { DocId = saledocId3, UserId = adminId }, transaction: transaction);

            // Marked partial with 150,000 paid: the cash deposit below, out of a 262,395 total.
            var so3Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_orders (document_id, customer_id, document_number, customer_name, status, document_date, payment_status, payment_method, paid_amount, client_request_id, notes, created_by_user_id)
VALUES (@DocId, @CustomerId, 'FVV/2026/000001', 'SARL ALGER PHONE SHOP', 'posted', '2026-06-04 11:00:00+01', 'partial', 'cash', 150000.00, 'req_fvv_001', 'Facturation avec acompte de 150 000 DA', @UserId)
RETURNING id", new { DocId = saledocId3, CustomerId = customerIds["CUST-001"], UserId = adminId }, transaction: transaction);

            // Sales order lines for invoice
            var sol4Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'SAM-S24U-512', 'Samsung Galaxy S24 Ultra 512Go', 'pcs', 1, 198000.00, 165000.00, 0, 19.00, @LotId)
RETURNING id", new { SoId = so3Id, ProductId = productIds["SAM-S24U-512"], LotId = lotS24Id }, transaction: transaction);

            // 5 × 4,500 = 22,500. With the other line, 198,000 for one unit, the invoice is
            // 220,500 before tax, and 220,500 × 1.19 = 262,395, the customer ledger debit. Both
            // lines here carry tax_rate 19.00, unlike the counter sales.
            var sol5Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'APP-CHG-20W', 'Chargeur Apple USB-C 20W', 'pcs', 5, 4500.00, 3200.00, 0, 19.00, @LotId)
RETURNING id", new { SoId = so3Id, ProductId = productIds["APP-CHG-20W"], LotId = lotChgId }, transaction: transaction);

            // Marks the first unit in suIdsS24 as sold against the invoice at 198,000. The credit
            // note later changes the same unit to returned.
            await connection.ExecuteAsync(
                @"UPDATE product_serial_units 
SET status = 'sold', sale_document_id = @DocId, sale_line_id = @LineId, actual_sale_price = 198000.00, sold_at = '2026-06-04 11:00:00+01', updated_at = now()
WHERE id = @SerialId", new { DocId = saledocId3, LineId = sol4Id, SerialId = suIdsS24[0] }, transaction: transaction);

            // The snapshot literal is the first IMEI in imeisS24, matching suIdsS24[0].
            await connection.ExecuteAsync(
                @"INSERT INTO sales_order_line_serials (sales_order_line_id, serial_unit_id, imei_snapshot, sale_price)
VALUES (@LineId, @SerialId, 'IMEI-S24U-001', 198000.00)", new { LineId = sol4Id, SerialId = suIdsS24[0] }, transaction: transaction);

            // Sold event, continuing from the received event.
            await connection.ExecuteAsync(
                @"INSERT INTO product_serial_events (serial_unit_id, event_type, from_status, to_status, document_id, document_line_id, occurred_at, notes, created_by_user_id) VALUES (@SuId, 'sold', 'available', 'sold', @DocId, @LineId, '2026-06-04 11:00:00+01', 'Facturé au client', @UserId)",
                new { SuId = suIdsS24[0], DocId = saledocId3, LineId = sol4Id, UserId = adminId }, transaction: transaction);

            // Issues -1 for the phone and -5 for the chargers, in one multi-row insert.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES 
    (@ProductId1, @LotId1, 'sales_issue', -1, 'sales_order_line', @LineId1, '2026-06-04 11:00:00+01', 'Vente facturée Samsung', @UserId),
    (@ProductId2, @LotId2, 'sales_issue', -5, 'sales_order_line', @LineId2, '2026-06-04 11:00:00+01', 'Vente facturée chargeurs', @UserId)",
                new { ProductId1 = productIds["SAM-S24U-512"], LotId1 = lotS24Id, LineId1 = sol4Id.ToString(), ProductId2 = productIds["APP-CHG-20W"], LotId2 = lotChgId, LineId2 = sol5Id.ToString(), UserId = adminId }, transaction: transaction);

            // Phone lot 3 → 2.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 1 WHERE lot_id = @LotId", new { LotId = lotS24Id }, transaction: transaction);
            // Charger lot 48 → 43, after the first counter sale's 2 and these 5.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand - 5 WHERE lot_id = @LotId", new { LotId = lotChgId }, transaction: transaction);

            // Customer ledger
            var cleFactureId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO customer_ledger_entries (customer_id, entry_date, entry_type, document_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@CustomerId, '2026-06-04 11:00:00+01', 'sales_invoice', @DocId, 'FVV/2026/000001', 262395.00, 0, 'Facture de vente n°FVV/2026/000001', @UserId)
RETURNING id", new { CustomerId = customerIds["CUST-001"], DocId = saledocId3, UserId = adminId }, transaction: transaction);

            // Acompte cash
            var cpId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO customer_payments (customer_id, source_document_id, payment_date, payment_method, amount, notes, created_by_user_id)
VALUES (@CustomerId, @DocId, '2026-06-04 11:00:00+01', 'cash', 150000.00, 'Acompte espèces sur facture FVV/2026/000001', @UserId)
RETURNING id", new { CustomerId = customerIds["CUST-001"], DocId = saledocId3, UserId = adminId }, transaction: transaction);

            // Credit entry for the deposit. Its reference number is the payment id after a fixed
            // prefix, the same pattern as the supplier payment's reference.
            var clePaiementId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO customer_ledger_entries (customer_id, entry_date, entry_type, document_id, payment_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@CustomerId, '2026-06-04 11:00:00+01', 'payment', @DocId, @PaymentId, 'RC-' || @PaymentId, 0, 150000.00, 'Acompte espèces reçu', @UserId)
RETURNING id", new { CustomerId = customerIds["CUST-001"], DocId = saledocId3, PaymentId = cpId, UserId = adminId }, transaction: transaction);

            // Allocates the whole deposit to the invoice.
            await connection.ExecuteAsync(
                @"INSERT INTO customer_payment_allocations (payment_id, document_id, allocated_amount) VALUES (@PaymentId, @DocId, 150000.00)",
                new { PaymentId = cpId, DocId = saledocId3 }, transaction: transaction);

            // Settles 150,000 of the invoice's debit entry against the payment's credit entry,
            // leaving 262,395 − 150,000 = 112,395 open on the invoice. The cash deposit then
            // enters the register through a customer_receipt movement keyed by the payment id.
            await connection.ExecuteAsync(
                @"INSERT INTO customer_settlements (customer_id, debit_ledger_entry_id, credit_ledger_entry_id, amount, settlement_kind, source_document_id, idempotency_key, created_by_user_id)
VALUES (@CustomerId, @DebitEntryId, @CreditEntryId, 150000.00, 'payment_to_document', @DocId, 'customer:payment:' || @PaymentId || ':document:' || @DocId, @UserId)",
                new { CustomerId = customerIds["CUST-001"], DebitEntryId = cleFactureId, CreditEntryId = clePaiementId, DocId = saledocId3, PaymentId = cpId, UserId = adminId }, transaction: transaction);

            // Cash treasury movement & journal
            var tm3Id = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO treasury_movements (movement_kind, movement_date, source_account_id, destination_account_id, amount, cash_session_id, idempotency_key, notes, created_by_user_id, approved_by_user_id)
VALUES ('customer_receipt', '2026-06-04 11:00:00+01', NULL, @RegCashId, 150000.00, @SessionId, 'customer_payment_receipt:' || @PaymentId, 'Acompte client en espèces', @UserId, @UserId)
RETURNING id", new { RegCashId = regCashId, SessionId = cs3Id, PaymentId = cpId, UserId = adminId }, transaction: transaction);

            // This journal line is of type customer_receipt, not cash_sale_receipt, and belongs to
            // the third session, whose count includes the 150,000.
            await connection.ExecuteAsync(
                @"INSERT INTO cash_journal_entries (cash_session_id, source_document_id, entry_type, entry_date, amount, payment_method, notes, created_by_user_id, treasury_movement_id)
VALUES (@SessionId, @DocId, 'customer_receipt', '2026-06-04 11:00:00+01', 150000.00, 'cash', 'Acompte client SARL ALGER PHONE SHOP', @UserId, @TmId)",
                new { SessionId = cs3Id, DocId = saledocId3, UserId = adminId, TmId = tm3Id }, transaction: transaction);


            // 14. Avoir client pour retour - 2026-06-05
            Console.WriteLine("Création de l'avoir de retour client...");
            // Credit note for the returned phone, posted under its own series and linked to
            // CUST-001.
            var cndocId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO documents (document_type_code, series_id, official_number, status, document_date, posting_date, counterparty_kind, counterparty_snapshot, legal_snapshot, created_by_user_id, validated_by_user_id, posted_by_user_id, validated_at, posted_at, rounding_precision, calculation_version)
VALUES ('sales_credit_note', @SeriesId, 'AVC/2026/000001', 'posted', '2026-06-05 14:30:00+01', '2026-06-05 14:30:00+01', 'customer', CAST(@CounterpartySnapshot AS jsonb), CAST(@LegalSnapshot AS jsonb), @UserId, @UserId, @UserId, now(), now(), 0.01, 1)
RETURNING id", new
            {
                SeriesId = seriesMap["sales_credit_note"],
                CounterpartySnapshot = JsonSerializer.Serialize(new { Kind = "customer", CustomerId = customerIds["CUST-001"], Code = "CUST-001", Name = "SARL ALGER PHONE SHOP", Address = "12, Rue Didouche Mourad, Alger" }),
                LegalSnapshot = legalProfileJson,
                UserId = adminId
            }, transaction: transaction);

            // Same three-step history as the other documents.
            await connection.ExecuteAsync(
                @"INSERT INTO document_status_history (document_id, from_status, to_status, changed_by_user_id, notes) VALUES (@DocId, NULL, 'draft', @UserId, 'Création avoir'), (@DocId, 'draft', 'validated', @UserId, 'Avoir validé'), (@DocId, 'validated', 'posted', @UserId, 'Comptabilisation avoir')",
                new { DocId = cndocId, UserId = adminId }, transaction: transaction);

            // Links the invoice as source and the credit note as target, with a link type named
            // after the credit note's document type.
            await connection.ExecuteAsync(
                @"INSERT INTO document_links (source_document_id, target_document_id, link_type)
VALUES (@SourceDocId, @TargetDocId, 'sales_credit_note')", new { SourceDocId = saledocId3, TargetDocId = cndocId }, transaction: transaction);

            // The credit note gets its own sales order row with paid_amount 0.00 and no payment
            // method, yet payment_status 'paid'.
            var cnSoId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_orders (document_id, customer_id, document_number, customer_name, status, document_date, payment_status, payment_method, paid_amount, client_request_id, notes, created_by_user_id)
VALUES (@DocId, @CustomerId, 'AVC/2026/000001', 'SARL ALGER PHONE SHOP', 'posted', '2026-06-05 14:30:00+01', 'paid', NULL, 0.00, 'req_avc_001', 'Retour de produit Samsung S24 Ultra', @UserId)
RETURNING id", new { DocId = cndocId, CustomerId = customerIds["CUST-001"], UserId = adminId }, transaction: transaction);

            // The returned line has a positive quantity of 1, with the same price, cost, tax and
            // lot as the original invoice line sol4.
            var cnSolId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO sales_order_lines (sales_order_id, product_id, product_sku, product_name, unit_code, quantity, unit_price, unit_cost, discount_percent, tax_rate, lot_id)
VALUES (@SoId, @ProductId, 'SAM-S24U-512', 'Samsung Galaxy S24 Ultra 512Go', 'pcs', 1, 198000.00, 165000.00, 0, 19.00, @LotId)
RETURNING id", new { SoId = cnSoId, ProductId = productIds["SAM-S24U-512"], LotId = lotS24Id }, transaction: transaction);

            // Ties the credit line back to invoice line sol4 for one unit.
            await connection.ExecuteAsync(
                @"INSERT INTO sales_credit_note_line_links (source_sales_order_line_id, credit_sales_order_line_id, quantity)
VALUES (@SourceLineId, @CreditLineId, 1)", new { SourceLineId = sol4Id, CreditLineId = cnSolId }, transaction: transaction);

            // The unit's status becomes returned and returned_at is set. The sale document, line
            // and price written at sale time are not cleared here.
            await connection.ExecuteAsync(
                @"UPDATE product_serial_units 
SET status = 'returned', returned_at = '2026-06-05 14:30:00+01', updated_at = now()
WHERE id = @SerialId", new { SerialId = suIdsS24[0] }, transaction: transaction);

            // Event from sold to returned, referencing the credit note and its line.
            await connection.ExecuteAsync(
                @"INSERT INTO product_serial_events (serial_unit_id, event_type, from_status, to_status, document_id, document_line_id, occurred_at, notes, created_by_user_id) 
VALUES (@SuId, 'returned', 'sold', 'returned', @DocId, @LineId, '2026-06-05 14:30:00+01', 'Retour produit client', @UserId)",
                new { SuId = suIdsS24[0], DocId = cndocId, LineId = cnSolId, UserId = adminId }, transaction: transaction);

            // A positive +1 movement of type sales_return. reference_type names the credit note
            // line, unlike the sales_order_line used for issues.
            await connection.ExecuteAsync(
                @"INSERT INTO inventory_movements (product_id, lot_id, movement_type, quantity, reference_type, reference_id, occurred_at, notes, created_by_user_id)
VALUES (@ProductId, @LotId, 'sales_return', 1, 'sales_credit_note_line', @LineId, '2026-06-05 14:30:00+01', 'Retour client réintégré au stock', @UserId)",
                new { ProductId = productIds["SAM-S24U-512"], LotId = lotS24Id, LineId = cnSolId.ToString(), UserId = adminId }, transaction: transaction);

            // Phone lot 2 → 3, back to the quantity received.
            await connection.ExecuteAsync(
                @"UPDATE inventory_lot_balances SET quantity_on_hand = quantity_on_hand + 1 WHERE lot_id = @LotId", new { LotId = lotS24Id }, transaction: transaction);

            // Credit of 198,000 × 1.19 = 235,620 for the returned unit. The settlement that
            // follows applies only 112,395, which is exactly what remains open on the invoice
            // after the deposit. Ledger totals for CUST-001 end at 262,395 debit against 385,620
            // credit, so 123,225 of the credit note stays unsettled. That settlement's idempotency
            // key is built from the two ledger entry ids, not from a payment id.
            var cledebitAvoirId = await connection.ExecuteScalarAsync<long>(
                @"INSERT INTO customer_ledger_entries (customer_id, entry_date, entry_type, document_id, reference_number, debit_amount, credit_amount, notes, created_by_user_id)
VALUES (@CustomerId, '2026-06-05 14:30:00+01', 'sales_credit_note', @DocId, 'AVC/2026/000001', 0, 235620.00, 'Avoir sur retour Samsung FVV/2026/000001', @UserId)
RETURNING id", new { CustomerId = customerIds["CUST-001"], DocId = cndocId, UserId = adminId }, transaction: transaction);

            // Compensation comptable facture-avoir
            await connection.ExecuteAsync(
                @"INSERT INTO customer_settlements (customer_id, debit_ledger_entry_id, credit_ledger_entry_id, amount, settlement_kind, source_document_id, idempotency_key, created_by_user_id)
VALUES (@CustomerId, @DebitEntryId, @CreditEntryId, 112395.00, 'credit_note_to_document', @DocId, 'customer:credit_note_to_document:debit:' || @DebitEntryId || ':credit:' || @CreditEntryId, @UserId)",
                new { CustomerId = customerIds["CUST-001"], DebitEntryId = cleFactureId, CreditEntryId = cledebitAvoirId, DocId = cndocId, UserId = adminId }, transaction: transaction);

            // 15. Synchroniser les compteurs document_counters pour éviter l'erreur de duplication unique index
            Console.WriteLine("Synchronisation des compteurs de documents...");
            // Rebuilds one counter per series from the documents just written, which are the only
            // ones present since documents was truncated. SPLIT_PART takes the third
            // slash-separated segment of the official number, and the cast to bigint drops leading
            // zeros. For example, a trailing 000002 becomes 2, the value stored for the delivery
            // series that holds both counter sales; the other series get 1. The period key is a
            // fixed literal. ON CONFLICT overwrites last_value if a row for that series and period
            // already exists. A third segment that is not numeric makes the cast fail and rolls
            // everything back.
            await connection.ExecuteAsync(
                @"INSERT INTO document_counters (series_id, period_key, last_value, updated_at)
SELECT 
    d.series_id,
    '2026' AS period_key,
    MAX(CAST(SPLIT_PART(d.official_number, '/', 3) AS bigint)) AS last_value,
    now() AS updated_at
FROM documents d
WHERE d.official_number IS NOT NULL AND d.series_id IS NOT NULL
GROUP BY d.series_id
ON CONFLICT (series_id, period_key) 
DO UPDATE SET last_value = EXCLUDED.last_value, updated_at = now();", transaction: transaction);

            // Nothing is visible to other sessions until this commit succeeds.
            Console.WriteLine("Commit de la transaction PostgreSQL...");
            // If the commit itself throws, control goes to the catch block like any other failure.
            await transaction.CommitAsync();
            // Printed only after a successful commit.
            Console.WriteLine("Base de données alimentée avec succès en français !");
        }
        catch (Exception ex)
        {
            // A failed commit has already ended the transaction; rolling it back again throws, and
            // that must not take the place of the real error.
            try { await transaction.RollbackAsync(); } catch (InvalidOperationException) { }
            // Only the exception message is printed; the full exception and its stack trace reach
            // the caller through the rethrow.
            Console.WriteLine($"Échec de l'alimentation : {ex.Message}");
            // A bare throw rethrows the original exception with its stack trace intact, so callers
            // see the real failure rather than a wrapper.
            throw;
        }
    }
}
