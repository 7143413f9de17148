using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;
using L = BeldeRia.Core.Localization.L;

namespace BeldeRia.Core.EInvoice;

/// <summary>الفواتير الإلكترونية للضرايب (مصر والسعودية).
/// الترقيم في الضرايب منفصل عن ترقيم الداخل الموجود: بادئتين مستقلتين ومجموعتي
/// عدادات كمان — فتح الخدمة ما بيبوظش أي رقم قديم.</summary>
public static class EInvoiceService
{
    public const string Queued = "queued", Accepted = "accepted", Warning = "warning",
                        Rejected = "rejected", Error = "error";
    /// <summary>
    /// This entropy goes into every Protect and Unprotect call. Changing these bytes makes every
    /// stored "dp1:" value fail to decrypt, and GetSecret then returns "" for it.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Daldevio.EInvoice.v1");
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };

    public static bool Enabled
    {
        get => AppSettings.Get("EInvEnabled", "") == "1";
        set => AppSettings.Set("EInvEnabled", value ? "1" : "0");
    }
    // -------- الإعدادات: الدولة --------

    /// <summary>الدولة اللي بتتبعت ليها فواتير الذهب الضريبية.</summary>
    public static string Country
    {
        // Any stored value other than "SA" reads as "EG". When nothing is stored, the market
        // setting picks the default.
        get => AppSettings.Get("EInvCountry", AppSettings.Market == "SA" ? "SA" : "EG") == "SA" ? "SA" : "EG";
        set => AppSettings.Set("EInvCountry", value == "SA" ? "SA" : "EG");
    }

    /// <summary>التبعيت التلقائي لكل فاتورة بيع جديدة ولا بالاختيار: all / selected.</summary>
    public static string Mode
    {
        get => AppSettings.Get("EInvMode", "all") == "selected" ? "selected" : "all";
        set => AppSettings.Set("EInvMode", value == "selected" ? "selected" : "all");
    }

    /// <summary>هل خانة «إرسال للضرائب» متعلمة افتراضياً في شاشة بيع الذهب.</summary>
    public static bool DefaultChecked
    {
        get => AppSettings.Get("EInvDefaultChecked", "") == "1";
        set => AppSettings.Set("EInvDefaultChecked", value ? "1" : "0");
    }

    /// <summary>بادئة الفاتورة الضريبية.</summary>
    public static string InvoicePrefix => AppSettings.Get("EInvPrefix", "INV");
    /// <summary>بادئة الإشعار الدائن الضريبي.</summary>
    public static string CreditPrefix => AppSettings.Get("EInvCreditPrefix", "CN");
    /// <summary>بادئة فواتير البيع الداخلية.</summary>
    public static string SalePrefix => AppSettings.Get("SalePrefix", "S");
    /// <summary>بادئة فواتير الشراء.</summary>
    public static string PurchasePrefix => AppSettings.Get("PurchasePrefix", "P");

    /// <summary>ترقيم سنوي: السنة بتدخل في الرقم وفي مفتاح العدّاد، فالعدّاد بيبدأ من جديد كل سنة.</summary>
    public static bool Yearly
    {
        get => AppSettings.Get("EInvYearly", "1") == "1";
        set => AppSettings.Set("EInvYearly", value ? "1" : "0");
    }

    public static int Digits
    {
        // Unparseable values fall back to 6, and the result is kept within 3 to 10. For example,
        // "12" reads as 10.
        get => Math.Clamp(int.TryParse(AppSettings.Get("EInvDigits", "6"), out var d) ? d : 6, 3, 10);
        set => AppSettings.Set("EInvDigits", Math.Clamp(value, 3, 10).ToString());
    }

    // -------- الجاهزية والتفعيل --------

    /// <summary>فاضي لو كل حاجة كاملة. غير كده سبب واضح.</summary>
    public static string Ready()
        => Country == "SA" ? ZatcaService.Ready() : EtaService.Ready();
    /// <summary>
    /// Enabling the service with incomplete settings still leaves it off, because Ready() then
    /// returns a non-empty reason.
    /// </summary>
    public static bool On => Enabled && Ready() == "";
    /// <summary>هل تبعت الفاتورة دي للضرايب (بالـ Mode وخانة العملية).</summary>
    public static bool Wants(bool requested) => On && (Mode == "all" || requested);
    /// <summary>العملة اللي بتتبعت بيها للضرايب في الدولة المختارة.</summary>
    public static string Currency => Country == "SA" ? "SAR" : "EGP";

    // -------- التخزين المشفّر --------

    /// <summary>بيشفر بـ DPAPI (حساب ويندوز الحالي). الملف لوحده ما بيمشيش
    /// لو اتنقل — أسلم من تخزين النص في قاعدة بيانات مشتركة.</summary>
    public static void SetSecret(string key, string value)
        => AppSettings.Set(key, value == "" ? "" : "dp1:" + Convert.ToBase64String(
               ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser)));

    /// <summary>
    /// Values without the "dp1:" marker come back as stored text. Values that cannot be decrypted
    /// under the current Windows account come back as "".
    /// </summary>
    public static string GetSecret(string key)
    {
        string v = AppSettings.Get(key, "");
        if (!v.StartsWith("dp1:")) return v; // قديم/اتزرع يدوياً — بيفضل يشتغل لحد ما الإعداد يتحفظ من الشاشة
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(v[4..]), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException) { return ""; } // الملف اتنقل من جهاز تاني
    }

    // -------- الترقيم --------

    public static string Prefix(string kind) => kind == "credit" ? CreditPrefix : InvoicePrefix;

    /// <summary>مفتاح العدّاد في الإعدادات: بادئة + السنة لو الترقيم سنوي.</summary>
    static string CounterKey(string kind, DateTime date) => "TX:" + Prefix(kind) + (Yearly ? date.ToString("yyyy") : "");

    /// <summary>
    /// With prefix INV, yearly numbering, 6 digits and n = 42, the result is INV-yyyy-000042. With
    /// yearly off it is INV-000042. An n wider than Digits is printed in full.
    /// </summary>
    public static string Format(string kind, int n, DateTime date)
        => Prefix(kind) + "-" + (Yearly ? date.ToString("yyyy") + "-" : "") + n.ToString(new string('0', Digits), System.Globalization.CultureInfo.InvariantCulture);

    public static int LastSeq(string kind)
    {
        using DahabDbContext db = Db.Create();
        // This reads the current year's counter. In yearly mode it shows 0 in a new year until the
        // first number of that year is issued.
        return int.TryParse(db.Settings.Find(CounterKey(kind, DateTime.Now))?.Value, out int n) ? n : 0;
    }

    public static (string Prefix, int Seq, string Number) NextNumber(DahabDbContext db, string kind, DateTime date)
    {
        string key = CounterKey(kind, date);
        Setting? row = db.Settings.Find(key);
        int stored = int.TryParse(row?.Value, out int v) ? v : 0;
        int n = stored + 1;
        string number = Format(kind, n, date);
        // شبكة أمان: لو الرقم موجود فعلاً، حرّك العدّاد لحد رقم فاضي. بنبص كمان على
        // الفواتير الداخلية عشان الرقم الضريبي ما يتشابهش مع رقم فاتورة داخلية.
        while (db.TaxDocs.Any(d => d.Number == number) || db.Invoices.Any(i => i.Number == number))
        {
            // Taken numbers are skipped one at a time. The counter saved below becomes the last
            // skipped-to value, so the following call starts after it.
            n++;
            number = Format(kind, n, date);
        }
        if (row == null) db.Settings.Add(new Setting { Key = key, Value = n.ToString() });
        else row.Value = n.ToString();
        db.SaveChanges(); // نحجز الرقم فوراً عشان لو الإنترنت أو البرنامج وقع، الفاتورة اللي جاية ما ترجعش على رقم اتبعت أصلاً
        return (Prefix(kind), n, number);
    }

    /// <summary>تعديل الرقم الجاي. لازم يفضل أكبر من آخر رقم اتصدر عشان الأرقام
    /// الضريبية ما تتكررش.</summary>
    public static void SetNext(string kind, int next)
    {
        // This is compared against the current year's counter only, and the value below is stored
        // under that same key.
        int last = LastSeq(kind);
        if (next <= last) throw new InvalidOperationException(L.F(
            "الرقم الجاي لازم يكون أكبر من آخر رقم اتصدر ({0}) — الأرقام الضريبية ما ينفعش تتكرر", last));
        if (next > 99_999_999) throw new InvalidOperationException(L.T("الرقم كبير جداً"));
        // The counter holds the last issued number and NextNumber adds one before issuing, so next
        // - 1 is stored. For example, next = 100 stores 99.
        AppSettings.Set(CounterKey(kind, DateTime.Now), (next - 1).ToString());
        AuditService.Log(L.T("الفاتورة الإلكترونية: تعديل الترقيم"),
            L.F("{0} — يبدأ من {1}", kind == "credit" ? L.T("الإشعارات الدائنة") : L.T("الفواتير الضريبية"),
            Format(kind, next, DateTime.Now)));
    }

    /// <summary>تعديل بادئات الترقيم الأربعة مرة واحدة (الضرايب + الداخل).
    /// بيتحقق إن كل بادئة تبدأ بحرف إنجليزي وطولها من 1 لـ 8 وإن مفيش بادئة متكررة.</summary>
    public static void SavePrefixes(string invoice, string credit, string sale, string purchase)
    {
        // Prefixes are trimmed and upper-cased before checking, so " inv " is saved as "INV", and
        // "inv" and "INV" count as duplicates.
        var fields = new[] { (L.T("الفواتير الضريبية"), invoice), (L.T("الإشعارات الدائنة"), credit),
                             (L.T("فواتير البيع الداخلية"), sale), (L.T("فواتير الشراء"), purchase) }
            .Select(x => (Label: x.Item1, Prefix: x.Item2.Trim().ToUpperInvariant())).ToList();
        foreach (var (label, p) in fields)
            if (p.Length is < 1 or > 8 || !char.IsAsciiLetter(p[0]) || !p.All(char.IsAsciiLetterOrDigit))
                throw new InvalidOperationException(L.F("بادئة {0} لازم تبدأ بحرف إنجليزي ومن 1 لـ 8 حروف/أرقام", label));
        if (fields.Select(x => x.Prefix).Distinct().Count() != fields.Count)
            throw new InvalidOperationException(L.T("كل بادئة لازم تكون مختلفة عن الباقي"));
        // Nothing is written unless all four prefixes pass. Changing a tax prefix changes its
        // counter key, so numbering under the new prefix starts again from 1.
        AppSettings.Set("EInvPrefix", fields[0].Prefix);
        AppSettings.Set("EInvCreditPrefix", fields[1].Prefix);
        AppSettings.Set("SalePrefix", fields[2].Prefix);
        AppSettings.Set("PurchasePrefix", fields[3].Prefix);
    }

    // -------- البنود الضريبية --------

    /// <summary>البنود الضريبية: كل سطر بيع بيتقسم لقيمة ذهب (بدون ضريبة) ومصنعية
    /// (عليها الضريبة)، أو بند واحد لو الضريبة على الإجمالي.</summary>
    public static List<EInvLine> Lines(Invoice inv)
    {
        var lines = new List<EInvLine>();
        foreach (InvoiceLine l in inv.Lines.Where(l => l.Direction == LineDirection.Sell))
        {
            // LineTotal includes tax, so this is the pre-tax amount the tax lines are built from.
            decimal total = l.LineTotal - l.TaxAmount;
            string desc = l.Description + " — " + L.F("عيار {0} — {1} جم", l.KaratName, l.NetWeight.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            // كود الصنف، أو كود العيار لو مفيش صنف
            string code = l.ItemId.HasValue ? "I" + l.ItemId : "K" + l.KaratId;
            if (l.TaxAmount <= 0) { lines.Add(new("gold", code, desc, total, 0, 0, l.KaratPurity)); continue; }
            // لو وعاء الضريبة هو الإجمالي كله يبقى بند واحد بس
            if (Math.Abs(l.TaxBase - total) < 0.0005m)
            {
                lines.Add(new("whole", code, desc, total, l.TaxRate, l.TaxAmount, l.KaratPurity));  // فيه نسبة اتحفظت وقت البيع — مش بنعيد حسابها من الإعدادات الحالية
                continue;
            }
            // A pre-tax total of 1000 with a tax base of 150 gives untaxed gold of 850 and a
            // making line of 150 that carries the tax.
            lines.Add(new("gold", code, L.F("قيمة ذهب: {0}", desc), total - l.TaxBase, 0, 0, l.KaratPurity));
            lines.Add(new("making", code, L.F("مصنعية: {0}", desc), l.TaxBase, l.TaxRate, l.TaxAmount, l.KaratPurity));
        }
        // Lines with no positive amount and no tax are dropped. An invoice left with no lines is
        // refused by DocData.
        return lines.Where(l => l.Amount > 0 || l.Tax > 0).ToList();
    }

    public static EInvDoc DocData(DahabDbContext db, Invoice inv, string kind, string number,
        DateTime issued, TaxDoc? reference, string reason)
    {
        List<EInvLine> lines = Lines(inv);
        if (lines.Count == 0) throw new InvalidOperationException(L.T("الفاتورة مافيهاش بنود بيع تتبعت للضرايب"));
        // Totals come from the built lines, not the invoice, so Total always equals the sum of the
        // lines.
        decimal net = lines.Sum(l => l.Amount), tax = lines.Sum(l => l.Tax);
        Customer? cust = inv.CustomerId.HasValue ? db.Customers.Find(inv.CustomerId.Value) : null;
        // The first match wins in this order: any credit, then card, then transfer-style methods,
        // otherwise cash. A mixed payment reports only that one method.
        string payment = inv.CreditAmount > 0 ? "credit" : inv.PaidCard != 0 ? "card"
            : inv.PaidTransfer != 0 || inv.PaidTamara != 0 || inv.PaidTabby != 0 ? "transfer" : "cash";
        return new EInvDoc
        {
            Kind = kind, Number = number, IssuedLocal = issued, Lines = lines,
            Net = net, Tax = tax, Total = net + tax, Payment = payment, Reason = reason, Ref = reference,
            InvoiceNumber = inv.Number,
            Buyer = new EInvBuyer
            {
                Name = inv.CustomerName ?? "", Phone = inv.CustomerPhone ?? "",
                TaxId = (inv.CustomerTaxId ?? "").Trim(), NationalId = (inv.CustomerNationalId ?? cust?.NationalId ?? "").Trim(),
                Street = cust?.Address ?? "", Building = cust?.AddrBuilding ?? "",
                District = cust?.AddrDistrict ?? "", City = cust?.AddrCity ?? "", Postal = cust?.AddrPostal ?? ""
            }
        };
    }

    /// <summary>يصدر (بيحجز الرقم + يبني الملف) — بس ما بيبعتش للضرايب؛ الإرسال
    /// بيتم بعدين من الطابور.</summary>
    public static TaxDoc Issue(DahabDbContext db, Invoice inv, string kind, string? number = null, string reason = "")
    {
        if (inv.Type != InvoiceType.Sale) throw new InvalidOperationException(L.T("فواتير البيع بس هي اللي بتتبعت للضرايب"));
        TaxDoc? reference = null;
        if (kind == "invoice")
        {
            // Rejected documents don't count, so a sale whose tax invoice was rejected can be
            // issued again under a new number.
            if (db.TaxDocs.Any(d => d.InvoiceId == inv.Id && d.Kind == "invoice" && d.Status != Rejected))
                throw new InvalidOperationException(L.T("الفاتورة دي اتبعتت للضرايب بالفعل"));
            if (inv.Status == InvoiceStatus.Voided) throw new InvalidOperationException(L.T("الفاتورة ملغاة"));
        }
        else
        {
            reference = db.TaxDocs.Where(d => d.InvoiceId == inv.Id && d.Kind == "invoice" && d.Status != Rejected)
                .OrderByDescending(d => d.Id).FirstOrDefault();
            if (reference == null) return null; // مفيش فاتورة ضريبية سليمة على الأصل
            // إشعار دائن واحد بس لكل فاتورة ضريبية.
            if (db.TaxDocs.Any(d => d.RefDocId == reference.Id && d.Status != Rejected)) return null;
        }
        // عداد السلسلة (Icv) مستقل عن ترقيم الفواتير: بيزيد واحد مع كل مستند ضريبي.
        Setting? chainRow = db.Settings.Find("TX:CHAIN");
        // Each tax document of either kind takes the next chain value. On the automatic path the
        // SaveChanges inside NextNumber writes it together with the reserved number.
        int icv = (int.TryParse(chainRow?.Value, out int chainPrev) ? chainPrev : 0) + 1;
        if (chainRow == null) db.Settings.Add(new Setting { Key = "TX:CHAIN", Value = icv.ToString() });
        else chainRow.Value = icv.ToString();
        (string prefix, int seq, string num) = number == null
            ? NextNumber(db, kind, DateTime.Now)
            : (Prefix(kind), int.TryParse(db.Settings.Find(CounterKey(kind, DateTime.Now))?.Value, out int cur) ? cur : 0, number);
        // A tax invoice carries the original sale time, while a credit note is dated when it is
        // issued.
        DateTime issued = kind == "invoice" ? inv.CreatedAt : DateTime.Now;
        var data = DocData(db, inv, kind, num, issued, reference, reason);
        EInvBuilt built;
        if (Country == "SA")
        {
            TaxDoc? prevZ = PrevDoc(db, null); // سلسلة الهاش بتشمل كل الأنواع
            built = ZatcaService.Build(data, icv, prevZ?.Hash);
        }
        else if (EtaService.UsesInvoice(data))
            built = EtaService.BuildInvoice(data);
        else
        {
            TaxDoc? prevR = PrevDoc(db, "receipt"); // ETA يخصص سلسلتها لكل نوع مستند
            built = EtaService.BuildReceipt(data, prevR?.Uuid ?? "");
        }
        var doc = new TaxDoc
        {
            InvoiceId = inv.Id, Kind = kind, RefDocId = reference?.Id, Country = Country,
            DocType = built.DocType, Series = prefix, Seq = seq, Number = num, Icv = icv, IssuedAt = issued,
            Status = Queued, Uuid = built.Uuid == "" ? null : built.Uuid, Hash = built.Hash == "" ? null : built.Hash,
            PrevHash = PrevDoc(db, null)?.Hash, Qr = built.Qr, Payload = built.Payload, CreatedAt = DateTime.Now
        };
        db.TaxDocs.Add(doc);
        // Only a tax invoice marks the sale. A credit note leaves SendTax and TaxNumber untouched.
        if (kind == "invoice") { inv.SendTax = true; inv.TaxNumber = num; }
        db.SaveChanges();
        AuditService.Add(db, kind == "invoice" ? L.T("إصدار فاتورة ضريبية") : L.T("إصدار إشعار دائن ضريبي"),
            L.F("{0} ← الفاتورة {1}", num, inv.Number) + (reason != "" ? " — " + reason : ""));
        db.SaveChanges();
        return doc;
    }

    /// <summary>آخر مستند في السلسلة بعد نقطة بدايتها، ولو اتحدد نوع يبقى آخر مستند
    /// من النوع ده.</summary>
    static TaxDoc? PrevDoc(DahabDbContext db, string? typePrefix)
    {
        // السلسلة بتبدأ بعد آخر نقطة اتحددت بـ RestartChain().
        int.TryParse(db.Settings.Find("EInvChainFrom")?.Value, out int chainFrom);
        // Documents at or below the restart point are ignored, so right after RestartChain the
        // next document has no previous hash or uuid.
        IQueryable<TaxDoc> q = db.TaxDocs.Where(x => x.Icv > chainFrom);
        if (typePrefix != null) q = q.Where(x => x.DocType.StartsWith(typePrefix));
        return q.OrderByDescending(x => x.Icv).FirstOrDefault();
    }

    /// <summary>بداية جديدة للسلسلة: المستندات لحد العدّاد الحالي ما بتدخلش في حساب
    /// المستند السابق.</summary>
    public static void RestartChain()
    {
        AppSettings.Load(); // لقطة جديدة من الإعدادات
        // PrevDoc then considers only documents whose Icv is above this stored value.
        AppSettings.Set("EInvChainFrom", AppSettings.Get("TX:CHAIN", "0"));
    }

    // -------- الإرسال --------

    /// <summary>يبعث مستند (أو يعيد المحاولة على وقعة) — له context خاص عشان الإرسال
    /// يفضل يكمل حتى لو صفحة الفواتير الإلكترونية اتقفلت.</summary>
    public static string Send(int docId) => Send(docId, new());

    /// <summary>etaTokens توكنات المصلحة المصرية لدورة الإرسال دي — EtaService بيملاها أول ما يلزم.</summary>
    static string Send(int docId, Dictionary<bool, string> etaTokens)
    {
        using DahabDbContext db = Db.Create();
        TaxDoc doc = db.TaxDocs.First(d => d.Id == docId);
        // Only queued or failed documents go out. Accepted, warning and rejected documents return
        // their status unchanged, so repeated calls never resend them.
        if (doc.Status is not (Queued or Error)) return doc.Status;
        EInvResult res;
        try
        {
            res = doc.Country == "SA" ? ZatcaService.Send(doc) : EtaService.Send(doc, etaTokens);
        }
        catch (Exception ex)
        {
            // Any exception from the country service becomes an Error result, which leaves the
            // document eligible for a retry by Process.
            res = new EInvResult { Status = Error, Error = ex.Message };
        }
        doc.Status = res.Status;
        doc.Error = res.Error?.Length > 2000 ? res.Error[..2000] : res.Error;
        doc.Response = res.Response.Length > 60000 ? res.Response[..60000] : res.Response;
        // Every send counts, including failures. Process stops picking a document once it reaches
        // 30 attempts.
        doc.Attempts++;
        doc.SentAt = DateTime.Now;
        if (res.Status is Accepted or Warning) doc.AcceptedAt = DateTime.Now;
        // Fields are overwritten only when the result carries them. A null keeps the earlier
        // value.
        if (res.SubmissionId != null) doc.SubmissionId = res.SubmissionId;
        if (res.Payload != null) doc.Payload = res.Payload;
        if (res.Qr != null) doc.Qr = res.Qr;
        if (res.Uuid != null) doc.Uuid = res.Uuid;
        if (res.Status == Rejected)
            AuditService.Add(db, L.T("الفاتورة الإلكترونية: رفض"), doc.Number + " — " + doc.Error);
        db.SaveChanges();
        return res.Status;
    }

    /// <summary>يعالج طابور الفواتير الإلكترونية — الأقدم الأول، بحد أقصى للعدد والوقت
    /// عشان ينفع يشتغل ورا الخلفية.
    /// بيوقف أول ما يحس بخطأ في الاتصال — التاني هيفشل كمان ومفروض يستنى.</summary>
    public static (int Sent, int Failed) Process(int limit = 50, int maxSeconds = 60)
    {
        DateTime start = DateTime.UtcNow;
        int sent = 0, failed = 0;
        // The ETA tokens of this run: each is asked for once and used for all its documents.
        Dictionary<bool, string> etaTokens = new();
        List<int> ids;
        // IDs come from a short-lived context, and each Send opens its own. Ordering by Icv sends
        // documents in chain order.
        using (DahabDbContext db = Db.Create())
            ids = db.TaxDocs.Where(d => (d.Status == Queued || d.Status == Error) && d.Attempts < 30)
                .OrderBy(d => d.Icv).Take(limit).Select(d => d.Id).ToList();
        foreach (int id in ids)
        {
            // Elapsed time is checked only before each send, so the last send can run up to the
            // HTTP timeout past maxSeconds.
            if ((DateTime.UtcNow - start).TotalSeconds > maxSeconds) break;
            // The first Error ends the batch. A rejection is a final answer from the authority, so
            // it counts as sent.
            if (Send(id, etaTokens) == Error) { failed++; break; }
            sent++;
        }
        return (sent, failed);
    }

    static int _busy;
    /// <summary>يشغّل معالجة الطابور ورا الخلفية لو الفاتورة الإلكترونية شغالة.
    /// مقفول بمتغير عشان طلبات كتير ما تتداخلش على بعض.</summary>
    public static Task ProcessInBackground() => Task.Run(() =>
    {
        // Exchange returns the previous flag. A 1 means another run is active, so this call just
        // returns. On is checked first, so a disabled service never touches the flag.
        if (!On || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try { Process(); }
        catch (Exception ex) { AuditService.Log(L.T("الفاتورة الإلكترونية: رفض"), ex.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    });

    // -------- استعلامات للشاشة --------

    public static List<TaxDoc> DocsFor(int invoiceId)
    {
        using DahabDbContext db = Db.Create();
        return db.TaxDocs.Where(d => d.InvoiceId == invoiceId).OrderBy(d => d.Id).ToList();
    }

    /// <summary>آخر مستند فاتورة ضريبية والإشعار الدائن (الفعّالين) للفاتورة دي.</summary>
    public static (TaxDoc? Invoice, TaxDoc? Credit) MainDocs(int invoiceId)
    {
        // Docs are ordered by Id, so LastOrDefault picks the newest non-rejected one of each kind.
        var docs = DocsFor(invoiceId).Where(d => d.Status != Rejected).ToList();
        return (docs.LastOrDefault(d => d.Kind == "invoice"), docs.LastOrDefault(d => d.Kind == "credit"));
    }

    public static List<TaxDoc> GetDocs(string? status, string search)
    {
        using DahabDbContext db = Db.Create();
        IQueryable<TaxDoc> q = db.TaxDocs.AsQueryable();
        if (!string.IsNullOrEmpty(status)) q = q.Where(d => d.Status == status);
        if (!string.IsNullOrWhiteSpace(search)) q = q.Where(d => d.Number.Contains(search.Trim()));
        return q.OrderByDescending(d => d.Icv).Take(500).ToList();
    }

    public static int Pending()
    {
        using DahabDbContext db = Db.Create();
        // This also counts Error documents that have reached 30 attempts, which Process no longer
        // picks.
        return db.TaxDocs.Count(d => d.Status == Queued || d.Status == Error);
    }

    /// <summary>يصدر فاتورة ضريبية لفاتورة بيع اتحفظت من غير إصدار.
    /// يرمي لو الفاتورة الإلكترونية مش مفعّلة.</summary>
    public static TaxDoc IssueLater(int invoiceId)
    {
        if (!On) throw new InvalidOperationException(L.T("الفاتورة الإلكترونية مش مفعّلة"));
        using DahabDbContext db = Db.Create();
        // The reserved number, the chain counter and the document are committed together. If Issue
        // throws, disposing the uncommitted transaction rolls all of them back.
        using var tx = db.Database.BeginTransaction();
        Invoice? inv = db.Invoices.Include(i => i.Lines).First(i => i.Id == invoiceId);
        TaxDoc doc = Issue(db, inv, "invoice");
        tx.Commit();
        return doc;
    }

    /// <summary>طلب عام للضرايب (Basic لو فيه) — ترجع (كود الحالة، النص الخام اللي رجع).
    /// بنرمي استثناء واضح بالعربي لو مفيش اتصال.</summary>
    internal static (int Status, string Body) HttpSend(HttpMethod method, string url,
        IEnumerable<(string, string)> headers, HttpContent? content, string? basic = null)
    {
        using var req = new HttpRequestMessage(method, url) { Content = content };
        foreach (var (name, value) in headers) req.Headers.TryAddWithoutValidation(name, value);
        if (basic != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)));
        try
        {
            using HttpResponseMessage res = Http.Send(req);
            using var reader = new StreamReader(res.Content.ReadAsStream());
            // Non-success status codes are returned, not thrown, so callers must check the status.
            return ((int)res.StatusCode, reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts end up here. A timeout from the 40-second limit
            // arrives as TaskCanceledException.
            throw new InvalidOperationException(L.T("تعذر الاتصال بسيرفر الضرايب") + " (" + ex.Message + ")");
        }
    }
}
