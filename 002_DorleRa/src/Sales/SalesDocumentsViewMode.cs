/*
 * Names the three sales documents view modes; their members and order match the purchase enum, so
 * the integer values line up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Documents;
using GarviLio.Pro.Core.Sales;
using GarviLio.Pro.Core.Suppliers;
using DorleRa.Shared.Grids;
using DorleRa.Shared.Layout;
using DorleRa.Shared.Responsive;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Sales;

public enum SalesDocumentsViewMode
{
    OperationalDocuments,
    ReturnableSources,
    CreditNotes
}
