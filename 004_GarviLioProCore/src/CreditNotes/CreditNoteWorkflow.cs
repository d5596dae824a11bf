/*
 * Describes the purchase order lines and serial units a purchase credit note can draw from, and
 * keeps each outgoing credit note request on disk through a recovery lease so an interrupted post
 * can be resumed. A session opens its lease off the calling thread, loads any saved request, and
 * switches to recover-only mode if one exists. ExecuteAsync writes the request before calling the
 * API. It clears the request only after success or a definite, non-conflict API rejection; any
 * other failure keeps it and marks the outcome uncertain. ResumeAsync replays a saved request
 * through the recovery callback once the caller confirms.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarviLio.Pro.Core.CreditNotes;

public sealed record PurchaseCreditNoteSourceLineItem(
    long PurchaseOrderLineId,
    long ProductId,
    string ProductSku,
    string ProductName,
    string UnitCode,
    decimal Quantity,
    decimal ReturnedQuantity,
    decimal RemainingQuantity,
    decimal UnitCost,
    decimal SalePrice,
    decimal DiscountPercent,
    decimal TaxRate,
    string TrackingMode,
    long? LotId,
    string? LotCode,
    IReadOnlyCollection<PurchaseCreditNoteSourceSerialItem> SerialUnits);

public sealed record PurchaseCreditNoteSourceSerialItem(
    long SerialUnitId,
    string? Imei,
    string? SerialNumber,
    string? ConditionCode,
    string Status,
    decimal PurchasePrice,
    decimal PlannedSalePrice,
    bool IsReturnable);

public sealed class CreditNoteRecoveryStorageException : Exception
{
    public CreditNoteRecoveryStorageException(Exception inner)
        : base("credit_note_recovery_storage_failed", inner)
    {
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CreditNoteRecoverySession<T> : IDisposable where T : class
{
    private readonly CreditNoteRecoveryStore.Lease _lease; private bool _recoverOnly, _uncertain;
    public T? Pending { get; private set; }
    /// <summary>
    /// A request left from an earlier run means that post may have reached the server, so calls go
    /// through the recover callback.
    /// </summary>
    private CreditNoteRecoverySession(CreditNoteRecoveryStore.Lease lease) { _lease = lease; Pending = lease.Load<T>(); _recoverOnly = Pending != null; }
    public static Task<CreditNoteRecoverySession<T>> OpenAsync(CreditNoteRecoveryStore store, string scope, string domain, long source)
        => Task.Run(() => { CreditNoteRecoveryStore.Lease? lease=null; try { lease=store.Open(scope,domain,source); return new CreditNoteRecoverySession<T>(lease); } catch(Exception ex){ lease?.Dispose(); throw new CreditNoteRecoveryStorageException(ex); } });
    public async Task<TResult> ExecuteAsync<TResult>(
        T request,
        Func<T, Task<TResult>> post,
        Func<T, Task<TResult>> recover)
    {
        // Saving before the network call means a crash mid-post still leaves the request on disk
        // for recovery.
        await DiskAsync(() => _lease.Save(request)); Pending=request;
        TResult result;
        try
        {
            result = await (_recoverOnly ? recover(request) : post(request));
        }
        catch (CreditNotesApiException ex)
        {
            // A known, non-conflict rejection of a first post shows nothing was recorded, so the
            // saved request is dropped; otherwise it stays.
            if(!_recoverOnly && !_uncertain && !ex.OutcomeUnknown && ex.Code!="credit_note_request_conflict")
            {
                await DiskAsync(() => _lease.Clear()); Pending=null;
            }
            else _uncertain=true;
            throw;
        }
        catch { _uncertain=true; throw; }
        // After a success, later calls on this session use the recover callback.
        _recoverOnly=true; await DiskAsync(_lease.Clear); Pending=null; return result;
    }
    public Task<TResult> ResumeAsync<TResult>(T request, bool confirmed, Func<T, Task<TResult>> resume)
    {
        if(!confirmed||!_recoverOnly||Pending==null) throw new InvalidOperationException("credit_note_recovery_confirmation_required");
        // The post delegate is never reached, since the guard above requires recover-only mode.
        return ExecuteAsync(request,_=>throw new InvalidOperationException("credit_note_recovery_confirmation_required"),resume);
    }
    private static async Task DiskAsync(Action action) { try { await Task.Run(action); } catch(Exception ex){ throw new CreditNoteRecoveryStorageException(ex); } }
    public void Dispose()=>_lease.Dispose();
}
