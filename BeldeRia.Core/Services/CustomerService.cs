/*
 * Manages customer records and each customer's running balance, where the balance is the credit
 * amount of active invoices minus the customer's recorded payments. Each method opens its own
 * context with Db.Create and disposes it on return, so the methods share no state and can be
 * called in any order. GetSummaries, GetBalance and GetStatement apply the same balance rule. Save
 * and AddPayment add an audit entry to the same context before saving.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

public static class CustomerService
{
    /// <summary>
    /// Fetches customers, optionally filtered by a trimmed substring of name, phone or national id.
    /// It then loads their active invoices and their payments in two queries and aggregates each
    /// customer in memory.
    /// </summary>
    public static List<CustomerSummary> GetSummaries(string? search)
    {
        using var db = Db.Create();
        var q = db.Customers.AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(c => c.Name.Contains(s) || (c.Phone != null && c.Phone.Contains(s)) || (c.NationalId != null && c.NationalId.Contains(s)));
        }

        // Takes at most the 3000 newest customers by Id. The ids list then limits the invoice and
        // payment queries to those customers.
        var customers = q.OrderByDescending(c => c.Id).Take(3000).ToList();
        var ids = customers.Select(c => c.Id).ToList();

        var invoices = db.Invoices.Where(i => i.CustomerId != null && ids.Contains(i.CustomerId.Value) && i.Status == InvoiceStatus.Active)
            .Select(i => new { i.CustomerId, i.SaleTotal, i.CreditAmount, i.CreatedAt })
            .ToList();

        var payments = db.CustomerPayments.Where(p => ids.Contains(p.CustomerId))
            .Select(p => new { p.CustomerId, p.Amount })
            .ToList();

        return customers.Select(c =>
        {
            var customerInvoices = invoices.Where(i => i.CustomerId == c.Id).ToList();
            var totalPurchases = customerInvoices.Sum(i => i.SaleTotal);
            // Example: active invoices with credit 500 and 200 and payments of 300 give a balance
            // of 400. A customer with no invoices gets a count of 0 and a null LastVisit.
            var balance = customerInvoices.Sum(i => i.CreditAmount) - payments.Where(p => p.CustomerId == c.Id).Sum(p => p.Amount);
            return new CustomerSummary
            {
                Customer = c,
                InvoicesCount = customerInvoices.Count,
                TotalPurchases = totalPurchases,
                Balance = balance,
                LastVisit = customerInvoices.Count > 0 ? customerInvoices.Max(i => i.CreatedAt) : null
            };
        }).ToList();
    }

    public static Customer? FindByPhone(string phone)
    {
        // Blank input returns null without opening a context. Otherwise the phone must match
        // exactly after trimming.
        if (string.IsNullOrWhiteSpace(phone)) return null;
        using var db = Db.Create();
        var p = phone.Trim();
        return db.Customers.FirstOrDefault(c => c.Phone == p);
    }

    public static decimal GetBalance(int customerId)
    {
        using var db = Db.Create();
        var credit = db.Invoices.Where(i => i.CustomerId == customerId && i.Status == InvoiceStatus.Active)
            .Select(i => i.CreditAmount).ToList().Sum();
        var paid = db.CustomerPayments.Where(p => p.CustomerId == customerId)
            .Select(p => p.Amount).ToList().Sum();
        // A positive result means the customer owes money. A negative result means payments exceed
        // credit.
        return credit - paid;
    }

    public static Customer Save(Customer input)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب اسم العميل"));
        using var db = Db.Create();
        var phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim();
        // The customer's own Id is excluded, so saving a customer without changing the phone
        // passes. A blank phone becomes null and skips the check.
        if (phone != null && db.Customers.Any(c => c.Phone == phone && c.Id != input.Id))
            throw new InvalidOperationException(L.T("رقم الهاتف مسجل لعميل آخر"));

        // Id 0 creates a new customer. Any other Id must exist, or First throws.
        var c = input.Id == 0 ? new Customer { CreatedAt = DateTime.Now } : db.Customers.First(x => x.Id == input.Id);
        if (input.Id == 0) db.Customers.Add(c);
        c.Name = input.Name.Trim();
        c.Phone = phone;
        c.NationalId = input.NationalId?.Trim();
        c.Address = input.Address?.Trim();
        c.Notes = input.Notes?.Trim();

        // بيانات ضريبية
        c.TaxId = string.IsNullOrWhiteSpace(input.TaxId) ? null : input.TaxId.Trim();
        c.AddrBuilding = input.AddrBuilding?.Trim();
        c.AddrDistrict = input.AddrDistrict?.Trim();
        c.AddrCity = input.AddrCity?.Trim();
        c.AddrPostal = input.AddrPostal?.Trim();

        // The audit entry is added to the same context, so the same SaveChanges call persists it
        // with the customer.
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة عميل") : L.T("تعديل عميل"), c.Name + " " + c.Phone, null);
        db.SaveChanges();
        return c;
    }

    public static void AddPayment(int customerId, decimal amount, PaymentMethod method, string? notes, int? accountId = null)
    {
        // Zero or negative amounts are rejected before any database work.
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var c = db.Customers.First(x => x.Id == customerId);
        var p = new CustomerPayment
        {
            CustomerId = customerId,
            Amount = amount,
            Method = method,
            Date = DateTime.Now,
            Notes = notes,
            UserName = Session.UserName,
            AccountId = AccountService.Pick(db, accountId, method)
        };
        db.CustomerPayments.Add(p);
        AuditService.Add(db, L.T("تحصيل من عميل"), $"{c.Name} — {amount:N2} — {Entities.Display.Of(method)}", null);
        // This save assigns p.Id, which Move needs as its reference. The second save persists the
        // account movement. Commit makes both durable together, and an exception before it rolls
        // both back when the transaction is disposed.
        db.SaveChanges();
        // An account movement is recorded only when Pick returned an account id.
        if (p.AccountId is int accId)
            AccountService.Move(db, accId, amount, "payment", "payment", p.Id, L.F("تحصيل من {0}", c.Name));
        db.SaveChanges();
        tx.Commit();
    }

    public static List<StatementRow> GetStatement(int customerId)
    {
        using var db = Db.Create();
        var rows = new List<(DateTime At, string Note, decimal Debit, decimal Credit)>();

        // Each active invoice adds a debit row equal to its credit amount. The paid total appears
        // only in the note text.
        foreach (var i in db.Invoices.Where(i => i.CustomerId == customerId && i.Status == InvoiceStatus.Active).ToList())
        {
            var paid = i.PaidCash + i.PaidCard + i.PaidTransfer + i.PaidTamara + i.PaidTabby;
            rows.Add((i.CreatedAt, L.F("فاتورة {0} {1} — الصافي {2:N2} — مدفوع {3:N2}", i.TypeName, i.Number, i.NetTotal, paid), i.CreditAmount, 0));
        }
        foreach (var p in db.CustomerPayments.Where(p => p.CustomerId == customerId).ToList())
            rows.Add((p.Date, L.F("تحصيل {0} {1}", Entities.Display.Of(p.Method), p.Notes), 0, p.Amount));

        decimal balance = 0;
        return rows.OrderBy(r => r.At).Select(r =>
        {
            // The running balance is updated in date order as ToList enumerates. Example: an
            // invoice debit of 1000 and then a payment of 400 give balances of 1000 and then 600.
            balance += r.Debit - r.Credit;
            return new StatementRow(r.At, r.Note, r.Debit, r.Credit, balance);
        }).ToList();
    }
}
