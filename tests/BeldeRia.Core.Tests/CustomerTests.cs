/*
 * Follows one customer through a credit sale, a voided sale and a payment, then checks cash, the
 * summary search and the running statement. The sale of 1000 with 400 paid leaves 600 owed, and
 * the 200 payment brings that to 400. The voided invoice adds nothing.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class CustomerTests : TestDb
{
    [Fact]
    public void CustomerBalance_Payment_Statement()
    {
        SetUpShop();
        var c = CustomerService.Save(new Customer { Name = " سعيد ", Phone = "0100" });
        // A second customer with the same phone is refused.
        Assert.Throws<InvalidOperationException>(() => CustomerService.Save(new Customer { Name = "آخر", Phone = "0100" }));
        // A credit sale of 1000 with 400 paid, and a voided one that counts for nothing.
        AppSettings.AllowCreditSales = true;
        InvoiceRequest Sale(decimal paid) => new() { CustomerId = c.Id, PaidCash = paid, Lines = { new() { KaratId = Karat("21").Id, Input = new() { GrossWeight = 1, PricePerGram = 1000 } } } };
        SalesService.CreateInvoice(Sale(400));
        SalesService.VoidInvoice(SalesService.CreateInvoice(Sale(0)).Id, "مرتجع", "المدير");

        CustomerService.AddPayment(c.Id, 200, PaymentMethod.Cash, "دفعة", null);
        Assert.Throws<InvalidOperationException>(() => CustomerService.AddPayment(c.Id, 0, PaymentMethod.Cash, null));

        // Cash holds the 400 paid at the sale plus the 200 payment.
        Assert.Equal(600, Bal(Cash));
        // The search text is matched against the phone.
        var s = Assert.Single(CustomerService.GetSummaries("010"));
        Assert.Equal(("سعيد", 1, 1000m, 400m), (s.Customer.Name, s.InvoicesCount, s.TotalPurchases, s.Balance));
        Assert.Equal(400, CustomerService.GetBalance(c.Id));
        Assert.Equal(new[] { 600m, 400m }, CustomerService.GetStatement(c.Id).Select(r => r.Balance));
    }
}
