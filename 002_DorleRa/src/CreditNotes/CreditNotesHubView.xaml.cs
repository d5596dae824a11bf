using System.Windows.Controls;
using GarviLio.Pro.Core.Auth;
using DorleRa.Purchases;
using DorleRa.Sales;

namespace DorleRa.CreditNotes;

public partial class CreditNotesHubView : UserControl
{
    public CreditNotesHubView(AuthSession session)
    {
        InitializeComponent();
        // The same list views are reused with returnableOnly set, so picking a row here
        // chooses the source document for a credit note instead of opening it normally.
        SalesSourcesHost.Content = new SalesDocumentsView(session, returnableOnly: true);
        PurchaseSourcesHost.Content = new PurchaseDocumentsView(session, returnableOnly: true);
    }
}
