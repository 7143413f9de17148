/*
 * Keeps a general ledger for a gold shop. A fixed default chart of accounts is seeded into the
 * database. Manual journal entries are checked for balance before saving, and the data feeds a
 * chart tree with rolled-up balances, an account ledger and a trial balance. GenerateAuto reads
 * invoices, customer payments, expenses, money moves, supplier moves and stock movements for a
 * date range. It collects signed amounts per day through its local S helper, then replaces that
 * range's auto entries with one balanced entry per day keyed by date. Most reads and writes call
 * EnsureChart first so the code constants resolve, and every mutating method calls Guard before
 * touching data.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>
/// المحاسبة المالية — دليل حسابات لنشاط تجارة الذهب، وقيود يومية يدوية، وقيود آلية بتتولِّد من
/// الفواتير والتحصيلات والمصروفات والحركات المالية وحركات الموردين والمخزون — قيد واحد لكل يوم
/// بـ AutoKey، وإعادة التوليد بتمسح القيد الآلي القديم لنفس اليوم وتعمله من جديد.
/// </summary>
public static class AccountingService
{
    /// <summary>
    /// These codes are the posting targets of GenerateAuto, which resolves each one to its database
    /// id at run time and throws if it is absent, so they must match codes listed in DefaultChart.
    /// </summary>
    public const string Cash = "1101", Bank = "1102", Wallet = "1103";
    public const string Inventory = "1201", Receivables = "1301";
    public const string PawnLoans = "1302", Installments = "1303", PawnIncome = "4203";
    public const string Suppliers = "2101", Vat = "2201";
    public const string Capital = "3101", Owner = "3201";
    public const string Sales = "4101", Repair = "4201";
    public const string Cogs = "5101", Expenses = "5201", CashDiff = "5301", StockDiff = "5302";

    // حسابات اتضافت للدليل بعد التشغيل الأول — دليل موجود من قبل بيتضاف عليه اللي ناقص منها
    private static readonly string[] AddedCodes = [PawnLoans, Installments, PawnIncome];

    /// <summary>الربط المحاسبي مفعّل ولا لأ (إعداد على الجهاز).</summary>
    public static bool Enabled
    {
        get => AppSettings.GetBool("AccountingEnabled", false);
        // Stored as the text of the bool, "True" or "False".
        set => AppSettings.Set("AccountingEnabled", value.ToString());
    }

    private static void Guard()
    {
        // Every mutating method (SaveAccount, DeleteAccount, SaveEntry, DeleteEntry, GenerateAuto)
        // calls this first, so a refused user gets an InvalidOperationException before anything is
        // read or written.
        if (!Session.Can(Perm.AccountingManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية المحاسبة"));
    }

    // ---------------- الدليل ----------------

    // كود, اسم, نوع, أب — الحسابات الأساسية اللي النظام شغال بيها (الإعدادات ربطتها بالأكواد)
    private static IEnumerable<(string Code, string Name, GlType Type, string? Parent)> DefaultChart() =>
    [
        ("1", L.T("الأصول"), GlType.Asset, null), ("11", L.T("النقدية وما في حكمها"), GlType.Asset, "1"),
        (Cash, L.T("الخزنة النقدية"), GlType.Asset, "11"), (Bank, L.T("البنوك"), GlType.Asset, "11"),
        (Wallet, L.T("المحافظ الإلكترونية"), GlType.Asset, "11"),
        ("12", L.T("المخزون"), GlType.Asset, "1"), (Inventory, L.T("مخزون الذهب والمشغولات"), GlType.Asset, "12"),
        ("13", L.T("المدينون"), GlType.Asset, "1"), (Receivables, L.T("العملاء"), GlType.Asset, "13"),
        (PawnLoans, L.T("مبالغ الرهن عند العملاء"), GlType.Asset, "13"),
        (Installments, L.T("مستحقات شركات التقسيط (تمارا/تابي)"), GlType.Asset, "13"),
        ("14", L.T("الأصول الثابتة"), GlType.Asset, "1"), ("1401", L.T("الأثاث والتجهيزات"), GlType.Asset, "14"),
        ("1402", L.T("الخزائن والموازين والمعدات"), GlType.Asset, "14"),
        ("2", L.T("الخصوم"), GlType.Liability, null), ("21", L.T("الدائنون"), GlType.Liability, "2"),
        (Suppliers, L.T("الموردون والورش"), GlType.Liability, "21"),
        ("22", L.T("الضرائب المستحقة"), GlType.Liability, "2"), (Vat, L.T("ضريبة القيمة المضافة"), GlType.Liability, "22"),
        ("23", L.T("مستحقات أخرى"), GlType.Liability, "2"), ("2301", L.T("مصروفات مستحقة"), GlType.Liability, "23"),
        ("2302", L.T("قروض"), GlType.Liability, "23"),
        ("3", L.T("حقوق الملكية"), GlType.Equity, null), ("31", L.T("رأس المال"), GlType.Equity, "3"),
        (Capital, L.T("رأس المال"), GlType.Equity, "31"),
        ("32", L.T("جاري المالك"), GlType.Equity, "3"), (Owner, L.T("جاري المالك (إيداعات ومسحوبات)"), GlType.Equity, "32"),
        ("33", L.T("الأرباح المحتجزة"), GlType.Equity, "3"), ("3301", L.T("أرباح مرحّلة"), GlType.Equity, "33"),
        ("4", L.T("الإيرادات"), GlType.Revenue, null), ("41", L.T("إيرادات المبيعات"), GlType.Revenue, "4"),
        (Sales, L.T("مبيعات الذهب والمشغولات"), GlType.Revenue, "41"), ("42", L.T("إيرادات أخرى"), GlType.Revenue, "4"),
        (Repair, L.T("أجرة التصليح"), GlType.Revenue, "42"), ("4202", L.T("إيرادات متنوعة"), GlType.Revenue, "42"),
        (PawnIncome, L.T("أرباح ورسوم الرهن"), GlType.Revenue, "42"),
        ("5", L.T("المصروفات"), GlType.Expense, null), ("51", L.T("تكلفة المبيعات"), GlType.Expense, "5"),
        (Cogs, L.T("تكلفة الذهب والمشغولات المباعة"), GlType.Expense, "51"),
        ("52", L.T("المصروفات التشغيلية"), GlType.Expense, "5"), (Expenses, L.T("مصروفات عمومية وإدارية"), GlType.Expense, "52"),
        ("5202", L.T("المرتبات والأجور"), GlType.Expense, "52"), ("5203", L.T("الإيجار"), GlType.Expense, "52"),
        ("5204", L.T("الكهرباء والمياه"), GlType.Expense, "52"),
        ("53", L.T("الفروق"), GlType.Expense, "5"), (CashDiff, L.T("عجز وزيادة الخزنة"), GlType.Expense, "53"),
        (StockDiff, L.T("فروق جرد الذهب"), GlType.Expense, "53"),
    ];

    /// <summary>
    /// Two modes: an empty table gets the whole default chart, while a non-empty one only gets the
    /// AddedCodes accounts it lacks; other default accounts a user removed or renamed are never
    /// restored.
    /// </summary>
    public static void EnsureChart(DahabDbContext db)
    {
        // Any row at all counts as an existing chart.
        if (db.GlAccounts.Any())
        {
            // دليل موجود من نسخة أقدم: بنضيف الحسابات الجديدة الناقصة تحت أبوها ونسيب القديم زي ما هو
            var have = db.GlAccounts.ToDictionary(a => a.Code, a => a.Id);
            foreach (var c in DefaultChart().Where(c => AddedCodes.Contains(c.Code) && !have.ContainsKey(c.Code)))
            {
                // An added account whose parent code is not in the table is silently skipped
                // rather than created as a root.
                if (c.Parent is null || !have.TryGetValue(c.Parent, out var pid)) continue;
                var acc = new GlAccount { Code = c.Code, Name = c.Name, Type = c.Type, ParentId = pid, IsSystem = true };
                // Saving per account assigns acc.Id at once and records it in have, so a later
                // added account can find it as a parent.
                db.GlAccounts.Add(acc); db.SaveChanges(); have[c.Code] = acc.Id;
            }
            return;
        }
        var ids = new Dictionary<string, int>();
        foreach (var (code, name, type, parent) in DefaultChart())
        {
            // ids[parent] only works because DefaultChart lists every parent before its children;
            // reordering so a child comes first throws KeyNotFoundException.
            var acc = new GlAccount { Code = code, Name = name, Type = type, ParentId = parent is null ? null : ids[parent], IsSystem = true };
            db.GlAccounts.Add(acc); db.SaveChanges(); ids[code] = acc.Id;
        }
    }

    public static List<GlRow> Chart(bool activeOnly = false)
    {
        using var db = Db.Create();
        EnsureChart(db);
        var all = db.GlAccounts.AsNoTracking().ToList();
        // Net per account is debit minus credit, so credit-normal accounts such as suppliers, VAT
        // and sales show negative numbers.
        var sums = db.JournalLines.AsNoTracking()
            .Select(l => new { l.GlAccountId, l.Debit, l.Credit })
            .ToList()
            .GroupBy(l => l.GlAccountId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit) - g.Sum(x => x.Credit));
        var children = all.Where(a => a.ParentId != null).GroupBy(a => a.ParentId!.Value).ToDictionary(g => g.Key, g => g.OrderBy(a => a.Code).ToList());
        // A group's balance is its own lines plus all descendants, recursively; e.g. 1101 at 500
        // and 1102 at 200 make group 11 show 700, and root 1 adds 12, 13 and 14 on top.
        decimal Net(GlAccount a) => sums.GetValueOrDefault(a.Id) + (children.TryGetValue(a.Id, out var ch) ? ch.Sum(Net) : 0);
        var rows = new List<GlRow>();
        void Walk(GlAccount a, int level)
        {
            // Skipping an inactive account also hides its whole subtree, yet the parent's Net
            // still includes the hidden balances because Net ignores IsActive.
            if (activeOnly && !a.IsActive) return;
            rows.Add(new(a, level, children.ContainsKey(a.Id), Net(a)));
            if (children.TryGetValue(a.Id, out var ch)) foreach (var c in ch) Walk(c, level + 1);
        }
        // Roots are accounts with no parent or whose parent id is not among the loaded accounts,
        // so an orphaned account still appears at level 0; ordering is by code string.
        foreach (var a in all.Where(a => a.ParentId is null || all.All(p => p.Id != a.ParentId)).OrderBy(a => a.Code)) Walk(a, 0);
        return rows;
    }

    /// <summary>حسابات فرعية نشطة (مش حسابات مجموعة) — اللي ينفع يتعمل عليها قيد.</summary>
    public static List<GlAccount> PostingAccounts()
    {
        using var db = Db.Create();
        EnsureChart(db);
        // A posting account is one no other account names as parent; PostingIds uses the same
        // rule, so this list matches what Validate accepts.
        var parents = db.GlAccounts.Where(a => a.ParentId != null).Select(a => a.ParentId!.Value).Distinct().ToList();
        return db.GlAccounts.AsNoTracking().Where(a => a.IsActive && !parents.Contains(a.Id)).OrderBy(a => a.Code).ToList();
    }

    public static GlAccount SaveAccount(GlAccount input)
    {
        Guard();
        // Trimming before the uniqueness check makes " 1101" collide with "1101".
        var code = input.Code.Trim();
        if (code.Length == 0 || string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب كود الحساب واسمه"));
        using var db = Db.Create();
        // Excluding the account's own id lets an update keep its current code.
        if (db.GlAccounts.Any(a => a.Code == code && a.Id != input.Id)) throw new InvalidOperationException(L.T("الكود مستخدم لحساب تاني"));
        // Id 0 creates a new account; a positive id that does not exist makes First throw.
        var acc = input.Id > 0 ? db.GlAccounts.First(x => x.Id == input.Id) : new GlAccount();
        // System accounts are looked up by code in GenerateAuto, so only their name and other
        // fields may change.
        if (acc.IsSystem && acc.Code != code) throw new InvalidOperationException(L.T("كود حساب أساسي في الدليل — مينفعش يتغير (تقدر تغير الاسم)"));
        GlAccount? parent = null;
        if (input.ParentId is { } pid)
        {
            if (pid == acc.Id) throw new InvalidOperationException(L.T("الحساب مينفعش يبقى تحت نفسه"));
            parent = db.GlAccounts.First(x => x.Id == pid);
            // A parent that already carries journal lines cannot gain children, because it would
            // stop being a posting account while its lines stay on it.
            if (db.JournalLines.Any(l => l.GlAccountId == pid)) throw new InvalidOperationException(L.F("«{0}» عليه قيود — مينفعش يتحط تحته حسابات", parent.Name));
            // Walks up the ancestors of the chosen parent; if any of them has this account as its
            // parent the move would make a cycle. Example: moving 11 under 1101 finds 1101's
            // parent is 11 and throws.
            for (var p = parent; p?.ParentId != null; p = db.GlAccounts.First(x => x.Id == p.ParentId))
                if (p.ParentId == acc.Id) throw new InvalidOperationException(L.T("الحساب مينفعش يبقى تحت نفسه"));
        }
        // A child always takes its parent's type; input.Type is only used for root accounts, and
        // no ParentId makes the account a root.
        acc.Code = code; acc.Name = input.Name.Trim(); acc.Type = parent?.Type ?? input.Type; acc.ParentId = parent?.Id;
        acc.IsActive = input.IsActive; acc.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        if (acc.Id == 0) db.GlAccounts.Add(acc);
        // The audit record is written through the same context before the single SaveChanges.
        AuditService.Add(db, input.Id > 0 ? L.T("تعديل حساب في الدليل") : L.T("إضافة حساب للدليل"), acc.Code + " — " + acc.Name);
        db.SaveChanges();
        return acc;
    }

    public static void DeleteAccount(int id)
    {
        Guard();
        using var db = Db.Create();
        var acc = db.GlAccounts.First(x => x.Id == id);
        // Checks run in this order: system accounts, accounts with children, then accounts with
        // lines; the last two leave deactivation as the way out.
        if (acc.IsSystem) throw new InvalidOperationException(L.T("حساب أساسي في الدليل — تقدر توقفه بس"));
        if (db.GlAccounts.Any(x => x.ParentId == id)) throw new InvalidOperationException(L.T("الحساب تحته حسابات تانية"));
        if (db.JournalLines.Any(l => l.GlAccountId == id)) throw new InvalidOperationException(L.T("الحساب عليه قيود — أوقفه بدل الحذف"));
        db.GlAccounts.Remove(acc);
        AuditService.Add(db, L.T("حذف حساب من الدليل"), acc.Code + " — " + acc.Name);
        db.SaveChanges();
    }

    // ---------------- القيود ----------------

    /// <summary>شرط التوازن البديهي: لكل سطر مدين أو دائن مش الاتنين، والمجموع متساوي.</summary>
    private static void Validate(DahabDbContext db, List<JournalLineInput> lines)
    {
        if (lines.Count < 2) throw new InvalidOperationException(L.T("القيد لازم يكون فيه سطرين على الأقل"));
        // (Debit > 0) == (Credit > 0) rejects a line with both sides zero or both positive; 100/0
        // passes, while 0/0 and 50/50 fail, as does any negative side.
        if (lines.Any(l => l.Debit < 0 || l.Credit < 0 || (l.Debit > 0) == (l.Credit > 0)))
            throw new InvalidOperationException(L.T("كل سطر يا مدين يا دائن (مبلغ واحد أكبر من صفر)"));
        // Sums are taken over amounts rounded to 2 places, the same values SaveEntry stores;
        // decimal Math.Round rounds midpoints to even, so 10.005 becomes 10.00.
        var debit = lines.Sum(l => Math.Round(l.Debit, 2));
        var credit = lines.Sum(l => Math.Round(l.Credit, 2));
        if (debit != credit) throw new InvalidOperationException(L.F("القيد مش متوازن: المدين {0:N2} والدائن {1:N2}", debit, credit));
        // Account checks come last: every line must hit an active account that is not a parent of
        // another.
        var leaf = PostingIds(db);
        foreach (var l in lines) if (!leaf.Contains(l.GlAccountId)) throw new InvalidOperationException(L.T("اختار حساب فرعي نشط (مش حساب مجموعة)"));
    }

    private static HashSet<int> PostingIds(DahabDbContext db)
    {
        var parents = db.GlAccounts.Where(a => a.ParentId != null).Select(a => a.ParentId!.Value).Distinct().ToList();
        return db.GlAccounts.Where(a => a.IsActive && !parents.Contains(a.Id)).Select(a => a.Id).ToHashSet();
    }

    public static JournalEntry SaveEntry(int id, DateTime date, string description, List<JournalLineInput> lines)
    {
        Guard();
        if (string.IsNullOrWhiteSpace(description)) throw new InvalidOperationException(L.T("اكتب بيان القيد"));
        // Rows with no account or with both sides zero are dropped before Validate, so blank rows
        // from a form do not count toward the two-line minimum.
        lines = lines.Where(l => l.GlAccountId > 0 && (l.Debit != 0 || l.Credit != 0)).ToList();
        using var db = Db.Create();
        EnsureChart(db);
        Validate(db, lines);
        // The transaction spans reading the highest number and saving, so the new number is max +
        // 1 with the first entry getting 1.
        using var tx = db.Database.BeginTransaction();
        var e = id > 0
            ? db.JournalEntries.Include(x => x.Lines).First(x => x.Id == id)
            : new JournalEntry { Number = (db.JournalEntries.Max(x => (int?)x.Number) ?? 0) + 1, CreatedAt = DateTime.Now, UserName = Session.UserName };
        // Auto entries can only be replaced by GenerateAuto for their day, or deleted.
        if (e.Source == "auto") throw new InvalidOperationException(L.T("القيد الآلي بيتعدل بالتوليد من جديد — أو امسحه"));
        e.Date = date.Date; e.Description = description.Trim();
        // On edit the old lines are removed and the whole set is rebuilt from the input.
        db.JournalLines.RemoveRange(e.Lines);
        e.Lines = lines.Select(l => new JournalLine { GlAccountId = l.GlAccountId, Debit = Math.Round(l.Debit, 2), Credit = Math.Round(l.Credit, 2), Memo = string.IsNullOrWhiteSpace(l.Memo) ? null : l.Memo.Trim() }).ToList();
        if (e.Id == 0) db.JournalEntries.Add(e);
        // The audited total sums the debits as given, before rounding.
        AuditService.Add(db, id > 0 ? L.T("تعديل قيد") : L.T("قيد يومية جديد"), L.F("#{0} — {1} — {2:N2}", e.Number, e.Description, lines.Sum(l => l.Debit)));
        db.SaveChanges();
        tx.Commit();
        return e;
    }

    public static void DeleteEntry(int id)
    {
        Guard();
        using var db = Db.Create();
        // No Source check here, so auto entries can be deleted too; regenerating that day
        // recreates them.
        var e = db.JournalEntries.Include(x => x.Lines).First(x => x.Id == id);
        db.JournalEntries.Remove(e);
        AuditService.Add(db, L.T("حذف قيد"), L.F("#{0} — {1}", e.Number, e.Description));
        db.SaveChanges();
    }

    public static List<JournalEntry> Entries(DateTime from, DateTime to, string? search)
    {
        using var db = Db.Create();
        // The end is the day after to, so the range is inclusive of both dates; from and to on the
        // same day return that day's entries.
        var end = to.Date.AddDays(1);
        IQueryable<JournalEntry> q = db.JournalEntries.AsNoTracking().Include(e => e.Lines).ThenInclude(l => l.GlAccount)
            .Where(e => e.Date >= from.Date && e.Date < end);
        // Search is a substring match on the description only; results are newest first and capped
        // at 1000 entries.
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(e => e.Description.Contains(search.Trim()));
        return q.OrderByDescending(e => e.Date).ThenByDescending(e => e.Number).Take(1000).ToList();
    }

    /// <summary>
    /// Repeats passes over the list, each adding children of ids already in the set, until a pass
    /// adds nothing. Example: starting at root 1, pass one adds 11 to 14, pass two adds their
    /// leaves, and pass three ends the loop.
    /// </summary>
    private static HashSet<int> Subtree(List<GlAccount> all, int id)
    {
        var set = new HashSet<int> { id };
        bool changed;
        do
        {
            changed = false;
            foreach (var a in all.Where(a => a.ParentId is { } p && set.Contains(p) && !set.Contains(a.Id))) { set.Add(a.Id); changed = true; }
        } while (changed);
        return set;
    }

    public static (decimal Opening, List<LedgerRow> Rows) Ledger(int accountId, DateTime from, DateTime to)
    {
        using var db = Db.Create();
        // Including the whole subtree lets a group account show the combined ledger of all its
        // descendants.
        var ids = Subtree(db.GlAccounts.AsNoTracking().ToList(), accountId);
        var all = db.JournalLines.AsNoTracking().Include(l => l.Entry).Where(l => ids.Contains(l.GlAccountId)).ToList();
        var start = from.Date; var end = to.Date.AddDays(1);
        // The opening balance is the net of every subtree line dated before from, with debit
        // positive.
        var opening = all.Where(l => l.Entry.Date < start).Sum(l => l.Debit - l.Credit);
        var bal = opening;
        // The running balance is updated inside Select, so the date, number, then line id ordering
        // before it fixes the order in which bal accumulates.
        var rows = all.Where(l => l.Entry.Date >= start && l.Entry.Date < end)
            .OrderBy(l => l.Entry.Date).ThenBy(l => l.Entry.Number).ThenBy(l => l.Id)
            .Select(l => { bal += l.Debit - l.Credit; return new LedgerRow(l.Entry.Date, l.Entry.Number, l.EntryId, string.IsNullOrEmpty(l.Memo) ? l.Entry.Description : l.Entry.Description + " — " + l.Memo, l.Debit, l.Credit, bal); }).ToList();
        return (opening, rows);
    }

    /// <summary>ميزان المراجعة — رصيد أول المدة وحركة الفترة ورصيد آخر المدة لكل حساب عليه قيود.</summary>
    public static List<TrialRow> TrialBalance(DateTime from, DateTime to)
    {
        using var db = Db.Create();
        EnsureChart(db);
        var start = from.Date; var end = to.Date.AddDays(1);
        // Lines after the period are excluded, while all earlier lines feed the opening balance.
        var all = db.JournalLines.AsNoTracking().Include(l => l.Entry).Where(l => l.Entry.Date < end).ToList();
        var accs = db.GlAccounts.AsNoTracking().OrderBy(a => a.Code).ToList();
        var rows = new List<TrialRow>();
        foreach (var a in accs)
        {
            var lines = all.Where(l => l.GlAccountId == a.Id).ToList();
            // Only accounts with their own lines get a row; group accounts are not summed from
            // their children here.
            if (lines.Count == 0) continue;
            var open = lines.Where(l => l.Entry.Date < start).Sum(l => l.Debit - l.Credit);
            var cur = lines.Where(l => l.Entry.Date >= start).ToList();
            var debit = cur.Sum(l => l.Debit); var credit = cur.Sum(l => l.Credit);
            var net = open + debit - credit;
            // Each signed balance is split into debit and credit columns. Example: opening 100,
            // period debit 50, credit 200 gives net -50, so closing debit 0 and closing credit 50.
            rows.Add(new(a.Code, a.Name, a.TypeName, Math.Max(open, 0), Math.Max(-open, 0), debit, credit, Math.Max(net, 0), Math.Max(-net, 0)));
        }
        return rows;
    }

    // ---------------- توليد التشغيل الآلي ----------------

    /// <summary>المقابل: الخزنة والبنك والمحفظة من البنك المختار ولا بطريقة الدفع الافتراضية.</summary>
    internal static string TypeAccount(AccountType t) => t switch { AccountType.Bank => Bank, AccountType.Wallet => Wallet, AccountType.Installment => Installments, _ => Cash };
    /// <summary>
    /// Card goes to bank, transfer to wallet, Tamara and Tabby to installment receivables, and any
    /// other method to the cash box.
    /// </summary>
    internal static string MethodAccount(PaymentMethod m) => m switch { PaymentMethod.Card => Bank, PaymentMethod.Transfer => Wallet, PaymentMethod.Tamara or PaymentMethod.Tabby => Installments, _ => Cash };

    /// <summary>
    /// يولِّد القيود الآلية لفترة، يوم بيوم، كل يوم بقيد واحد متوازن ومحدد بـ AutoKey. القيود
    /// الآلية القديمة لنفس الأيام بتتمسح وتتولِّد من جديد، والقيود اليدوية ما بتتلمسش.
    /// </summary>
    public static int GenerateAuto(DateTime from, DateTime to)
    {
        Guard();
        using var db = Db.Create();
        EnsureChart(db);
        // Code maps a chart code to its id and throws when generation needs a code missing from
        // the chart; it is only evaluated while building lines, after old entries are removed
        // inside the transaction.
        var codes = db.GlAccounts.AsNoTracking().ToDictionary(a => a.Code, a => a.Id);
        int Code(string c) => codes.TryGetValue(c, out var id) ? id : throw new InvalidOperationException(L.F("الحساب {0} مش موجود في الدليل — التوليد الآلي محتاجه", c));
        var start = from.Date; var end = to.Date.AddDays(1);
        var accTypes = db.Accounts.AsNoTracking().ToDictionary(a => a.Id, a => a.Type);
        // A linked money account's type wins over the payment method. Example: an expense paid
        // from a Bank-type account posts to 1102 even if its Method is Cash; a null or unknown
        // account id falls back to the method.
        string MoneyAcc(int? accountId, PaymentMethod m) => accountId is { } aid && accTypes.TryGetValue(aid, out var t) ? TypeAccount(t) : MethodAccount(m);
        // Sorted by date so generated entries are numbered in day order.
        var days = new SortedDictionary<DateTime, List<(string Acc, decimal Debit, decimal Credit, string Memo)>>();
        // Sign convention: a positive amount is a debit and a negative one a credit of its
        // absolute value, rounded to 2 places; zero amounts add nothing. Example: S(d, Sales, -95,
        // …) credits Sales 95.
        void S(DateTime at, string code, decimal amount, string memo)
        {
            amount = Math.Round(amount, 2); if (amount == 0) return;
            if (!days.TryGetValue(at.Date, out var l)) days[at.Date] = l = [];
            l.Add(amount > 0 ? (code, amount, 0m, memo) : (code, 0m, -amount, memo));
        }

        // Only active invoices are posted, on the day they were created.
        var invs = db.Invoices.AsNoTracking().Include(i => i.Lines).Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active).ToList();
        var invIds = invs.Select(i => i.Id).ToList();
        // حركات الفلوس المربوطة بفواتير البيع والشراء، متجمعة حسب الفاتورة
        var movByInv = db.AccountMoves.AsNoTracking()
            .Where(m => m.RefType == "invoice" && m.RefId != null && invIds.Contains(m.RefId.Value) && (m.Kind == "sale" || m.Kind == "purchase"))
            .ToList().GroupBy(m => m.RefId!.Value).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var i in invs)
        {
            if (i.SaleTotal != 0)
            {
                // Example: SaleTotal 1150 with TaxTotal 150 gives Dr Receivables 1150, Cr Sales
                // 1000, Cr VAT 150.
                S(i.CreatedAt, Receivables, i.SaleTotal, L.T("مبيعات اليوم")); S(i.CreatedAt, Sales, -(i.SaleTotal - i.TaxTotal), L.T("مبيعات اليوم")); S(i.CreatedAt, Vat, -i.TaxTotal, L.T("ضريبة المبيعات"));
                // Cost of sale is gold plus making cost of the Sell lines only, moved from
                // inventory to cost of sales.
                var cost = i.Lines.Where(l => l.Direction == LineDirection.Sell).Sum(l => l.GoldCost + l.MakingCost);
                S(i.CreatedAt, Cogs, cost, L.T("تكلفة المباع")); S(i.CreatedAt, Inventory, -cost, L.T("تكلفة المباع"));
            }
            if (i.PurchaseTotal != 0)
            {
                // Gold bought from customers debits inventory and credits the customer balance.
                S(i.CreatedAt, Inventory, i.PurchaseTotal, L.T("شراء ذهب من العملاء")); S(i.CreatedAt, Receivables, -i.PurchaseTotal, L.T("شراء ذهب من العملاء"));
            }
            // تحصيل ودفع الفاتورة — من الحركات المالية لو متسجلة، غير كده من أعمدة الدفع في الفاتورة
            if (movByInv.TryGetValue(i.Id, out var movs))
            {
                // Linked money moves replace the payment columns, and continue keeps the same
                // payment from also being counted from those columns. A negative Amount flips both
                // sides through S; a move with no known account falls back to cash.
                foreach (var m in movs) { S(i.CreatedAt, MoneyAcc(m.AccountId, PaymentMethod.Cash), m.Amount, L.T("تحصيل ودفع الفواتير")); S(i.CreatedAt, Receivables, -m.Amount, L.T("تحصيل ودفع الفواتير")); }
                continue;
            }
            // Each payment column is posted to its method's account against receivables; zero
            // columns drop out in S.
            var pays = new[] { (i.PaidCash, PaymentMethod.Cash), (i.PaidCard, PaymentMethod.Card), (i.PaidTransfer, PaymentMethod.Transfer), (i.PaidTamara, PaymentMethod.Tamara), (i.PaidTabby, PaymentMethod.Tabby) };
            foreach (var (v, m) in pays)
            {
                S(i.CreatedAt, MethodAccount(m), v, L.T("تحصيل ودفع الفواتير")); S(i.CreatedAt, Receivables, -v, L.T("تحصيل ودفع الفواتير"));
            }
        }

        foreach (var p in db.CustomerPayments.AsNoTracking().Where(p => p.Date >= start && p.Date < end).ToList())
        {
            S(p.Date, MoneyAcc(p.AccountId, p.Method), p.Amount, L.T("تحصيلات من العملاء")); S(p.Date, Receivables, -p.Amount, L.T("تحصيلات من العملاء"));
        }

        var catNames = db.ExpenseCategories.AsNoTracking().ToDictionary(c => c.Id, c => c.Name);
        foreach (var e in db.Expenses.AsNoTracking().Where(e => e.Date >= start && e.Date < end).ToList())
        {
            // The memo is the category name, so each day gets one expense line per category after
            // grouping; an unknown category id falls back to a generic label.
            S(e.Date, Expenses, e.Amount, catNames.GetValueOrDefault(e.CategoryId, L.T("مصروفات")));
            S(e.Date, MoneyAcc(e.AccountId, e.Method), -e.Amount, L.T("مصروفات"));
        }

        // الرهن: حركة فك الرهن بتتقسم بين أصل مبلغ الرهن وأرباحه
        var pawnIds = db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= start && m.CreatedAt < end && m.RefType == "pawn" && m.RefId != null).Select(m => m.RefId!.Value).ToList();
        var pawns = db.Pawns.AsNoTracking().Where(p => pawnIds.Contains(p.Id)).ToDictionary(p => p.Id);
        foreach (var m in db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= start && m.CreatedAt < end).ToList())
        {
            var acc = MoneyAcc(m.AccountId, PaymentMethod.Cash);
            if (m.Kind == "pawn_in" && m.RefId is { } pin && pawns.TryGetValue(pin, out var p))
            {
                var memo = AccountService.KindName(m.Kind);
                // Redemption split: the amount received debits the money account, the pawn
                // principal credits 1302 and the remainder credits pawn income. Example: 1100
                // received on a 1000 pawn gives Cr 1302 1000 and Cr 4203 100; receiving less than
                // the principal turns the income side into a debit.
                S(m.CreatedAt, acc, m.Amount, memo); S(m.CreatedAt, PawnLoans, -p.Amount, memo); S(m.CreatedAt, PawnIncome, -(m.Amount - p.Amount), memo);
                continue;
            }
            // Transfer kinds post only the money side, so a day balances only if its transfer
            // moves sum to zero; otherwise the check below throws. Kinds not listed, including
            // sale and purchase moves already posted with their invoices, are skipped, and void
            // counts only for pawn references.
            var contra = m.Kind switch { "transfer_in" or "transfer_out" => "", "deposit" or "withdraw" => Owner, "adjust" => CashDiff, "supplier" => Suppliers, "deposit_fee" => Repair, "pawn_out" => PawnLoans, "void" when m.RefType == "pawn" => PawnLoans, _ => null };
            if (contra is null) continue;
            var mem = AccountService.KindName(m.Kind);
            S(m.CreatedAt, acc, m.Amount, mem);
            if (contra != "") S(m.CreatedAt, contra, -m.Amount, mem);
        }

        // Only piece, charge and gold_in supplier moves are posted, debiting inventory against the
        // supplier balance by their Money value.
        foreach (var s in db.SupplierMoves.AsNoTracking().Where(s => s.CreatedAt >= start && s.CreatedAt < end && (s.Kind == "piece" || s.Kind == "charge" || s.Kind == "gold_in")).ToList())
        {
            S(s.CreatedAt, Inventory, s.Money, L.T("مصنعية ومستحقات الموردين")); S(s.CreatedAt, Suppliers, -s.Money, L.T("مصنعية ومستحقات الموردين"));
        }

        foreach (var m in db.StockMovements.AsNoTracking().Where(m => m.CreatedAt >= start && m.CreatedAt < end).ToList())
        {
            // The CostValue sign sets the direction. Example: a stock count with CostValue -200
            // credits inventory 200 and debits stock differences 200; reasons not listed map to ""
            // and are skipped.
            var (contra, memo) = m.Reason switch
            {
                MovementReason.OpeningBalance => (Capital, L.T("رصيد ذهب افتتاحي")),
                MovementReason.Supply => (Suppliers, L.T("توريد ذهب")),
                MovementReason.MeltOut => (Suppliers, L.T("ذهب مسلّم للموردين والصهر")),
                MovementReason.Adjustment or MovementReason.PieceRemoved or MovementReason.StockCount => (StockDiff, L.T("فروق جرد وتسويات الذهب")),
                MovementReason.PawnForfeit => (PawnLoans, L.T("رهونات اتصرف فيها المحل")),
                _ => ("", ""),
            };
            if (contra == "") continue;
            S(m.CreatedAt, Inventory, m.CostValue, memo);
            S(m.CreatedAt, contra, -m.CostValue, memo);
        }

        // Removal and insertion share one transaction, so a missing account code or an unbalanced
        // day throws before Commit and leaves the previous auto entries in place.
        using var tx = db.Database.BeginTransaction();
        // One key per day in the range, including days with no activity now, so a day whose
        // activity vanished loses its old auto entry. Example: 1 to 3 March gives three keys.
        var keys = Enumerable.Range(0, (int)(end - start).TotalDays).Select(d => start.AddDays(d).ToString("yyyy-MM-dd")).ToList();
        // Only entries marked auto with a key in the range are removed; manual entries are never
        // matched.
        db.JournalEntries.RemoveRange(db.JournalEntries.Include(e => e.Lines).Where(e => e.Source == "auto" && e.AutoKey != null && keys.Contains(e.AutoKey)));
        db.SaveChanges();
        JournalLine ToLine(IGrouping<(string Acc, bool IsDebit, string Memo), (string Acc, decimal Debit, decimal Credit, string Memo)> g) => new()
        {
            GlAccountId = Code(g.Key.Acc),
            Debit = g.Sum(x => x.Debit),
            Credit = g.Sum(x => x.Credit),
            Memo = g.Key.Memo,
        };
        // Numbering continues from the highest number left after the removal has been saved.
        var number = db.JournalEntries.Max(x => (int?)x.Number) ?? 0;
        var made = 0;
        foreach (var (date, l) in days)
        {
            // Grouping by account, side and memo keeps debits and credits apart, so Receivables
            // can appear both debited by sales and credited by payments in the same entry.
            var lines = l.GroupBy(x => (x.Acc, IsDebit: x.Debit > 0, x.Memo)).Select(ToLine).Where(x => x.Debit != 0 || x.Credit != 0).ToList();
            if (lines.Count == 0) continue;
            // A single unbalanced day aborts the whole run.
            if (lines.Sum(x => x.Debit) != lines.Sum(x => x.Credit)) throw new InvalidOperationException(L.F("قيد يوم {0:yyyy/MM/dd} مش متوازن", date));
            db.JournalEntries.Add(new JournalEntry
            {
                Number = ++number, Date = date, Description = L.F("قيد يومية آلي — {0:yyyy/MM/dd}", date),
                Source = "auto", AutoKey = date.ToString("yyyy-MM-dd"),
                CreatedAt = DateTime.Now, UserName = Session.UserName, Lines = lines,
            });
            made++;
        }
        AuditService.Add(db, L.T("توليد قيود آلية"), L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd} — {2} قيد", start, to.Date, made));
        db.SaveChanges();
        tx.Commit();
        // Returns only the number of day entries created, not the number removed.
        return made;
    }
}
