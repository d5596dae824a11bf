/*
 * Checks that the sales cart table and its two lookup indexes exist and that stored carts follow
 * lifecycle and per-owner limits. A missing table returns one message at once; otherwise each
 * failure adds one message.
 */
using Dapper;
using Npgsql;
public static class SalesCartChecks
{
    public static async Task<IReadOnlyCollection<string>> CheckAsync(NpgsqlConnection c)
    {
        if(!await c.ExecuteScalarAsync<bool>("SELECT to_regclass('public.sales_carts') IS NOT NULL"))return ["Migration 20261031_001_sales_carts.sql is required."];
        var p=new List<string>();
        if(await c.ExecuteScalarAsync<int>("""
SELECT count(*) FROM pg_index i JOIN pg_class c ON c.oid=i.indexrelid
WHERE c.relname IN ('ix_sales_carts_owner_open','ix_sales_orders_request_history') AND i.indisvalid AND i.indisready
""")!=2)
            p.Add("Sales cart owner/recovery lookup indexes are missing or invalid.");
        // Sums bad carts and over-limit owners into one number. A bad cart has a version below 1,
        // a document that does not match completed state, or an open post request whose Version
        // differs. An over-limit owner has more than 20 open carts. For example, one bad cart plus
        // one owner with 21 open carts gives 2.
        var bad=await c.ExecuteScalarAsync<long>("""
SELECT (SELECT count(*) FROM sales_carts WHERE version < 1
  OR (state='completed') <> (document_id IS NOT NULL)
  OR (state='open' AND post_request IS NOT NULL AND (post_request->>'Version')::bigint <> version))
 + (SELECT count(*) FROM (SELECT owner_user_id FROM sales_carts WHERE state='open' GROUP BY owner_user_id HAVING count(*)>20) q)
""");
        if(bad!=0)p.Add($"Invalid sales cart lifecycle or open-cart bound: {bad}");
        return p;
    }
}
