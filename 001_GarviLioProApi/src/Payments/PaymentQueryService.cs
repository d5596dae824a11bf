/*
 * Lists a customer's or supplier's ledger entries that still have an unsettled amount, either as a
 * short newest-first list or as a grid page. Both paths share one SQL query, built by Sql. Sql
 * chooses the ledger and settlement tables from the customer flag and binds the party as @PartyId.
 * ListAsync adds its own ordering and row cap to that query. The paged path instead hands the bare
 * query and the Definition grid settings to GridPageSql.
 */
using Dapper;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Api.Data;
namespace GarviLio.Pro.Api.Payments;
public sealed class PaymentQueryService
{
 Db db; public PaymentQueryService(Db db)=>this.db=db;
 public Task<IReadOnlyCollection<OpenLedgerEntry>> GetCustomerOpenEntriesAsync(long customerId,int? limit)=>ListAsync(true,customerId,limit);
 public Task<IReadOnlyCollection<OpenLedgerEntry>> GetSupplierOpenEntriesAsync(long supplierId,int? limit)=>ListAsync(false,supplierId,limit);
 async Task<IReadOnlyCollection<OpenLedgerEntry>> ListAsync(bool customer,long partyId,int? limit)
 {
  await using var connection=db.Open();
  // A null limit becomes 100, and any limit is clamped to 1..500, so 0 gives 1 row and 1000 gives
  // 500. LedgerEntryId breaks ties between entries that share a date.
  var rows=await connection.QueryAsync<OpenLedgerEntry>(Sql(customer)+"\nORDER BY EntryDate DESC, LedgerEntryId DESC LIMIT @Limit",new{PartyId=partyId,Limit=Math.Clamp(limit??100,1,500)});
  return rows.AsList();
 }
 public async Task<ReadPage<OpenLedgerEntry>> GetOpenEntriesPageAsync(bool customer,long partyId,GridReadQuery query,CancellationToken ct=default)
 {
  // No ORDER BY or LIMIT is added here. The bare query goes to GridPageSql together with
  // Definition.
  await using var connection=db.Open(); return await GridPageSql.ReadAsync<OpenLedgerEntry>(connection,Sql(customer),new{PartyId=partyId},query,Definition,ct);
 }
 static string Sql(bool customer)
 {
  // An entry counts as a debit when debit_amount > 0 and as a credit otherwise. Its settled total
  // is summed only from the matching column of the settlement table. GREATEST floors the open
  // amount at zero, and the final WHERE drops fully settled rows. For example, a debit of 100 with
  // settlements of 30 shows OpenAmount 70, while settlements of 40 and 60 remove it.
  var l=customer?"customer_ledger_entries":"supplier_ledger_entries"; var s=customer?"customer_settlements":"supplier_settlements"; var party=customer?"customer_id":"supplier_id";
  // Safety: every caller passes only fixed, internal table/relationship constants; user input is parameterized as @PartyId.
  return $@"WITH ledger AS (
    SELECT le.id AS LedgerEntryId,
           le.document_id AS DocumentId,
           le.entry_type AS EntryType,
           le.reference_number AS ReferenceNumber,
           le.entry_date::date AS EntryDate,
           CASE WHEN le.debit_amount > 0 THEN le.debit_amount ELSE le.credit_amount END AS OriginalAmount,
           CASE WHEN le.debit_amount > 0 THEN 'debit' ELSE 'credit' END AS Direction,
           COALESCE(
               CASE WHEN le.debit_amount > 0 THEN debit_settled.amount ELSE credit_settled.amount END,
               0
           ) AS SettledAmount
    FROM {l} le
    LEFT JOIN (
        SELECT debit_ledger_entry_id, SUM(amount) AS amount
        FROM {s}
        WHERE debit_ledger_entry_id IN (SELECT id FROM {l} WHERE {party} = @PartyId)
        GROUP BY debit_ledger_entry_id
    ) debit_settled ON debit_settled.debit_ledger_entry_id = le.id
    LEFT JOIN (
        SELECT credit_ledger_entry_id, SUM(amount) AS amount
        FROM {s}
        WHERE credit_ledger_entry_id IN (SELECT id FROM {l} WHERE {party} = @PartyId)
        GROUP BY credit_ledger_entry_id
    ) credit_settled ON credit_settled.credit_ledger_entry_id = le.id
    WHERE le.{party} = @PartyId
)
SELECT LedgerEntryId,
       DocumentId,
       EntryType,
       ReferenceNumber,
       EntryDate,
       OriginalAmount,
       SettledAmount,
       GREATEST(OriginalAmount - SettledAmount, 0) AS OpenAmount,
       Direction
FROM ledger
WHERE GREATEST(OriginalAmount - SettledAmount, 0) > 0";
 }
 /// <summary>
 /// Grid settings for the page read: key column LedgerEntryId, sorting on EntryDate then
 /// LedgerEntryId, and EntryDate passed in the trailing list.
 /// </summary>
 static readonly GridReadDefinition<OpenLedgerEntry>Definition=new("LedgerEntryId",[new GridSort("EntryDate",true),new GridSort("LedgerEntryId",true)],null,[nameof(OpenLedgerEntry.EntryDate)]);
}
