/*
 * Tests users, roles, passwords and the audit log in one class, and customers and suppliers in the
 * other, all against the shared API host and database. PartiesTests holds the sign-in and clerk
 * helpers that both classes use. The helpers and some facts write straight to the database through
 * ScalarAsync to create roles, seed ledger rows or reset code sequences. Every user name is
 * distinct (clerk1, clerk2, clerk3, vendeur) because the database is shared between facts.
 * Refusals are checked through local helpers that return the client exception's code.
 */
using System.Net;
using GarviLio.Pro.Core.Audit;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Customers;
using GarviLio.Pro.Core.Lists;
using GarviLio.Pro.Core.Runtime;
using GarviLio.Pro.Core.Suppliers;
using GarviLio.Pro.Core.Users;

namespace GarviLio.Pro.Tests;

public class UsersAuditTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    [Fact]
    public async Task Admin_creates_a_user_sets_its_role_and_password_and_the_audit_lists_its_login()
    {
        var admin = await PartiesTests.SignInAsync(api, "admin", "admin123");
        var users = new UsersApiClient(api.BaseUrl, admin);
        // clerk1 gets exactly these two permissions through the shared clerk role.
        var clerk = await PartiesTests.CreateClerkAsync(api, users, "clerk1", "customers.view", "audit.view");
        // The permissions are read back in alphabetical order, although they were passed the other
        // way round.
        Assert.Equal(["audit.view", "customers.view"], await users.GetRolePermissionsAsync("clerk"));

        await users.ChangePasswordAsync(clerk, "secret2");
        // After the change, the old password no longer signs in; the login returns null.
        Assert.Null(await new AuthApiClient(api.BaseUrl).LoginAsync("clerk1", "secret1", default));
        var session = (await new AuthApiClient(api.BaseUrl).LoginAsync("clerk1", "secret2", default))!;
        Assert.Equal(["audit.view", "customers.view"], session.User.Permissions.Order());
        Assert.Equal("clerk", (await users.GetUsersAsync()).Single(u => u.Id == clerk).RoleId);

        // The audit page is filtered to auth.login_success for this user. The failed sign-in with
        // the old password doesn't count, so only the sign-in with secret2 is listed.
        var logins = await new AuditApiClient(api.BaseUrl, admin).ListPageAsync(null, null, "auth.login_success", null, null,
            new GridReadQuery { Filters = [new GridFilter("UserId", "equals", clerk.ToString())] });
        Assert.Equal(clerk, Assert.Single(logins.Items).UserId);
    }

    [Fact]
    public async Task A_user_of_the_seeded_user_role_is_refused_a_route_until_an_admin_grants_its_permission()
    {
        var users = new UsersApiClient(api.BaseUrl, await PartiesTests.SignInAsync(api, "admin", "admin123"));
        // The seeded "user" role exists and is not a system role.
        Assert.Contains(await users.GetRolesAsync(), r => r.Id == "user" && !r.IsSystemRole);
        await users.CreateUserAsync(new("vendeur", "Vendeur", "", "user", "secret1"));
        var own = new UsersApiClient(api.BaseUrl, await PartiesTests.SignInAsync(api, "vendeur", "secret1"));
        // With no permissions, the users grid answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiReadException>(() => own.GetGridPageAsync(new GridReadQuery()))).StatusCode);

        await users.UpdateRolePermissionsAsync("user", ["dashboard.view", "users.view"]);
        // A fresh token is taken after the grant before the grid is read again.
        own = new UsersApiClient(api.BaseUrl, await PartiesTests.SignInAsync(api, "vendeur", "secret1"));
        Assert.Contains((await own.GetGridPageAsync(new GridReadQuery())).Items, u => u.Username == "vendeur" && u.RoleId == "user");
    }

    [Fact]
    public async Task User_errors_answer_with_their_codes()
    {
        var users = new UsersApiClient(api.BaseUrl, await PartiesTests.SignInAsync(api, "admin", "admin123"));
        async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<UsersApiException>(call)).Code;

        // The names are duplicate, weak ("12345", five characters, where "secret1" passes) and
        // unknown-role.
        Assert.Equal("duplicate_user", await Code(() => users.CreateUserAsync(new("admin", "", "", "admin", "secret1"))));
        Assert.Equal("weak_password", await Code(() => users.CreateUserAsync(new("short", "", "", "admin", "12345"))));
        Assert.Equal("invalid_role", await Code(() => users.CreateUserAsync(new("norole", "", "", "nobody", "secret1"))));
        Assert.Equal("user_not_found", await Code(() => users.ChangeRoleAsync(999_999, "admin")));
        Assert.Equal("user_not_found", await Code(() => users.ChangePasswordAsync(999_999, "secret1")));
        // The admin role's permissions can't be changed, not even to an empty set.
        Assert.Equal("admin_permissions_cannot_change", await Code(() => users.UpdateRolePermissionsAsync("admin", [])));

        // Without users.* a read answers empty and a write Forbidden; the own password may change.
        var clerk = await PartiesTests.CreateClerkAsync(api, users, "clerk2", "customers.view");
        var own = new UsersApiClient(api.BaseUrl, await PartiesTests.SignInAsync(api, "clerk2", "secret1"));
        // The empty list comes from a read without users.* rights, not from a missing user.
        Assert.Empty(await own.GetUsersAsync());
        Assert.Equal("Forbidden", await Code(() => own.CreateUserAsync(new("other", "", "", "clerk", "secret1"))));
        // The clerk changes its own password although it has no users.* permission.
        await own.ChangePasswordAsync(clerk, "secret3");
    }
}

