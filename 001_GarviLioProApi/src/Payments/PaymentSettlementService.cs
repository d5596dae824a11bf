/*
 * Writes settlements that pair a debit and a credit ledger entry of one party, using the caller's
 * connection and transaction. A "customer" or "supplier" prefix selects the tables. The public
 * methods only fix that prefix. AutoSettleAsync looks up a document's debit entry and a credit
 * note's credit entry, then calls SettleAsync with a key derived from both and with capping on.
 * PaymentRequestReplay handles client retries. Its FindAsync returns the stored result of an
 * earlier request with the same kind and id, or null. Only when it returns null should the caller
 * do the work and then call RecordAsync in the same transaction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Payments;
using Npgsql;
namespace GarviLio.Pro.Api.Payments;

/// <summary>
/// Pairs a debit and a credit ledger entry of one customer or supplier for an amount. A settlement
/// never takes more than either entry still has open, and one idempotency key settles once.
/// </summary>
public sealed class PaymentSettlementService
{
    /// <summary>
    /// Nothing is committed here; the caller's transaction decides whether the settlement persists.
    /// </summary>
    public Task<SettlementResult?> SettleCustomerEntriesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long customerId, long debitLedgerEntryId,
        long creditLedgerEntryId, decimal amount, string settlementMethod, long? sourceDocumentId, long? paymentMovementId, string idempotencyKey, long? userId) =>
        SettleAsync("customer", connection, transaction, customerId, debitLedgerEntryId, creditLedgerEntryId, amount, settlementMethod, sourceDocumentId, paymentMovementId, idempotencyKey, userId);

    public Task<SettlementResult?> SettleSupplierEntriesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long supplierId, long debitLedgerEntryId,
        long creditLedgerEntryId, decimal amount, string settlementMethod, long? sourceDocumentId, long? paymentMovementId, string idempotencyKey, long? userId) =>
        SettleAsync("supplier", connection, transaction, supplierId, debitLedgerEntryId, creditLedgerEntryId, amount, settlementMethod, sourceDocumentId, paymentMovementId, idempotencyKey, userId);

    public Task AutoSettleCustomerCreditToDocumentAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long customerId, long documentId,
        long creditNoteDocumentId, decimal amount, string settlementMethod, long? userId) =>
        AutoSettleAsync("customer", connection, transaction, customerId, documentId, creditNoteDocumentId, amount, settlementMethod, userId);

    public Task AutoSettleSupplierCreditToDocumentAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long supplierId, long documentId,
        long creditNoteDocumentId, decimal amount, string settlementMethod, long? userId) =>
        AutoSettleAsync("supplier", connection, transaction, supplierId, documentId, creditNoteDocumentId, amount, settlementMethod, userId);

    /// <summary>
    /// Settles the credit note's credit entry against the document's debit entry, for no more than
    /// both still have open. Nothing happens when either entry is missing (a zero total posts none)
    /// or nothing is left open.
    /// </summary>
    private static async Task AutoSettleAsync(string side, NpgsqlConnection connection, NpgsqlTransaction transaction, long partyId, long documentId,
        long creditNoteDocumentId, decimal amount, string settlementMethod, long? userId)
    {
        // Takes the lowest-id debit entry of the document and the lowest-id credit entry of the
        // credit note. Either is null when no such row exists.
        var entries = await connection.QuerySingleAsync<(long? DebitId, long? CreditId)>($"""
SELECT (SELECT id FROM {side}_ledger_entries WHERE {side}_id = @PartyId AND document_id = @DocumentId AND debit_amount > 0 ORDER BY id LIMIT 1),
       (SELECT id FROM {side}_ledger_entries WHERE {side}_id = @PartyId AND document_id = @CreditNoteDocumentId AND credit_amount > 0 ORDER BY id LIMIT 1)
""", new { PartyId = partyId, DocumentId = documentId, CreditNoteDocumentId = creditNoteDocumentId }, transaction);
        if (entries.DebitId is null || entries.CreditId is null)
        {
            return;
        }

        // The key is fixed per party side, credit note and document, for example
        // "customer:credit_note:12:document:7". A repeated call therefore returns the earlier
        // settlement instead of adding a second one. The credit note is recorded as the source
        // document, and there is no movement.
        await SettleAsync(side, connection, transaction, partyId, entries.DebitId.Value, entries.CreditId.Value, amount, settlementMethod, creditNoteDocumentId, null,
            $"{side}:credit_note:{creditNoteDocumentId}:document:{documentId}", userId, capAtOpen: true);
    }

    /// <summary>
    /// A key already used returns its settlement (null when it paired other entries). Otherwise the
    /// amount must fit what both entries still have open; with capAtOpen it is cut down to that
    /// instead, and null is returned when nothing is open.
    /// </summary>
    private static async Task<SettlementResult?> SettleAsync(string side, NpgsqlConnection connection, NpgsqlTransaction transaction, long partyId,
        long debitLedgerEntryId, long creditLedgerEntryId, decimal amount, string settlementMethod, long? sourceDocumentId, long? paymentMovementId,
        string idempotencyKey, long? userId, bool capAtOpen = false)
    {
        // The positivity check applies to the rounded amount, not the amount passed in.
        amount = PaymentAmounts.Round(amount);
        if (amount <= 0m)
        {
            throw new InvalidOperationException("settlement_amount_required");
        }

        // Both entries are locked before their open amounts are read, so two settlements of one
        // entry cannot both see the same open amount.
        var rows = (await connection.QueryAsync<EntryRow>($"""
SELECT e.id AS Id, e.{side}_id AS PartyId, e.debit_amount AS DebitAmount, e.credit_amount AS CreditAmount,
       e.debit_amount - COALESCE((SELECT SUM(s.amount) FROM {side}_settlements s WHERE s.debit_ledger_entry_id = e.id), 0) AS OpenDebit,
       e.credit_amount - COALESCE((SELECT SUM(s.amount) FROM {side}_settlements s WHERE s.credit_ledger_entry_id = e.id), 0) AS OpenCredit
FROM {side}_ledger_entries e
WHERE e.id IN (@DebitId, @CreditId)
ORDER BY e.id
FOR UPDATE OF e
""", new { DebitId = debitLedgerEntryId, CreditId = creditLedgerEntryId }, transaction)).AsList();
        // If both ids are the same, one row is found for both sides, and the direction check below
        // rejects it.
        var debit = rows.Find(x => x.Id == debitLedgerEntryId);
        var credit = rows.Find(x => x.Id == creditLedgerEntryId);
        if (debit is null || credit is null)
        {
            throw new InvalidOperationException("settlement_entry_not_found");
        }

        // Both entries must belong to the party named by the caller.
        if (debit.PartyId != partyId || credit.PartyId != partyId)
        {
            throw new InvalidOperationException("settlement_counterparty_mismatch");
        }

        // The debit side must carry a debit amount and the credit side a credit amount.
        if (debit.DebitAmount <= 0m || credit.CreditAmount <= 0m || debit.Id == credit.Id)
        {
            throw new InvalidOperationException("settlement_direction_invalid");
        }

        // The key lookup comes after locking and validation, so a replay that names a missing or
        // mismatched entry still throws.
        var existing = await connection.QuerySingleOrDefaultAsync<ExistingRow>(
            $"SELECT id AS Id, debit_ledger_entry_id AS DebitId, credit_ledger_entry_id AS CreditId, amount AS Amount FROM {side}_settlements WHERE idempotency_key = @Key",
            new { Key = idempotencyKey }, transaction);
        if (existing is not null)
        {
            // A key that was already used for a different pair of entries yields null, not the
            // stored settlement.
            return existing.DebitId == debit.Id && existing.CreditId == credit.Id ? new SettlementResult(existing.Id, existing.Amount) : null;
        }

        // For example, open debit 80 and open credit 50 give open 50. With capAtOpen, an amount of
        // 70 is cut to 50. Without it, 70 throws.
        var open = Math.Min(debit.OpenDebit, credit.OpenCredit);
        if (capAtOpen)
        {
            amount = Math.Min(amount, open);
            if (amount <= 0m)
            {
                return null;
            }
        }
        else if (amount > open)
        {
            throw new InvalidOperationException("settlement_exceeds_open_amount");
        }

        // The returned id and the possibly capped amount form the result.
        var id = await connection.ExecuteScalarAsync<long>($"""
INSERT INTO {side}_settlements ({side}_id, debit_ledger_entry_id, credit_ledger_entry_id, amount, settlement_kind, source_document_id, money_movement_id, idempotency_key, created_by_user_id)
VALUES (@PartyId, @DebitId, @CreditId, @Amount, @Kind, @SourceDocumentId, @MovementId, @Key, @UserId)
RETURNING id
""", new
        {
            PartyId = partyId,
            DebitId = debit.Id,
            CreditId = credit.Id,
            Amount = amount,
            Kind = settlementMethod,
            SourceDocumentId = sourceDocumentId,
            MovementId = paymentMovementId,
            Key = idempotencyKey,
            UserId = userId
        }, transaction);
        return new SettlementResult(id, amount);
    }

    /// <summary>
    /// One locked ledger row. OpenDebit and OpenCredit are the posted amounts minus the settlements
    /// already recorded on that side.
    /// </summary>
    private sealed class EntryRow
    {
        public long Id { get; set; }
        public long PartyId { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal OpenDebit { get; set; }
        public decimal OpenCredit { get; set; }
    }

    /// <summary>
    /// The settlement already stored under the idempotency key.
    /// </summary>
    private sealed class ExistingRow
    {
        public long Id { get; set; }
        public long DebitId { get; set; }
        public long CreditId { get; set; }
        public decimal Amount { get; set; }
    }
}

public sealed record RefundCreditAllocationRequest(long CreditLedgerEntryId, decimal Amount);
public sealed record LedgerSettlementAllocationRequest(long DebitLedgerEntryId, long CreditLedgerEntryId, decimal Amount);

/// <summary>
/// Identifies one client payment request by its kind, its normalized request id, and a hash of what
/// it asked for.
/// </summary>
sealed record PaymentRequestReplay(string Kind,string RequestId,string Hash)
{
 /// <summary>
 /// The request id is normalized to at most 80 characters under the given error code. Hash is the
 /// hex SHA-256 of the JSON-serialized intent, so a retry with an identical intent matches, and any
 /// changed field produces a conflict.
 /// </summary>
 internal static PaymentRequestReplay Create(string kind,string requestId,object intent)=>new(kind,ClientRequestIdHelper.Normalize(requestId,80,"payment_client_request_id_required"),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(intent)))));
 internal async Task<T?> FindAsync<T>(NpgsqlConnection connection,NpgsqlTransaction transaction,string? legacyMovementKey=null)where T:class
 {
  // The lock on the kind and request id is taken before the lookup.
  await ClientRequestLock.AcquireTransactionAsync(connection,transaction,"payments:"+Kind,RequestId);
  // The record itself supplies @Kind and @RequestId.
  var found=await connection.QuerySingleOrDefaultAsync<Row>("SELECT request_hash AS Hash, result::text AS Result FROM payment_requests\nWHERE kind = @Kind AND client_request_id = @RequestId",this,transaction);
  // A stored request with a different hash is a conflict. A matching one replays its stored
  // result, and a result that deserializes to null is also treated as a conflict.
  if(found is not null){if(found.Hash!=Hash)throw new InvalidOperationException("payment_request_conflict");return JsonSerializer.Deserialize<T>(found.Result)??throw new InvalidOperationException("payment_request_conflict");}
  // Fail closed for clients retrying an operation created by a migration-backfilled movement/settlement key.
  if(legacyMovementKey is not null)
  {
   // Any kind not starting with "customer_" is checked against the supplier table.
   var table=Kind.StartsWith("customer_",StringComparison.Ordinal)?"customer_money_movements":"supplier_money_movements";
   // An existing movement with the legacy key means the operation was already done outside
   // payment_requests, so it is refused.
   if(await connection.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM "+table+" WHERE idempotency_key = @legacyMovementKey)",new{legacyMovementKey},transaction))throw new InvalidOperationException("payment_request_conflict");
  }
  else if(Kind.EndsWith("_settlement",StringComparison.Ordinal)){
   var side=Kind.StartsWith("customer_",StringComparison.Ordinal)?"customer":"supplier";
   var prefix=$"{side}:manual_settlement:{RequestId}:";
   // Backslash is escaped first, so the escapes added for % and _ are not doubled. For example,
   // request id "a_b" gives "customer:manual_settlement:a\_b:%", which matches only keys with that
   // literal prefix.
   var pattern=prefix.Replace("\\","\\\\",StringComparison.Ordinal).Replace("%","\\%",StringComparison.Ordinal).Replace("_","\\_",StringComparison.Ordinal)+"%";
   if(await connection.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM "+side+"_settlements WHERE idempotency_key LIKE @pattern)",new{pattern},transaction))throw new InvalidOperationException("payment_request_conflict");
  }
  // Null means no earlier request was found, so the caller may proceed and then record.
  return null;
 }
 /// <summary>
 /// Stores the hash and the serialized result as jsonb in the caller's transaction. A later
 /// FindAsync replays this stored result.
 /// </summary>
 internal Task RecordAsync<T>(NpgsqlConnection connection,NpgsqlTransaction transaction,T result,long? userId)=>connection.ExecuteAsync(
"INSERT INTO payment_requests(kind,client_request_id,request_hash,result,created_by_user_id)\nVALUES (@Kind,@RequestId,@Hash,CAST(@Result AS jsonb),@userId)",new{Kind,RequestId,Hash,Result=JsonSerializer.Serialize(result),userId},transaction);
 sealed class Row{public string Hash{get;set;}="";public string Result{get;set;}="";}
}
