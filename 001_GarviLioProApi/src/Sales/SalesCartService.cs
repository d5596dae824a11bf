/*
 * Keeps each user's sales drafts ("carts") in the sales_carts table and turns one into a posted
 * sales order or an issued proforma. Each row carries a version that every save, discard and
 * completion bumps, and writes only land while the caller's version still matches, so stale
 * clients get sales_cart_conflict. A cart moves from open to discarded or completed. Submission
 * first stores the full request in post_request, then calls SalesService or ProformaService, then
 * marks the cart completed with the resulting document id. Retries replay that stored request and
 * check for a document already created under its client request id.
 */
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Audit;
using GarviLio.Pro.Api.Data;
using GarviLio.Pro.Api.Proformas;
using GarviLio.Pro.Api.Shared;
using GarviLio.Pro.Core.Proformas;
using GarviLio.Pro.Core.Sales;
using Npgsql;

namespace GarviLio.Pro.Api.Sales;

public sealed class SalesCartService(Db db, SalesService sales, ProformaService proformas)
{
    /// <summary>
    /// Shared row query; every lookup is scoped to the owner, so another user's cart id reads as
    /// missing.
    /// </summary>
    const string Select = "SELECT id,version,payload::text AS Payload,post_request::text AS PostRequest,state,document_id AS DocumentId FROM sales_carts WHERE owner_user_id=@owner AND id=@id";
    /// <summary>
    /// Lists open carts oldest first; the 20-row limit equals the open-cart cap enforced in
    /// SaveAsync, and a cart with no CustomerName gets an empty label.
    /// </summary>
    public async Task<IReadOnlyList<SalesCartSummary>> ListAsync(long owner)
    { await using var c=db.Open(); return (await c.QueryAsync<SalesCartSummary>("SELECT id, version, coalesce(payload->>'CustomerName','') AS Label FROM sales_carts\nWHERE owner_user_id=@owner AND state='open' ORDER BY created_at,id LIMIT 20",new{owner})).AsList(); }
    /// <summary>
    /// Only open carts load here. Snapshot deserializes a fresh payload on each call, so zeroing
    /// PurchasePrice for callers without cost rights changes only the returned copy, not the stored
    /// row.
    /// </summary>
    public async Task<SalesCartSnapshot> GetAsync(long owner,Guid id,bool canViewCost=false)
    { await using var c=db.Open();var row=await Load(c,owner,id);var dto=Snapshot(row);if(!canViewCost)foreach(var line in dto.Payload.Lines)line.PurchasePrice=0m;return dto; }
    public async Task<SalesCartSnapshot> SaveAsync(long owner,Guid id,SalesCartSave request)
    {
        // Version 0 means create with a client-chosen id, so an empty Guid is rejected; json is
        // also what a repeated create is compared against.
        SalesCartPolicy.Validate(request);if(id==Guid.Empty)throw new InvalidOperationException("sales_cart_invalid"); var json=JsonSerializer.Serialize(request.Payload);
        await using var c=db.Open();await using var tx=await c.BeginTransactionAsync();
        if(request.Version==0)
        {
            // Taken inside the transaction before counting, so the 20-cart check and the insert
            // both run under the owner-keyed lock.
            await ClientRequestLock.AcquireTransactionAsync(c,tx,"sales_cart_owner",owner.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A repeated create with the same id succeeds only while the row is untouched (version
            // 1, open, no post_request) and holds the same draft; the stored jsonb is
            // re-serialized through SalesDraftDto so that storage formatting alone does not count
            // as a change.
            var existing=await c.QuerySingleOrDefaultAsync<Row>(Select+" FOR UPDATE",new{owner,id},tx);if(existing is not null){if(existing.Version!=1||existing.State!="open"||existing.PostRequest!=null||JsonSerializer.Serialize(JsonSerializer.Deserialize<SalesDraftDto>(existing.Payload))!=json)throw new InvalidOperationException("sales_cart_conflict");return Snapshot(existing);}
            // Example: with 20 open carts a 21st create throws sales_cart_limit; discarded and
            // completed carts are not counted.
            var open=await c.ExecuteScalarAsync<int>("SELECT count(*) FROM sales_carts WHERE owner_user_id=@owner AND state='open'",new{owner},tx);if(open>=20)throw new InvalidOperationException("sales_cart_limit");
            await c.ExecuteAsync("INSERT INTO sales_carts(id,owner_user_id,version,payload) VALUES(@id,@owner,1,CAST(@json AS jsonb))",new{id,owner,json},tx);
        }
        else { var rows=await c.ExecuteAsync("UPDATE sales_carts SET payload=CAST(@json AS jsonb),version=version+1,updated_at=now()\nWHERE id=@id AND owner_user_id=@owner AND version=@Version AND state='open' AND post_request IS NULL",new{id,owner,request.Version,json},tx);if(rows!=1)throw new InvalidOperationException("sales_cart_conflict"); }
        // Re-read inside the transaction so the snapshot carries the version this write produced,
        // e.g. 1 after a create or N+1 after updating version N.
        var row=await c.QuerySingleAsync<Row>(Select,new{owner,id},tx);await tx.CommitAsync();return Snapshot(row);
    }
    /// <summary>
    /// Discard needs the caller's current version and refuses a cart with a stored post_request,
    /// which marks a submission in progress.
    /// </summary>
    public async Task DiscardAsync(long owner,Guid id,long version){
        await using var c=db.Open();await using var tx=await c.BeginTransactionAsync();
        await ClientRequestLock.AcquireTransactionAsync(c,tx,"sales_cart_owner",owner.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var row=await c.QuerySingleOrDefaultAsync<Row>(Select+" FOR UPDATE",new{owner,id},tx);if(row is null||row.State!="open"||row.Version!=version||row.PostRequest!=null)throw new InvalidOperationException("sales_cart_conflict");
        // At least one open cart must remain: with a single open cart the discard throws
        // sales_cart_last_required.
        var count=await c.ExecuteScalarAsync<int>("SELECT count(*) FROM sales_carts WHERE owner_user_id=@owner AND state='open'",new{owner},tx);if(count<=1)throw new InvalidOperationException("sales_cart_last_required");
        // The update repeats the row checks as a guard; the payload is emptied but the row is
        // kept, now in state discarded.
        var rows=await c.ExecuteAsync("UPDATE sales_carts SET state='discarded',payload='{}'::jsonb,version=version+1,updated_at=now()\nWHERE owner_user_id=@owner AND id=@id AND version=@version AND state='open' AND post_request IS NULL",new{owner,id,version},tx);if(rows!=1)throw new InvalidOperationException("sales_cart_conflict");
        await new AuditService(db).WriteAsync(c,tx,new AuditWrite(owner,"sales.cart_discarded","sales_carts",id.ToString("N"),null,null,null,null));await tx.CommitAsync();
    }
    public async Task<SalesCartResult> SubmitAsync(long owner,Guid id,SalesCartSubmission request,bool canConvert)
    {
        // Exactly one of Sale or Proforma must be set, and the serialized request may not exceed
        // 524288 bytes (512 KiB).
        if(request.Sale is null==(request.Proforma is null)||JsonSerializer.SerializeToUtf8Bytes(request).Length>524288)throw new InvalidOperationException("sales_cart_invalid");
        await using var c=db.Open();
        // Taken on the connection rather than in a transaction, keyed by cart id, and released in
        // the finally block whatever the outcome.
        await ClientRequestLock.AcquireAsync(c,"sales_cart_post",id.ToString("N"));
        try
        {
            // Loaded without the open filter so a retry after completion returns the already
            // created document instead of a conflict; otherwise the cart must be open at the
            // client's version.
            var row=await Load(c,owner,id,false);if(row.State=="completed")return await Result(c,row.DocumentId!.Value);if(row.State!="open"||row.Version!=request.Version)throw new InvalidOperationException("sales_cart_conflict");
            // A stored post_request is the immutable replay contract.
            if(row.PostRequest!=null) request=JsonSerializer.Deserialize<SalesCartSubmission>(row.PostRequest)!;
            // Checked after the replay swap, so the permission applies to the request that will
            // actually be posted.
            if((request.Sale?.ProformaSourceDocumentId).HasValue&&!canConvert)throw new InvalidOperationException("forbidden");
            // Looks up a document already recorded under the request's client request id.
            var prior=await FindPosting(c,request);
            if(prior is not null&&prior.Owner!=owner)throw new InvalidOperationException("forbidden");
            // When the cart also holds a stored request, the earlier attempt already produced this
            // document, so the cart is simply completed with it.
            if(prior is not null&&row.PostRequest!=null){await Complete(c,owner,id,prior.DocumentId);return await Result(c,prior.DocumentId);}
            // A cancelled document under the same client request id stops the submit with a
            // conflict.
            if(prior?.Status=="cancelled")throw new InvalidOperationException("sales_cart_conflict");
            // Persist the complete operation before the side-effecting sales service starts. Returning or retrying while Post is running must resume this exact saga rather than synthesize another op ID or a new request fingerprint.
            if(row.PostRequest==null){var rows=await c.ExecuteAsync("UPDATE sales_carts SET post_request=CAST(@json AS jsonb),updated_at=now()\nWHERE id=@id AND owner_user_id=@owner AND version=@Version AND state='open' AND post_request IS NULL",new{id,owner,request.Version,json=JsonSerializer.Serialize(request)});if(rows!=1)throw new InvalidOperationException("sales_cart_conflict");}
            long documentId;
            try
            {
                // Harmless extra client-owned properties cannot override the person recorded by this session.
                if(request.Sale is not null)documentId=(await sales.CreateAndPostAsync(JsonSerializer.Deserialize<SalesOrderCreateRequest>(JsonSerializer.Serialize(request.Sale))!,owner)).DocumentId;
                else documentId=(await proformas.IssueAsync(request.Proforma!,owner)).DocumentId;
            }
            catch(InvalidOperationException)
            {
                // Look once more before treating it as a retryable caller error.
                var committed=await FindPosting(c,request);if(committed?.Owner==owner){await Complete(c,owner,id,committed.DocumentId);return await Result(c,committed.DocumentId);}
                // Anything else clears post_request so the caller can change and resubmit; the
                // version is not bumped. A match owned by another user also ends here.
                await c.ExecuteAsync("UPDATE sales_carts SET post_request=NULL WHERE id=@id AND owner_user_id=@owner AND state='open'",new{id,owner});throw;
            }
            await Complete(c,owner,id,documentId);return await Result(c,documentId);
        }
        finally{await ClientRequestLock.ReleaseAsync(c,"sales_cart_post",id.ToString("N"));}
    }
    /// <summary>
    /// Does not recheck the version: any open cart of this owner is closed, its payload and
    /// post_request cleared, and the audit entry written in the same transaction.
    /// </summary>
    async Task Complete(NpgsqlConnection c,long owner,Guid id,long documentId)
    {
        await using var tx=await c.BeginTransactionAsync();
        var rows=await c.ExecuteAsync("UPDATE sales_carts SET state='completed',document_id=@documentId,version=version+1,updated_at=now(),payload='{}'::jsonb,post_request=NULL\nWHERE id=@id AND owner_user_id=@owner AND state='open'",new{id,owner,documentId},tx);if(rows!=1)throw new InvalidOperationException("sales_cart_conflict");
        await new AuditService(db).WriteAsync(c,tx,new AuditWrite(owner,"sales.cart_completed","sales_carts",id.ToString("N"),new{documentId},null,null,null));
        await tx.CommitAsync();
    }
    /// <summary>
    /// Throws sales_cart_conflict for a missing row, another owner's id, or, when openOnly is true,
    /// a cart that is no longer open.
    /// </summary>
    static async Task<Row> Load(NpgsqlConnection c,long owner,Guid id,bool openOnly=true)=>await c.QuerySingleOrDefaultAsync<Row>(Select,new{owner,id})is{} row&&(!openOnly||row.State=="open")?row:throw new InvalidOperationException("sales_cart_conflict");
    /// <summary>
    /// post_request is null for carts not being submitted, which gives a null submission in the
    /// snapshot.
    /// </summary>
    static SalesCartSnapshot Snapshot(Row row)=>new(row.Id,row.Version,JsonSerializer.Deserialize<SalesDraftDto>(row.Payload)!,row.PostRequest is null?null:JsonSerializer.Deserialize<SalesCartSubmission>(row.PostRequest)!);
    static Task<SalesCartResult>Result(NpgsqlConnection c,long documentId)=>c.QuerySingleAsync<SalesCartResult>("SELECT id AS DocumentId,official_number AS OfficialNumber,status AS Status FROM documents WHERE id=@documentId",new{documentId});
    static async Task<Posting?> FindPosting(NpgsqlConnection c,SalesCartSubmission request)
    {
        // table is one of two fixed names chosen by which part is present, never caller text;
        // LIMIT 2 is enough to detect a duplicated client request id.
        var table=request.Sale is null?"sales_proformas":"sales_orders";var key=ClientRequestIdHelper.Normalize(request.Sale?.ClientRequestId??request.Proforma!.ClientRequestId,100,"invalid_client_request_id")!;var matches=(await c.QueryAsync<Posting>("SELECT d.id AS DocumentId,d.created_by_user_id AS Owner,d.status AS Status FROM "+table+" s JOIN documents d ON d.id=s.document_id WHERE s.client_request_id=@key ORDER BY d.id LIMIT 2",new{key})).AsList();
        // Two matches throw a conflict; none gives null, meaning nothing was posted under that id
        // yet.
        if(matches.Count>1)throw new InvalidOperationException("sales_cart_conflict");return matches.SingleOrDefault();
    }
    /// <summary>
    /// PostRequest is set only while a submission is pending; DocumentId is set on completion.
    /// </summary>
    sealed record Row(Guid Id,long Version,string Payload,string? PostRequest,string State,long? DocumentId);
    /// <summary>
    /// Owner is nullable; a null creator never equals the session user, so SubmitAsync treats it as
    /// another user's document.
    /// </summary>
    sealed record Posting(long DocumentId,long? Owner,string Status);
}
