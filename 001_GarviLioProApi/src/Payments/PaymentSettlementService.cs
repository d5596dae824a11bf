using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Shared;
using Npgsql;
namespace GarviLio.Pro.Api.Payments;

public sealed record RefundCreditAllocationRequest(long CreditLedgerEntryId, decimal Amount);
public sealed record LedgerSettlementAllocationRequest(long DebitLedgerEntryId, long CreditLedgerEntryId, decimal Amount);

sealed record PaymentRequestReplay(string Kind,string RequestId,string Hash)
{
 /// <summary>
 /// The hash covers the serialized intent, so a retry with the same id but different content yields
 /// a different hash and is rejected.
 /// </summary>
 internal static PaymentRequestReplay Create(string kind,string requestId,object intent)=>new(kind,ClientRequestIdHelper.Normalize(requestId,80,"payment_client_request_id_required"),Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(intent)))));
 internal async Task<T?> FindAsync<T>(NpgsqlConnection connection,NpgsqlTransaction transaction,string? legacyMovementKey=null)where T:class
 {
  // The per-request lock is taken before the lookup so two concurrent retries cannot both miss and
  // both execute.
  await ClientRequestLock.AcquireTransactionAsync(connection,transaction,"payments:"+Kind,RequestId);
  var found=await connection.QuerySingleOrDefaultAsync<Row>("SELECT request_hash AS Hash, result::text AS Result FROM payment_requests\nWHERE kind = @Kind AND client_request_id = @RequestId",this,transaction);
  // A stored result that deserializes to null is treated as a conflict rather than replayed.
  if(found is not null){if(found.Hash!=Hash)throw new InvalidOperationException("payment_request_conflict");return JsonSerializer.Deserialize<T>(found.Result)??throw new InvalidOperationException("payment_request_conflict");}
  // Fail closed for clients retrying an operation created by a migration-backfilled movement/settlement key.
  if(legacyMovementKey is not null)
  {
   var table=Kind.StartsWith("customer_",StringComparison.Ordinal)?"customer_money_movements":"supplier_money_movements";
   if(await connection.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM "+table+" WHERE idempotency_key = @legacyMovementKey)",new{legacyMovementKey},transaction))throw new InvalidOperationException("payment_request_conflict");
  }
  else if(Kind.EndsWith("_settlement",StringComparison.Ordinal)){
   var side=Kind.StartsWith("customer_",StringComparison.Ordinal)?"customer":"supplier";
   var prefix=$"{side}:manual_settlement:{RequestId}:";
   // Backslash is escaped first, then % and _, so the request id matches literally inside LIKE;
   // for example, an id containing _ matches only _, not any character.
   var pattern=prefix.Replace("\\","\\\\",StringComparison.Ordinal).Replace("%","\\%",StringComparison.Ordinal).Replace("_","\\_",StringComparison.Ordinal)+"%";
   if(await connection.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM "+side+"_settlements WHERE idempotency_key LIKE @pattern)",new{pattern},transaction))throw new InvalidOperationException("payment_request_conflict");
  }
  return null;
 }
 /// <summary>
 /// Must run in the same transaction as the payment so the outcome and its replay record commit
 /// together.
 /// </summary>
 internal Task RecordAsync<T>(NpgsqlConnection connection,NpgsqlTransaction transaction,T result,long? userId)=>connection.ExecuteAsync(
"INSERT INTO payment_requests(kind,client_request_id,request_hash,result,created_by_user_id)\nVALUES (@Kind,@RequestId,@Hash,CAST(@Result AS jsonb),@userId)",new{Kind,RequestId,Hash,Result=JsonSerializer.Serialize(result),userId},transaction);
 sealed class Row{public string Hash{get;set;}="";public string Result{get;set;}="";}
}
