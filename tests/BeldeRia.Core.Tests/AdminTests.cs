/*
 * Covers the admin rules in AuthService, PriceService, InventoryService and AuditService on a
 * fresh shop. VerifyApprover checks the password and the user's active state, then hands the role
 * to a rule the caller supplies, so the discount limit lives in that rule. Saves trim names and
 * store usernames in lower case. Role and user saves guard the system role and the last active
 * admin. Karat and category saves treat blank rows differently. The audit test reads back the rows
 * written by the login and a sale.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class AdminTests : TestDb
{
    static int RoleId(string name) => AuthService.GetRoles().Single(r => r.Name == name).Id;

    [Fact]
    public void Approval_RoleWithinLimitApproves_LowerRoleWrongPasswordStoppedUserDoNot()
    {
        SetUpShop();
        AuthService.SaveUser(new User { Username = "Sup", FullName = "سامي", RoleId = RoleId("مشرف"), IsActive = true }, "pass1");
        AuthService.SaveUser(new User { Username = "acc", FullName = "عادل", RoleId = RoleId("محاسب"), IsActive = true }, "pass2");
        // PosViewModel's rule for a 20% discount, over a seller's 10%
        var pct = 20m;
        // Passes when the role is the system role or allows at least the requested 20%.
        Func<Role, bool> rule = r => r.IsSystem || r.MaxDiscountPercent >= pct;

        // The padded, upper-case name is trimmed and matched without regard to case.
        Assert.Equal("سامي", AuthService.VerifyApprover(" SUP ", "pass1", rule)?.FullName);   // 25%
        Assert.Equal("المدير", AuthService.VerifyApprover("admin", "secret1", rule)?.FullName);
        Assert.Null(AuthService.VerifyApprover("acc", "pass2", rule));                        // 0%
        Assert.Null(AuthService.VerifyApprover("sup", "wrong", rule));
        var sup = AuthService.GetUsers().Single(u => u.Username == "sup");
        // Saved as inactive, so the next check refuses even the correct password.
        AuthService.SaveUser(new User { Id = sup.Id, Username = "sup", FullName = "سامي", RoleId = sup.RoleId, IsActive = false }, "");
        Assert.Null(AuthService.VerifyApprover("sup", "pass1", rule));
        // Approval checks credentials only; the logged-in session stays the admin's.
        Assert.Equal("المدير", Session.UserName);
    }

    [Fact]
    public void UsersAndRoles_SaveAndReadBack_RefusesRoleInUseSystemRoleAndLastAdmin()
    {
        SetUpShop();
        // The padded name is stored trimmed, and the rights are stored as a comma-joined list that
        // Has reads back.
        AuthService.SaveRole(new Role { Name = " صائغ ", MaxDiscountPercent = 5, Permissions = string.Join(',', Perm.PosSell, Perm.PosBuy) });
        var role = AuthService.GetRoles().Single(r => r.Name == "صائغ");
        Assert.Equal((5m, true, false), (role.MaxDiscountPercent, role.Has(Perm.PosBuy), role.Has(Perm.InvoicesVoid)));
        // The username is stored in lower case, as the lookup below shows.
        AuthService.SaveUser(new User { Username = "Ali", FullName = "علي", RoleId = role.Id, IsActive = true }, "pass1");
        Assert.Equal(role.Id, AuthService.GetUsers().Single(u => u.Username == "ali").RoleId);
        // A role still assigned to a user cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => AuthService.DeleteRole(role.Id));

        // The system role keeps its rights and limit (only the name changes) and cannot be deleted.
        var sys = AuthService.GetRoles().Single(r => r.IsSystem);
        AuthService.SaveRole(new Role { Id = sys.Id, Name = "المالك", MaxDiscountPercent = 0, Permissions = Perm.PosSell });
        // The new name is read back, while the limit stays 100 and the rights string stays empty.
        Assert.Equal(("المالك", 100m, ""), AuthService.GetRoles().Where(r => r.IsSystem).Select(r => (r.Name, r.MaxDiscountPercent, r.Permissions)).Single());
        Assert.Throws<InvalidOperationException>(() => AuthService.DeleteRole(sys.Id));

        // The last active admin can be neither stopped nor moved to another role.
        var admin = AuthService.GetUsers().Single(u => u.Username == "admin");
        // Builds a copy of the admin user in which only the role and the active flag vary.
        User Admin(int roleId, bool active) => new() { Id = admin.Id, Username = "admin", FullName = admin.FullName, RoleId = roleId, IsActive = active };
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(Admin(sys.Id, false), ""));
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(Admin(role.Id, true), ""));

        // With Ali made an admin, the first one can be stopped and the emptied role deleted.
        var ali = AuthService.GetUsers().Single(u => u.Username == "ali");
        // Moving this user into the system role gives the shop a second active admin, which lifts
        // both guards above.
        AuthService.SaveUser(new User { Id = ali.Id, Username = "ali", FullName = "علي", RoleId = sys.Id, IsActive = true }, "");
        AuthService.SaveUser(Admin(sys.Id, false), "");
        AuthService.DeleteRole(role.Id);
        Assert.DoesNotContain(AuthService.GetRoles(), r => r.Name == "صائغ");
        Assert.False(AuthService.GetUsers().Single(u => u.Username == "admin").IsActive);
    }

    [Fact]
    public void KaratsAndCategories_BlankRowsDropped_ListsReadBack()
    {
        SetUpShop();
        var karats = PriceService.GetKarats(activeOnly: false);
        karats.Single(k => k.Name == "14").IsActive = false;
        karats.Add(new Karat { Name = " 9 ", Purity = 375, IsActive = true, SortOrder = karats.Count + 1 });
        karats.Add(new Karat { Name = "", Purity = 750, IsActive = true, SortOrder = karats.Count + 1 });   // AddKarat left blank
        Assert.Throws<InvalidOperationException>(() => PriceService.SaveKarats(karats));                       // why the screen filters
        // Only the named rows are saved, so karat 9 is stored with its name trimmed.
        PriceService.SaveKarats(karats.Where(k => !string.IsNullOrWhiteSpace(k.Name)));

        var cats = InventoryService.GetCategories(activeOnly: false);
        cats.Add(new ProductCategory { Name = " أطقم ", IsActive = true, SortOrder = cats.Count + 1 });
        cats.Add(new ProductCategory { Name = " ", IsActive = true, SortOrder = cats.Count + 1 });
        // Unlike karats, the blank category is dropped without an error.
        InventoryService.SaveCategories(cats);

        // The order follows SortOrder: the new karat comes last, and the deactivated 14 is still
        // listed.
        Assert.Equal(new[] { "24", "22", "21", "18", "14", "9" }, PriceService.GetKarats(activeOnly: false).Select(k => k.Name));
        Assert.Equal((375, true), (Karat("9").Purity, Karat("9").IsActive));
        // The default call returns active karats only.
        Assert.DoesNotContain(PriceService.GetKarats(), k => k.Name == "14");
        var saved = InventoryService.GetCategories(activeOnly: false);
        // The saved names are the original categories plus the trimmed new one; the blank row is
        // gone.
        Assert.Equal(cats.Take(cats.Count - 2).Select(c => c.Name).Append("أطقم"), saved.Select(c => c.Name));
    }

    [Fact]
    public void AuditLog_PeriodAndSearch_FindLoginAndSale_NothingBeforeToday()
    {
        SetUpShop();   // the login writes a row
        var inv = SalesService.CreateInvoice(new InvoiceRequest
            { Lines = { new() { KaratId = Karat("21").Id, Input = new() { GrossWeight = 1, PricePerGram = 3000 } } }, PaidCash = 3000 });

        // The search text matches the admin's full name, which brings back both the login row and
        // the sale row.
        var rows = AuditService.Query(DateTime.Today, DateTime.Today, "المدير");
        Assert.Contains(rows, a => a.Action == "تسجيل دخول");
        Assert.Contains(rows, a => a.Action == "فاتورة بيع" && a.Details!.StartsWith(inv.Number));
        // Searching by the invoice number over a week finds exactly one row, the sale.
        Assert.Equal("فاتورة بيع", AuditService.Query(DateTime.Today.AddDays(-7), DateTime.Today, inv.Number).Single().Action);
        // Yesterday has no rows because the shop was set up today.
        Assert.Empty(AuditService.Query(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1), ""));
    }
}
