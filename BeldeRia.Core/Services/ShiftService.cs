/*
 * Closes a shift, which is a period that starts at the previous close (or at today's midnight when
 * there is none) and ends when the shift is closed. Preview adds up the period's invoices,
 * payments, expenses and account moves. It also reads the current account balances and karat stock
 * weights. Close takes the operator's counts and reruns Preview for the period and summary. It
 * recomputes the expected values inside a transaction, stores everything as JSON on a new
 * ShiftClose row and can post the differences as adjustments. Report rebuilds a printable report
 * from that stored JSON alone.
 */
using System.Linq;
using System.Text.Json;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>تقفيل الوردية: فترة تنتهي بالتقفيل. الميزة قابلة للإيقاف من الإعدادات.</summary>
public static class ShiftService
{
    /// <summary>
    /// The setting is stored as the text of the bool and reads as false when absent, so the feature
    /// starts switched off.
    /// </summary>
    public static bool Enabled { get => AppSettings.GetBool("ShiftCloseEnabled", false); set => AppSettings.Set("ShiftCloseEnabled", value.ToString()); }

    /// <summary>
    /// Takes the close with the highest Id, or null before the first close.
    /// </summary>
    public static ShiftClose? LastClose()
    {
        using var db = Db.Create();
        return db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).FirstOrDefault();
    }

    /// <summary>ملخص الورديّة من آخر تقفيل لحد الآن — قبل التقفيل.</summary>
    public static ShiftPreview Preview()
    {
        using var db = Db.Create();
        var last   = db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).FirstOrDefault();
        // With no earlier close, the period starts at midnight today, so sales from earlier days
        // are not summed.
        var from   = last?.ClosedAt ?? DateTime.Today;
        var to     = DateTime.Now;

        // Both ends are inclusive, and only active invoices count. The payment columns below are
        // summed over sales and purchases together.
        var inv  = db.Invoices.AsNoTracking().Where(i => i.CreatedAt >= from && i.CreatedAt <= to && i.Status == InvoiceStatus.Active).ToList();
        var sales = inv.Where(i => i.Type != InvoiceType.Purchase).ToList();
        var buys  = inv.Where(i => i.Type == InvoiceType.Purchase).ToList();
        var cur   = AppSettings.Currency;
        // Formats an amount with two decimals and the configured currency, for example 1234.5
        // becomes "1,234.50" followed by the currency.
        string F(decimal v) => $"{v:N2} {cur}";

        // وزن الذهب المباع ضمن الفترة = مجموع وزن بنود البيع
        var saleIds = sales.Select(i => i.Id).ToList();
        // The query is skipped when there are no sales, giving 0. Otherwise only Sell-direction
        // lines of those invoices add their net weight.
        decimal soldWeight = saleIds.Count == 0 ? 0 : db.InvoiceLines.AsNoTracking()
            .Where(l => saleIds.Contains(l.InvoiceId) && l.Direction == LineDirection.Sell).Select(l => l.NetWeight).ToList().Sum();

        // Each row is a localized label paired with an already formatted value. Close saves these
        // pairs as they are, so the report later shows the same text.
        var rows = new List<(string, string)>
        {
            (L.T("من"), from.ToString("yyyy/MM/dd HH:mm")),
            (L.T("إلى"), to.ToString("yyyy/MM/dd HH:mm")),
            (L.T("فواتير البيع"), L.F("{0} فاتورة — {1}", sales.Count, F(sales.Sum(i => i.SaleTotal)))),
            (L.T("وزن الذهب المباع"), L.F("{0:N3} جم", soldWeight)),
            (L.T("شراء ذهب من العملاء"), L.F("{0} فاتورة — {1}", buys.Count, F(buys.Sum(i => i.PurchaseTotal)))),
            (L.T("المحصّل نقدي"), F(inv.Sum(i => i.PaidCash))),
            (L.T("المحصّل فيزا"), F(inv.Sum(i => i.PaidCard))),
            (L.T("المحصّل تحويل/محفظة"), F(inv.Sum(i => i.PaidTransfer))),
            (L.T("تقسيط تمارا / تابي"), F(inv.Sum(i => i.PaidTamara + i.PaidTabby))),
            (L.T("بيع آجل"), F(inv.Sum(i => i.CreditAmount))),
            (L.T("تحصيلات من العملاء"), F(db.CustomerPayments.AsNoTracking().Where(p => p.Date >= from && p.Date <= to).Select(p => p.Amount).ToList().Sum())),
            (L.T("المصروفات"), F(db.Expenses.AsNoTracking().Where(e => e.CreatedAt >= from && e.CreatedAt <= to).Select(e => e.Amount).ToList().Sum())),
            (L.T("فواتير اتلغت"), db.Invoices.AsNoTracking().Count(i => i.VoidedAt >= from && i.VoidedAt <= to).ToString())
        };

        // حركات الرهن وصافي حركة الخزنة والحسابات خلال الفترة
        var moves = db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= from && m.CreatedAt <= to).ToList();
        // The pawn_out sum is negated before display while pawn_in is shown as summed. For
        // example, moves of -500 and -300 display as 800.
        rows.Add((L.T("رهن: مبالغ اتصرفت للعملاء"), F(-moves.Where(m => m.Kind == "pawn_out").Sum(m => m.Amount))));
        rows.Add((L.T("رهن: مبالغ اتسددت (شامل الفرق والرسوم)"), F(moves.Where(m => m.Kind == "pawn_in").Sum(m => m.Amount))));
        // The net covers every account move in the period, whatever its kind.
        rows.Add((L.T("صافي حركة الخزنة والحسابات"), F(moves.Sum(m => m.Amount))));

        // Expected values are left null here and filled per account from the balances. An account
        // with no balance entry gets 0.
        var bal = AccountService.Balances(db);
        var accounts = db.Accounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToList()
            .Select(a => new CountRow(a.Id, a.Name, bal.GetValueOrDefault(a.Id), null)).ToList();
        var karats = db.Karats.AsNoTracking().Where(k => k.IsActive).OrderBy(k => k.SortOrder).ToList()
            .Select(k => new CountRow(k.Id, k.Name, k.StockWeight, null)).ToList();

        return new ShiftPreview { From = from, To = to, Summary = rows, Accounts = accounts, Karats = karats };
    }

    /// <summary>يقفّل الوردية: يسجّل السجل ويرحّل فروق الجرد في الخزنة/المخزون. ويرجع السجل.</summary>
    public static ShiftClose Close(IEnumerable<CountRow> accounts, bool postCashDiff, IEnumerable<CountRow> karats, bool postGoldDiff, string? notes)
    {
        if (!Security.Session.Can(Security.Perm.ShiftClose)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تقفيل الوردية"));
        // The preview runs on its own context outside the transaction. Its period and summary
        // figures come from just before the close; its end is the close time, so anything recorded
        // after it falls in the next shift.
        var preview = Preview();
        // Rows without a count are left out entirely: they are not stored, compared or posted.
        var cash = accounts.Where(a => a.Counted != null).ToList();
        var gold = karats.Where(k => k.Counted != null).ToList();
        if (cash.Any(a => a.Counted < 0) || gold.Any(k => k.Counted < 0)) throw new InvalidOperationException(L.T("المبلغ غير صحيح"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();

        // Shift numbers run as the current maximum plus one, starting at 1.
        int number = (db.ShiftCloses.Max(s => (int?)s.Number) ?? 0) + 1;
        var bal = AccountService.Balances(db);
        // Expected values are recomputed inside the transaction and replace whatever the caller
        // sent. Only the operator's Counted is taken from the input.
        var cashNow = cash.Select(a => a with { Expected = bal.GetValueOrDefault(a.Id) }).ToList();
        var karatsNow = db.Karats.ToDictionary(k => k.Id);
        // Counted karats whose Id is not in the database are dropped.
        var goldNow = gold.Where(k => karatsNow.ContainsKey(k.Id)).Select(k => k with { Expected = karatsNow[k.Id].StockWeight }).ToList();

        var snap = new ShiftClose
        {
            Number = number,
            OpenedAt = preview.From,
            ClosedAt = preview.To,
            UserName = Session.UserName,
            SummaryJson = JsonSerializer.Serialize(preview.Summary.Select(s => new[] { s.Label, s.Value })),
            CashJson = JsonSerializer.Serialize(cashNow.Select(a => new { a.Id, a.Name, a.Expected, a.Counted, a.Diff })),
            GoldJson = JsonSerializer.Serialize(goldNow.Select(k => new { k.Id, k.Name, k.Expected, k.Counted, k.Diff })),
            CashDiff = cashNow.Sum(a => a.Diff ?? 0),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
        };
        db.ShiftCloses.Add(snap);
        // Saving here gives the snapshot its Id, which the adjustment moves and inventory
        // movements below use as their reference.
        db.SaveChanges();

        // Only accounts with a nonzero difference are posted. The Diff is passed as the move
        // amount.
        if (postCashDiff)
            foreach (var a in cashNow.Where(a => a.Diff is not (0 or null)))
                AccountService.Move(db, a.Id, a.Diff!.Value, "adjust", "shift", snap.Id, L.F("فرق جرد الوردية #{0}", number));
        if (postGoldDiff)
            foreach (var k in goldNow.Where(k => k.Diff != null && PricingEngine.Weight(k.Diff.Value) != 0))
                InventoryService.AddMovement(db, karatsNow[k.Id], k.Diff!.Value, MovementReason.Adjustment, refType: "Shift", refId: snap.Id,
                    notes: L.F("جرد الوردية #{0}: النظام {1:N3} — الفعلي {2:N3}", number, k.Expected, k.Counted));

        Services.AuditService.Add(db, L.T("تقفيل وردية"), L.F("#{0} — فرق الخزنة {1:N2} — {2} عيار اتجرد", number, snap.CashDiff, goldNow.Count));
        // The audit entry and the postings are saved together. If anything throws before Commit,
        // disposing the uncommitted transaction rolls back the snapshot too.
        db.SaveChanges();
        tx.Commit();
        return snap;
    }

    public static List<ShiftClose> History(int take = 100)
    {
        using var db = Db.Create();
        // Returns the newest closes first, at most take rows.
        return db.ShiftCloses.AsNoTracking().OrderByDescending(s => s.Id).Take(take).ToList();
    }

    /// <summary>تقرير التقفيل — يتقدّم بالحفظ/الطباعة زي باقي التقارير.</summary>
    public static ReportResult Report(ShiftClose s)
    {
        var dt = new System.Data.DataTable();
        foreach (var c in new[] { L.T("البند"), L.T("المتوقع"), L.T("المعدود"), L.T("الفرق") }) dt.Columns.Add(c);
        // JSON that deserializes to null gives an empty list, so that section simply has no rows.
        static List<CountRowDto> Parse(string json) => System.Text.Json.JsonSerializer.Deserialize<List<CountRowDto>>(json) ?? new();
        // Cash is shown with two decimals and gold with three. A count or difference that is null
        // shows as an empty cell.
        foreach (var a in Parse(s.CashJson)) dt.Rows.Add(a.Name, a.Expected.ToString("N2"), a.Counted?.ToString("N2") ?? "", a.Diff?.ToString("N2") ?? "");
        foreach (var k in Parse(s.GoldJson)) dt.Rows.Add(L.F("عيار {0} (جم)", k.Name), k.Expected.ToString("N3"), k.Counted?.ToString("N3") ?? "", k.Diff?.ToString("N3") ?? "");

        // Each stored pair is read back as label then value, in the order Preview built them.
        var summary = (System.Text.Json.JsonSerializer.Deserialize<List<string[]>>(s.SummaryJson) ?? new()).Select(x => new SummaryItem(x[0], x[1])).ToList();
        summary.Add(new SummaryItem(L.T("فرق الخزنة"), s.CashDiff.ToString("N2"), true));
        if (!string.IsNullOrEmpty(s.Notes)) summary.Add(new SummaryItem(L.T("ملاحظات"), s.Notes));

        return new ReportResult { Title = L.F("تقفيل الوردية #{0}", s.Number), Period = L.F("من {0:yyyy/MM/dd HH:mm} إلى {1:yyyy/MM/dd HH:mm} — {2}", s.OpenedAt, s.ClosedAt, s.UserName), Table = dt, Summary = summary };
    }

    /// <summary>
    /// Matches the shape Close serializes for both cash and gold rows, so one DTO reads both JSON
    /// columns.
    /// </summary>
    private sealed record CountRowDto(int Id, string Name, decimal Expected, decimal? Counted, decimal? Diff);
}