public class PartiesTests(ApiHostFixture api) : IClassFixture<ApiHostFixture>
{
    [Fact]
    public async Task Customer_is_created_updated_searched_paged_and_its_situation_runs_the_ledger()
    {
        var customers = new CustomersApiClient(api.BaseUrl, await SignInAsync(api, "admin", "admin123"));
        // The name is trimmed, and the code is generated with a "CUS-" prefix.
        var created = (await customers.CreateAsync(new(" Alpha Phones ", "0550", null, "Oran", null, null, null, true)))!;
        Assert.Equal("Alpha Phones", created.Name);
        Assert.StartsWith("CUS-", created.Code);
        // Updating keeps the generated code, and an empty email is stored as null.
        var updated = (await customers.UpdateAsync(created.Id, new("Alpha Mobile", "0550", "", "Oran", "RC1", null, null, true, Fax: "041")))!;
        Assert.Equal(("Alpha Mobile", created.Code, (string?)null, "041"), (updated.Name, updated.Code, updated.Email, updated.Fax));
        // The last argument is false, so Beta drops out of the search below that passes false,
        // while the paged search that passes true includes such entries.
        await customers.CreateAsync(new("Beta", "", null, null, null, null, null, false));
        // A charge of 100 and a payment of 40 leave a balance of 60.
        await LedgerAsync("customer", created.Id);

        // The search is case-insensitive: "mobile" finds "Alpha Mobile".
        Assert.Equal(60m, Assert.Single(await customers.SearchAsync("mobile", false)).Balance);
        Assert.Empty(await customers.SearchAsync("beta", false));
        var page = await customers.SearchPageAsync("", true, new GridReadQuery { Filters = [new GridFilter("Name", "startsWith", "alpha")] });
        Assert.Equal(created.Id, Assert.Single(page.Items).Id);

        var situation = (await customers.GetSituationAsync(created.Id))!;
        // The situation shows balance 60 and debit 100 over 2 entries, with running balances of
        // 100 then 60.
        Assert.Equal((60m, 100m, 2), (situation.CurrentBalance, situation.TotalDebit, situation.EntryCount));
        Assert.Equal([100m, 60m], situation.Items.Select(x => x.RunningBalance));
        var payments = await customers.GetSituationPageAsync(created.Id, new GridReadQuery { Filters = [new GridFilter("EntryType", "equals", "payment")] });
        // Filtering to payments keeps the running balance of 60 from the full ledger instead of
        // starting again at the payment.
        Assert.Equal(60m, Assert.Single(payments.Items).RunningBalance);
    }

