/*
 * Combines four document lists built from the same session: sales and purchase operational
 * documents, plus sales and purchase credit notes. A preset search goes to the operational lists
 * only.
 */
using DorleRa.Purchases;
using DorleRa.Sales;
using DorleRa.Workspace;
using System.Windows.Controls;

namespace DorleRa;

public partial class TransactionsView : UserControl, IPresetSearchView
{
    /// <summary>
    /// Only the operational lists are kept in fields, so the credit-note views never receive a
    /// preset search term.
    /// </summary>
    private readonly SalesDocumentsView _salesDocuments;
    private readonly PurchaseDocumentsView _purchaseDocuments;

    public TransactionsView(GarviLio.Pro.Core.Auth.AuthSession session)
    {
        InitializeComponent();
        _salesDocuments = new SalesDocumentsView(session, SalesDocumentsViewMode.OperationalDocuments);
        _purchaseDocuments = new PurchaseDocumentsView(session, PurchaseDocumentsViewMode.OperationalDocuments);
        SalesDocumentsHost.Content = _salesDocuments;
        PurchaseDocumentsHost.Content = _purchaseDocuments;
        SalesReturnsHost.Content = new SalesDocumentsView(session, SalesDocumentsViewMode.CreditNotes);
        PurchaseReturnsHost.Content = new PurchaseDocumentsView(session, PurchaseDocumentsViewMode.CreditNotes);
    }

    public void PresetSearch(string term)
    {
        _salesDocuments.PresetSearch(term);
        _purchaseDocuments.PresetSearch(term);
    }
}
