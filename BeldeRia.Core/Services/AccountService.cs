using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;

namespace BeldeRia.Core.Services;

/// <summary>
/// حسابات الخزنة (نقدي، بنك، محفظة، تقسيط) وحركاتها. رصيد الحساب = الرصيد الافتتاحي + مجموع حركاته.
/// </summary>
public static class AccountService
{
    private static void Guard()
    {
        if (!Session.Can(Perm.AccountsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية إدارة الحسابات"));
    }

    public static List<Account> GetActive()
    {
        using var db = Db.Create();
        return db.Accounts.Where(a => a.IsActive).OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList();
    }

    /// <summary>The account type that takes a payment method.</summary>
    static AccountType TypeFor(PaymentMethod m) => m switch
    {
        PaymentMethod.Card => AccountType.Bank,
        PaymentMethod.Transfer => AccountType.Wallet,
        PaymentMethod.Tamara or PaymentMethod.Tabby => AccountType.Installment,
        _ => AccountType.Cash,
    };

    /// <summary>The first active account of the method's type, or null when the shop has none.</summary>
    public static int? Default(PaymentMethod method)
    {
        using var db = Db.Create();
        return Default(db, method);
    }

    static int? Default(DahabDbContext db, PaymentMethod method)
    {
        var type = TypeFor(method);
        return db.Accounts.Where(a => a.IsActive && a.Type == type)
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Id).Select(a => (int?)a.Id).FirstOrDefault();
    }

    /// <summary>The chosen account when it exists, else the method's default.</summary>
    public static int? Pick(DahabDbContext db, int? accountId, PaymentMethod method) =>
        accountId is int id && db.Accounts.Any(a => a.Id == id) ? id : Default(db, method);

    /// <summary>Balance of every account: opening balance plus its saved moves.</summary>
    public static Dictionary<int, decimal> Balances(DahabDbContext db)
    {
        // SQLite stores decimals as text, so the sums are taken in memory.
        var moves = db.AccountMoves.Select(m => new { m.AccountId, m.Amount }).ToList()
            .GroupBy(m => m.AccountId).ToDictionary(g => g.Key, g => g.Sum(m => m.Amount));
        return db.Accounts.Select(a => new { a.Id, a.OpeningBalance }).ToList()
            .ToDictionary(a => a.Id, a => a.OpeningBalance + moves.GetValueOrDefault(a.Id));
    }

    public static Dictionary<int, decimal> Balances()
    {
        using var db = Db.Create();
        return Balances(db);
    }

    /// <summary>Stages a move (positive in, negative out); the caller saves.</summary>
    public static AccountMove Move(DahabDbContext db, int accountId, decimal amount, string kind,
        string? refType, int? refId, string? notes, DateTime? occurredAt = null)
    {
        var m = new AccountMove
        {
            AccountId = accountId, Amount = Math.Round(amount, 2), Kind = kind, RefType = refType, RefId = refId,
            Notes = notes, CreatedAt = occurredAt ?? DateTime.Now, UserName = Session.UserName,
        };
        db.AccountMoves.Add(m);
        return m;
    }

    /// <summary>Stages a void move against each saved move of the document, keeping its RefType
    /// and RefId.</summary>
    public static void Reverse(DahabDbContext db, string refType, int refId, string? notes)
    {
        foreach (var m in db.AccountMoves.Where(m => m.RefType == refType && m.RefId == refId && m.Kind != "void").ToList())
            Move(db, m.AccountId, -m.Amount, "void", refType, refId, notes);
    }

    public static string KindName(string kind) => kind switch
    {
        "sale" => L.T("بيع"),
        "purchase" => L.T("شراء"),
        "void" => L.T("إلغاء"),
        "payment" => L.T("تحصيل من عميل"),
        "expense" => L.T("مصروف"),
        "deposit_fee" => L.T("أجرة أمانة"),
        "pawn_in" => L.T("سداد رهن"),
        "pawn_out" => L.T("صرف رهن"),
        "adjust" => L.T("تسوية"),
        "supplier" => L.T("مورد"),
        "deposit" => L.T("إيداع"),
        "withdraw" => L.T("سحب"),
        "transfer_in" => L.T("تحويل وارد"),
        "transfer_out" => L.T("تحويل صادر"),
        _ => kind,
    };

    /// <summary>Stages the invoice's money: each paid method into its account, in for a sale and
    /// out for a purchase (SalesService stores a purchase's payout as negative Paid* amounts).</summary>
    public static void PostInvoice(DahabDbContext db, Invoice invoice,
        int? cash, int? card, int? transfer, int? tamara, int? tabby)
    {
        var kind = invoice.Type == InvoiceType.Purchase ? "purchase" : "sale";
        foreach (var (amount, accountId, method) in new[]
        {
            (invoice.PaidCash, cash, PaymentMethod.Cash), (invoice.PaidCard, card, PaymentMethod.Card),
            (invoice.PaidTransfer, transfer, PaymentMethod.Transfer), (invoice.PaidTamara, tamara, PaymentMethod.Tamara),
            (invoice.PaidTabby, tabby, PaymentMethod.Tabby),
        })
        {
            if (amount == 0 || Pick(db, accountId, method) is not int id) continue;
            Move(db, id, amount, kind, "invoice", invoice.Id, invoice.Number, invoice.CreatedAt);
        }
    }

    /// <summary>A deposit into, or a withdrawal from, an account.</summary>
    public static void CashMove(int accountId, bool withdraw, decimal amount, string? notes)
    {
        Guard();
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        using var db = Db.Create();
        var acc = db.Accounts.First(a => a.Id == accountId);
        Move(db, acc.Id, withdraw ? -amount : amount, withdraw ? "withdraw" : "deposit", null, null, notes);
        AuditService.Add(db, withdraw ? L.T("سحب من حساب") : L.T("إيداع في حساب"), L.F("{0} — {1:N2}", acc.Name, amount));
        db.SaveChanges();
    }

    /// <summary>Adds or edits an account and returns it.</summary>
    public static Account Save(Account input)
    {
        Guard();
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب اسم الحساب"));
        using var db = Db.Create();
        var acc = input.Id == 0 ? new Account { CreatedAt = DateTime.Now } : db.Accounts.First(a => a.Id == input.Id);
        if (input.Id == 0) db.Accounts.Add(acc);
        acc.Name = input.Name.Trim();
        acc.Type = input.Type;
        acc.Number = string.IsNullOrWhiteSpace(input.Number) ? null : input.Number.Trim();
        acc.OpeningBalance = input.OpeningBalance;
        acc.IsActive = input.IsActive;
        acc.SortOrder = input.SortOrder;
        acc.Notes = input.Notes;
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة حساب") : L.T("تعديل حساب"), acc.Name);
        db.SaveChanges();
        return acc;
    }

    /// <summary>Moves money between two accounts as a pair of moves sharing a TransferId.</summary>
    public static void Transfer(int fromId, int toId, decimal amount, string? notes)
    {
        Guard();
        if (fromId == toId) throw new InvalidOperationException(L.T("اختار حسابين مختلفين"));
        if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var from = db.Accounts.First(a => a.Id == fromId);
        var to = db.Accounts.First(a => a.Id == toId);
        var bal = Balances(db).GetValueOrDefault(fromId);
        if (!AppSettings.GetBool("AccAllowNegative", false) && bal - amount < 0)
            throw new InvalidOperationException(L.F("رصيد «{0}» مش كفاية ({1:N2})", from.Name, bal));
        var outMove = Move(db, fromId, -amount, "transfer_out", null, null, L.F("إلى {0}", to.Name) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim()));
        db.SaveChanges();
        outMove.TransferId = outMove.Id;
        Move(db, toId, amount, "transfer_in", null, null, L.F("من {0}", from.Name) + (string.IsNullOrWhiteSpace(notes) ? "" : " — " + notes.Trim())).TransferId = outMove.Id;
        AuditService.Add(db, L.T("تحويل بين الحسابات"), L.F("{0} ← {1} — {2:N2}", to.Name, from.Name, amount));
        db.SaveChanges();
        tx.Commit();
    }
}