    [Fact]
    public async Task Supplier_is_created_updated_searched_paged_and_its_situation_runs_the_ledger()
    {
        var suppliers = new SuppliersApiClient(api.BaseUrl, await SignInAsync(api, "admin", "admin123"));
        var created = await suppliers.CreateAsync(new(" Smart Distrib ", "021", "", "", "Alger", "EURL", "", "", "", "", true));
        // An empty fax comes back as null, while the legal form is kept.
        Assert.Equal(("Smart Distrib", (string?)null, "EURL"), (created.Name, created.Fax, created.LegalForm));
        Assert.StartsWith("SUP-", created.Code);
        var updated = await suppliers.UpdateAsync(created.Id, new("Smart Import", "021", "", "", "Alger", "SARL", "", "RC9", "", "", true, "AI9"));
        Assert.Equal(("Smart Import", created.Code, "SARL", "AI9"), (updated.Name, updated.Code, updated.LegalForm, updated.Ai));
        // Access Phone is inactive. Its plain search finds nothing, and the "phone" page, which
        // passes true, lists only it, with IsActive false.
        await suppliers.CreateAsync(new("Access Phone", "", "", "", "", "", "", "", "", "", false));
        await LedgerAsync("supplier", created.Id);

        Assert.Equal(60m, Assert.Single(await suppliers.SearchAsync("import")).Balance);
        Assert.Empty(await suppliers.SearchAsync("access"));
        var page = await suppliers.SearchPageAsync("", true, new GridReadQuery { Filters = [new GridFilter("Name", "contains", "phone")] });
        Assert.False(Assert.Single(page.Items).IsActive);

        var situation = await suppliers.GetSituationAsync(created.Id);
        Assert.Equal((60m, 100m, 2), (situation.CurrentBalance, situation.TotalDebit, situation.EntryCount));
        Assert.Equal([100m, 60m], situation.Items.Select(x => x.RunningBalance));
        var payments = await suppliers.GetSituationPageAsync(created.Id, new GridReadQuery { Filters = [new GridFilter("EntryType", "equals", "payment")] });
        Assert.Equal(60m, Assert.Single(payments.Items).RunningBalance);
        Assert.Equal(2, (await suppliers.GetLedgerAsync(created.Id)).Count);
    }

