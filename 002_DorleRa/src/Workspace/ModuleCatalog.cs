/*
 * Static registry of workspace modules. Each entry pairs a key with the resource keys for its
 * title and navigation category, an icon name, and a factory that builds the module's view from an
 * AuthSession. Lookups by key ignore case. ModuleWindow and WorkspaceTab.CanDetach both go through
 * TryGet. Each factory call creates a new view.
 */
using DorleRa.Backup;
using DorleRa.About;
using DorleRa.Audit;
using DorleRa.Cash;
using DorleRa.Customers;
using DorleRa.Expenses;
using DorleRa.Inventory;
using DorleRa.Payments;
using DorleRa.Products;
using DorleRa.Purchases;
using DorleRa.Sales;
using DorleRa.Reports;
using DorleRa.Suppliers;
using DorleRa.Settings;
using DorleRa.Users;
using GarviLio.Pro.Core.Auth;
using System.Windows;

namespace DorleRa.Workspace;

public static class ModuleCatalog
{
    /// <summary>
    /// ToDictionary throws on a duplicate key during static initialization, and with the
    /// case-insensitive comparer "Sales" and "sales" count as duplicates.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ModuleDescriptor> Descriptors =
        new[]
        {
            Descriptor("sales", "Menu.Sales", "Nav.Operations", "sales",
                s => new SalesView(s)),
            Descriptor("pos", "Menu.PointOfSale", "Nav.Operations", "pos",
                s => new CashView(s)),
            Descriptor("transactions", "Menu.Transactions", "Nav.Operations", "transactions",
                s => new TransactionsView(s)),
            Descriptor("purchases", "Menu.Purchases", "Nav.Operations", "purchases",
                s => new PurchasesView(s)),
            Descriptor("products", "Menu.Products", "Nav.Management", "products",
                s => new ProductsView(s)),
            Descriptor("inventory", "Menu.Inventory", "Nav.Management", "inventory",
                s => new InventoryView(s)),
            Descriptor("inventory-count", "Menu.InventoryCount", "Nav.Management", "inventory-count",
                s => new InventoryCountView(s)),
            Descriptor("customers", "Menu.Customers", "Nav.Management", "customers",
                s => new CustomersView(s)),
            Descriptor("suppliers", "Menu.Suppliers", "Nav.Management", "suppliers",
                s => new SuppliersView(s)),
            Descriptor("payments", "Menu.Payments", "Nav.Finance", "payments",
                s => new PaymentsView(s)),
            Descriptor("expenses", "Menu.Expenses", "Nav.Finance", "expenses",
                s => new ExpensesView(s)),
            Descriptor("reports", "Menu.Reports", "Nav.Finance", "reports",
                s => new ReportsView(s)),
            Descriptor("settings", "Menu.Settings", "Nav.System", "settings",
                s => new SettingsView(s)),
            Descriptor("users", "Menu.Users", "Nav.System", "users",
                s => new UsersView(s)),
            Descriptor("backup", "Menu.Backup", "Nav.System", "backup",
                s => new BackupView(s)),
            Descriptor("audit", "Menu.Audit", "Nav.System", "audit",
                s => new AuditView(s)),
            Descriptor("about", "Menu.About", "Nav.System", "about",
                s => new AboutView(s))
        }.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For an unknown key this returns false and descriptor is null despite the null-forgiving
    /// operator, so callers must check the result.
    /// </summary>
    public static bool TryGet(string key, out ModuleDescriptor descriptor) =>
        Descriptors.TryGetValue(key, out descriptor!);

    private static ModuleDescriptor Descriptor(
        string key, string titleKey, string categoryKey, string icon, Func<AuthSession, UIElement> factory) =>
        new(key, titleKey, categoryKey, icon, factory);
}

/// <summary>
/// Immutable: every value is fixed when the descriptor is built.
/// </summary>
public sealed class ModuleDescriptor(
    string key, string titleKey, string categoryKey, string icon, Func<AuthSession, UIElement> factory)
{
    public string Key { get; } = key;
    public string TitleKey { get; } = titleKey;
    public string CategoryKey { get; } = categoryKey;
    public string Icon { get; } = icon;
    public Func<AuthSession, UIElement> Factory { get; } = factory;
}

/// <summary>
/// A tab holds content that is already built, plus its descriptor; Key and Icon are read through
/// the descriptor.
/// </summary>
public sealed class WorkspaceTab(
    ModuleDescriptor descriptor, string title, string breadcrumb, UIElement content)
{
    public ModuleDescriptor Descriptor { get; } = descriptor;
    public string Key => Descriptor.Key;
    public string Icon => Descriptor.Icon;
    /// <summary>
    /// Recomputed on each read through the same catalog lookup that ModuleWindow uses to build a
    /// detached module.
    /// </summary>
    public bool CanDetach => ModuleCatalog.TryGet(Key, out _);
    public string Title { get; } = title;
    public string Breadcrumb { get; } = breadcrumb;
    public UIElement Content { get; } = content;
}
