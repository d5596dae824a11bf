-- Reference rows the code relies on. The admin user itself is added by DatabaseInitializer after this script.
INSERT INTO roles (id, name, description, is_system_role) VALUES ('admin', 'Administrateur', 'Accès complet', TRUE);
INSERT INTO permissions (code, description) VALUES
  ('audit.view', 'Consulter le journal d''audit'), ('backup.restore', 'Restaurer une sauvegarde'),
  ('cash.session.open', 'Ouvrir une session de caisse'), ('cash.session.count', 'Compter une session de caisse'),
  ('cash.session.close.final', 'Clôturer une session de caisse'), ('credit_notes.view', 'Consulter les avoirs'),
  ('credit_notes.create', 'Créer des avoirs'), ('customers.view', 'Consulter les clients'), ('customers.create', 'Créer des clients'),
  ('customers.edit', 'Modifier les clients'), ('dashboard.view', 'Tableau de bord'), ('dashboard.cash.view', 'Tableau de bord : caisse'),
  ('dashboard.documents.view', 'Tableau de bord : documents'), ('dashboard.expenses.view', 'Tableau de bord : dépenses'),
  ('dashboard.inventory.view', 'Tableau de bord : stock'), ('dashboard.payables.view', 'Tableau de bord : dettes fournisseurs'),
  ('dashboard.purchases.view', 'Tableau de bord : achats'), ('dashboard.receivables.view', 'Tableau de bord : créances clients'),
  ('dashboard.sales.view', 'Tableau de bord : ventes'), ('dashboard.users.view', 'Tableau de bord : utilisateurs'),
  ('documents.view', 'Consulter les documents'), ('expenses.view', 'Consulter les dépenses'), ('expenses.create', 'Saisir des dépenses'),
  ('inventory.view', 'Consulter le stock'), ('inventory.edit', 'Ajuster le stock'), ('inventory.count.view', 'Consulter les inventaires'),
  ('inventory.count.edit', 'Saisir les inventaires'), ('inventory.count.validate', 'Valider les inventaires'),
  ('network.view', 'Consulter le réseau'), ('network.manage', 'Configurer le réseau'), ('network.clients.manage', 'Gérer les postes clients'),
  ('ops.view', 'Consulter les installations'), ('ops.manage', 'Gérer les installations et mises à jour'),
  ('payments.view', 'Consulter les paiements'), ('pos.view', 'Point de vente'), ('products.view', 'Consulter les produits'),
  ('products.create', 'Créer des produits'), ('products.edit', 'Modifier les produits'), ('products.cost.view', 'Voir les coûts d''achat'),
  ('purchases.view', 'Consulter les achats'), ('purchases.create', 'Saisir des achats'), ('reports.view', 'Consulter les rapports'),
  ('reports.advanced', 'Rapports avancés'), ('sales.view', 'Consulter les ventes'), ('sales.create', 'Saisir des ventes'),
  ('sales.edit', 'Modifier les ventes'), ('sales.product_stock.view', 'Voir le stock dans la recherche de vente'),
  ('settings.view', 'Consulter les paramètres'), ('settings.edit', 'Modifier les paramètres'), ('suppliers.view', 'Consulter les fournisseurs'),
  ('suppliers.create', 'Créer des fournisseurs'), ('suppliers.edit', 'Modifier les fournisseurs'),
  ('transactions.view', 'Consulter les transactions'), ('treasury.accounts.manage', 'Gérer les comptes de trésorerie'),
  ('treasury.history.view', 'Consulter l''historique de trésorerie'), ('treasury.transfer.create', 'Créer des transferts de trésorerie'),
  ('treasury.transfer.approve', 'Approuver des transferts de trésorerie'), ('users.view', 'Consulter les utilisateurs'),
  ('users.create', 'Créer des utilisateurs'), ('users.edit', 'Modifier les utilisateurs'), ('users.roles', 'Gérer les rôles');
INSERT INTO role_permissions (role_id, permission_code) SELECT 'admin', code FROM permissions;

INSERT INTO document_types (code, name, is_fiscal, affects_stock, affects_accounting, allows_counterparty_optional) VALUES
  ('purchase_order', 'Bon de commande', FALSE, FALSE, FALSE, FALSE),
  ('purchase_receipt', 'Bon de réception', FALSE, TRUE, TRUE, FALSE),
  ('purchase_invoice', 'Facture d''achat', TRUE, TRUE, TRUE, FALSE),
  ('purchase_credit_note', 'Avoir fournisseur', TRUE, TRUE, TRUE, FALSE),
  ('sales_proforma', 'Facture proforma', FALSE, FALSE, FALSE, FALSE),
  ('sales_delivery', 'Bon de livraison', FALSE, TRUE, TRUE, TRUE),
  ('sales_invoice', 'Facture', TRUE, TRUE, TRUE, FALSE),
  ('sales_credit_note', 'Avoir client', TRUE, TRUE, TRUE, TRUE),
  ('expense_voucher', 'Bon de dépense', FALSE, FALSE, TRUE, TRUE),
  ('stock_transfer', 'Transfert de stock', FALSE, TRUE, FALSE, TRUE);
INSERT INTO document_series (document_type_code, name, prefix, period_kind, sequence_padding) VALUES
  ('purchase_order', 'Bons de commande', 'BCA', 'yearly', 6), ('purchase_receipt', 'Bons de réception', 'BRA', 'yearly', 6),
  ('purchase_invoice', 'Factures d''achat', 'FAA', 'yearly', 6), ('purchase_credit_note', 'Avoirs fournisseurs', 'AVF', 'yearly', 6),
  ('sales_proforma', 'Factures proforma', 'PRO', 'yearly', 6), ('sales_delivery', 'Bons de livraison', 'BLV', 'yearly', 6),
  ('sales_invoice', 'Factures de vente', 'FVV', 'yearly', 6), ('sales_credit_note', 'Avoirs clients', 'AVC', 'yearly', 6),
  ('expense_voucher', 'Bons de dépense', 'BDP', 'yearly', 6);

-- Values starting with A_CONFIGURER mark the company profile as not yet configured.
INSERT INTO company_legal_profiles (legal_name, legal_form, activity_nature, capital_social, rc, nif, nis, ai, address, city, country, phone)
VALUES ('A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER', 'A_CONFIGURER',
  'A_CONFIGURER', 'A_CONFIGURER', 'Algérie', 'A_CONFIGURER');
INSERT INTO tax_settings (default_purchase_vat_rate, default_sales_vat_rate, rounding_precision, rounding_method, calculation_method)
VALUES (19, 19, 0.01, 'away_from_zero', 'line');
INSERT INTO company_branding_settings (is_active) VALUES (TRUE);
INSERT INTO product_label_print_settings (is_active) VALUES (TRUE);
INSERT INTO inventory_count_settings (id, variance_threshold_qty, blind_count_default, validation_mode_default) VALUES (TRUE, 0, FALSE, 'direct');
INSERT INTO treasury_accounts (account_type, code, name, register_code, is_system) VALUES
  ('register_cash', 'REG-01', 'Caisse principale', 'REG-01', TRUE), ('safe', 'SAFE-01', 'Coffre', NULL, TRUE), ('bank', 'BANK-01', 'Banque', NULL, TRUE);
INSERT INTO expense_categories (code, name) VALUES ('GENERAL', 'Frais généraux');
