/*
 * Names the three modes of the purchase documents view: operational documents, returnable sources
 * and credit notes, in the same order as the sales enum.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Products;
using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Suppliers;
using DorleRa.Shared.Forms;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Layout;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Purchases;

public enum PurchaseDocumentsViewMode
{
    OperationalDocuments,
    ReturnableSources,
    CreditNotes
}
