using GarviLio.Pro.Core.Purchases;
using GarviLio.Pro.Core.Sales;
using DorleRa.Purchases;
using DorleRa.Sales;

namespace DorleRa;

/// <summary>
/// The documents lists open a posted document or a correction draft in the sales or purchases
/// workspace; false when that workspace cannot be opened or replaced.
/// </summary>
public partial class MainWindow
{
    public async Task<bool> OpenSalesDocumentAsync(long documentId)
    {
        if (!PrepareWorkspaceModuleForReplacement("sales") || OpenModule("sales") is not SalesView view) return false;
        await view.LoadPostedDocumentAsync(documentId);
        return true;
    }

    public async Task<bool> OpenPurchaseDocumentAsync(long documentId)
    {
        if (!PrepareWorkspaceModuleForReplacement("purchases") || OpenModule("purchases") is not PurchasesView view) return false;
        await view.LoadPostedDocumentAsync(documentId);
        return true;
    }

    public async Task<bool> OpenSalesCorrectionDraftAsync(SalesDocumentCorrectionResult correction)
    {
        if (OpenModule("sales") is not SalesView view) return false;
        await view.LoadCorrectionDraftAsync(correction);
        return true;
    }

    public async Task<bool> OpenPurchaseCorrectionDraftAsync(PurchaseDocumentCorrectionResult correction)
    {
        if (OpenModule("purchases") is not PurchasesView view) return false;
        await view.LoadCorrectionDraftAsync(correction);
        return true;
    }
}