    [Fact]
    public async Task Party_errors_answer_with_their_codes()
    {
        var admin = await SignInAsync(api, "admin", "admin123");
        var customers = new CustomersApiClient(api.BaseUrl, admin);
        var suppliers = new SuppliersApiClient(api.BaseUrl, admin);
        async Task<string> CustomerCode(Func<Task> call) => (await Assert.ThrowsAsync<CustomersApiException>(call)).Code;
        async Task<string> SupplierCode(Func<Task> call) => (await Assert.ThrowsAsync<SuppliersApiException>(call)).Code;
        CustomerSaveRequest customer = new("Gamma", "", null, null, null, null, null, true);
        SupplierSaveRequest supplier = new("Delta", "", "", "", "", "", "", "", "", "", true);

        // The next generated code is set back onto an existing one.
        var code = (await customers.CreateAsync(customer))!.Code;
        // The digits after the four-character prefix are parsed. setval with false makes the next
        // value that same number again, so the next create generates an existing code.
        await api.ScalarAsync<long>($"SELECT setval('customer_code_seq', {int.Parse(code[4..])}, false)");
        Assert.Equal("duplicate_customer", await CustomerCode(() => customers.CreateAsync(customer)));
        code = (await suppliers.CreateAsync(supplier)).Code;
        await api.ScalarAsync<long>($"SELECT setval('supplier_code_seq', {int.Parse(code[4..])}, false)");
        Assert.Equal("duplicate_supplier", await SupplierCode(() => suppliers.CreateAsync(supplier)));

        // A name of only whitespace counts as missing.
        Assert.Equal("customer_name_required", await CustomerCode(() => customers.CreateAsync(customer with { Name = " " })));
        Assert.Equal("supplier_name_required", await SupplierCode(() => suppliers.CreateAsync(supplier with { Name = " " })));
        Assert.Equal("customer_not_found", await CustomerCode(() => customers.GetDetailAsync(999_999)));
        Assert.Equal("customer_not_found", await CustomerCode(() => customers.UpdateAsync(999_999, customer)));
        Assert.Equal("customer_not_found", await CustomerCode(() => customers.GetSituationAsync(999_999)));
        Assert.Equal("supplier_not_found", await SupplierCode(() => suppliers.GetDetailAsync(999_999)));
        Assert.Equal("supplier_not_found", await SupplierCode(() => suppliers.UpdateAsync(999_999, supplier)));
        Assert.Equal("supplier_not_found", await SupplierCode(() => suppliers.GetSituationAsync(999_999)));

        // customers.view alone: reads pass, writes and suppliers are forbidden.
        await CreateClerkAsync(api, new UsersApiClient(api.BaseUrl, admin), "clerk3", "customers.view");
        var token = await SignInAsync(api, "clerk3", "secret1");
        customers = new CustomersApiClient(api.BaseUrl, token);
        suppliers = new SuppliersApiClient(api.BaseUrl, token);
        // clerk3 reads customers successfully; the list isn't empty because of the customers
        // created earlier.
        Assert.NotEmpty((await customers.SearchPageAsync("", false, new GridReadQuery())).Items);
        Assert.Equal("Forbidden", await CustomerCode(() => customers.CreateAsync(customer)));
        Assert.Equal("Forbidden", await SupplierCode(() => suppliers.SearchPageAsync("", false, new GridReadQuery())));
        Assert.Equal("Forbidden", await SupplierCode(() => suppliers.SearchAsync("")));
    }

    /// <summary>
    /// Returns only the access token. The '!' assumes the login succeeds, so wrong credentials end
    /// in a NullReferenceException.
    /// </summary>
    internal static async Task<string> SignInAsync(ApiHostFixture api, string username, string password)
        => (await new AuthApiClient(api.BaseUrl).LoginAsync(username, password, default))!.AccessToken;

    /// <summary>A "clerk" role with these permissions, and a user created as admin then moved to it.</summary>
    internal static async Task<long> CreateClerkAsync(ApiHostFixture api, UsersApiClient users, string username, params string[] permissions)
    {
        // Creates the clerk role on the first call; later calls hit the conflict and leave the row
        // as it is.
        await api.ScalarAsync<string>("INSERT INTO roles (id, name) VALUES ('clerk', 'Clerk') ON CONFLICT DO NOTHING RETURNING id");
        // Sets the permissions of the one shared clerk role, which every user made by this helper
        // holds.
        await users.UpdateRolePermissionsAsync("clerk", permissions);
        await users.CreateUserAsync(new(username, "", "", "admin", "secret1"));
        // The new user's id is found by username in the full user list.
        var id = (await users.GetUsersAsync()).Single(u => u.Username == username).Id;
        await users.ChangeRoleAsync(id, "clerk");
        return id;
    }

    /// <summary>A charge of 100, then a payment of 40 on the same day.</summary>
    private Task<long> LedgerAsync(string party, long id) => api.ScalarAsync<long>(
        $"INSERT INTO {party}_ledger_entries ({party}_id, entry_type, debit_amount, credit_amount) VALUES ({id}, 'legacy', 100, 0), ({id}, 'payment', 0, 40) RETURNING id");
}
