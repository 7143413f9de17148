using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class CustomerTests : TestDb
{
    [Fact]
    public void M1_CustomerBalance_Payment_Statement()
    {
        SetUpShop();
        var c = CustomerService.Save(new Customer { Name = " سعيد ", Phone = "0100" });
        Assert.Throws<InvalidOperationException>(() => CustomerService.Save(new Customer { Name = "آخر", Phone = "0100" }));
        // SalesService is outside this build: a credit sale and a voided one stand in as rows.
        using (var db = Db.Create())
        {
            db.Invoices.Add(new Invoice { Number = "S-1", Type = InvoiceType.Sale, CreatedAt = DateTime.Now.AddHours(-1), CustomerId = c.Id, SaleTotal = 1000, NetTotal = 1000, PaidCash = 400, CreditAmount = 600 });
            db.Invoices.Add(new Invoice { Number = "S-2", Type = InvoiceType.Sale, Status = InvoiceStatus.Voided, CreatedAt = DateTime.Now, CustomerId = c.Id, SaleTotal = 500, CreditAmount = 500 });
            db.SaveChanges();
        }

        CustomerService.AddPayment(c.Id, 200, PaymentMethod.Cash, "دفعة", null);
        Assert.Throws<InvalidOperationException>(() => CustomerService.AddPayment(c.Id, 0, PaymentMethod.Cash, null));

        Assert.Equal(200, Bal(Cash));
        var s = Assert.Single(CustomerService.GetSummaries("010"));
        Assert.Equal(("سعيد", 1, 1000m, 400m), (s.Customer.Name, s.InvoicesCount, s.TotalPurchases, s.Balance));
        Assert.Equal(400, CustomerService.GetBalance(c.Id));
        Assert.Equal(new[] { 600m, 400m }, CustomerService.GetStatement(c.Id).Select(r => r.Balance));
    }
}
