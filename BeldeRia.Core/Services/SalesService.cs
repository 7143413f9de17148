/*
 * Creates, voids and reads back invoices. CreateInvoice checks the request against session
 * permissions and settings, finds or creates the customer, prices each line with PricingEngine,
 * records stock movements through InventoryService, totals the sale and purchase lines, checks the
 * payments, then numbers and saves the invoice. After that save it posts ledger entries, attaches
 * the ID image, writes an audit row and, when asked, queues an e-invoice, all inside one database
 * transaction. VoidInvoice walks back the same steps: stock and barcode pieces are restored,
 * account postings are reversed, and a credit note is issued if the sale was reported for tax. The
 * remaining methods are reads that load invoices with their lines.
 */
using Microsoft.EntityFrameworkCore;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Security;

namespace BeldeRia.Core.Services;

/// <summary>
/// One requested invoice line. When ItemId is set, CreateInvoice replaces the weights in Input with
/// the stored piece's weights, and it can fall back to the piece's category.
/// </summary>
public sealed class InvoiceLineRequest
{
    public int? ItemId { get; init; }
    public int KaratId { get; init; }
    public int? CategoryId { get; init; }
    public string Description { get; init; } = "";
    public LineInput Input { get; init; } = new();
}

/// <summary>
/// The payment amounts must not be negative. Each Account* id tells AccountService.PostInvoice
/// which account received that payment method.
/// </summary>
public sealed class InvoiceRequest
{
    public int? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CustomerNationalId { get; init; }   // رقم هوية العميل
    public decimal PaidCash { get; init; }
    public decimal PaidCard { get; init; }
    public decimal PaidTransfer { get; init; }
    public decimal PaidTamara { get; init; }            // المدفوع عبر تمارا
    public decimal PaidTabby { get; init; }             // المدفوع عبر تابي
    public string? Notes { get; init; }
    public string? ApprovedBy { get; init; }             // معتمد البيع
    public string? CustomerTaxId { get; init; }          // الرقم الضريبي للعميل
    /// <summary>
    /// Only a request: EInvoiceService.Wants decides, and purchase invoices are never sent.
    /// </summary>
    public bool SendTax { get; init; }                   // إرسال الفاتورة للضرائب
    public List<InvoiceLineRequest> Lines { get; init; } = new();
    // حسابات الخزن اللي اتحصّل فيها كل طريقة دفع
    public int? AccountCash { get; init; }
    public int? AccountCard { get; init; }
    public int? AccountTransfer { get; init; }
    public int? AccountTamara { get; init; }
    public int? AccountTabby { get; init; }
    // صورة هوية العميل
    public string? IdImageSource { get; init; }
}

public static class SalesService
{
    /// <summary>Sales and purchases must not be mixed in one invoice.</summary>
    public static string MixedInvoiceMessage =>
        L.T("لا يجوز بيع الذهب بالذهب في فاتورة واحدة (استبدال).\n") +
        L.T("الطريقة الصحيحة: اشترِ ذهب العميل أولاً بفاتورة شراء وادفع له المبلغ كاملاً، ") +
        L.T("ثم اعمل فاتورة بيع منفصلة يدفع فيها العميل ثمن الذهب الجديد.");

    public static string CreditDisabledMessage =>
        L.T("البيع الآجل غير مفعّل — يجب استلام ثمن الذهب كاملاً عند البيع (يداً بيد).\n") +
        L.T("يمكن للمدير تفعيله من الإعدادات ← الضريبة والتسعير.");

    /// <summary>Create an invoice: compute lines, move stock, optionally take items out of inventory.</summary>
    public static Invoice CreateInvoice(InvoiceRequest r)
    {
        // Every request check runs before a database context is opened, so a rejected request
        // touches no data.
        if (r.Lines.Count == 0) throw new InvalidOperationException(L.T("الفاتورة فارغة — أضف بنداً واحداً على الأقل"));
        if (r.Lines.Any(l => l.Input.Direction == LineDirection.Sell) && !Session.Can(Perm.PosSell))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية البيع"));
        if (r.Lines.Any(l => l.Input.Direction == LineDirection.Buy) && !Session.Can(Perm.PosBuy))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية شراء الذهب"));
        // Each invoice is either all Sell lines or all Buy lines. The totals and payment handling
        // below depend on this.
        if (r.Lines.Any(l => l.Input.Direction == LineDirection.Sell) && r.Lines.Any(l => l.Input.Direction == LineDirection.Buy))
            throw new InvalidOperationException(MixedInvoiceMessage);
        if (r.PaidCash < 0 || r.PaidCard < 0 || r.PaidTransfer < 0 || r.PaidTamara < 0 || r.PaidTabby < 0)
            throw new InvalidOperationException(L.T("المبالغ المدفوعة لا يمكن أن تكون سالبة"));
        // Empty and mixed invoices are already rejected above, so this condition is true only for
        // a purchase invoice.
        if ((r.PaidTamara > 0 || r.PaidTabby > 0) && r.Lines.All(l => l.Input.Direction == LineDirection.Buy))
            throw new InvalidOperationException(L.T("تمارا وتابي للبيع بس — شراء الذهب بيتدفع نقدي أو تحويل"));
        if (r.Lines.Any(l => l.Input.Direction == LineDirection.Buy) && AppSettings.RequireIdForBuy && string.IsNullOrWhiteSpace(r.CustomerNationalId))
            throw new InvalidOperationException(L.T("شراء الذهب يتطلب تسجيل رقم هوية البائع (الرقم القومي / الهوية / الإقامة)"));

        var tax = AppSettings.Tax;
        using var db = Db.Create();
        // Customer creation, stock movements, the invoice, ledger postings, the audit row and the
        // tax submission all share this transaction. A throw before Commit leaves none of them
        // committed.
        using var tx = db.Database.BeginTransaction();

        // When a new customer is created here, it is saved at once, still inside the transaction,
        // so it has an Id for the invoice.
        var customer = ResolveCustomer(db, r);
        var invoice = new Invoice
        {
            CreatedAt = DateTime.Now,
            CustomerId = customer?.Id,
            Customer = customer,
            CustomerName = customer?.Name ?? r.CustomerName?.Trim(),
            CustomerPhone = customer?.Phone ?? r.CustomerPhone?.Trim(),
            CustomerNationalId = !string.IsNullOrWhiteSpace(r.CustomerNationalId) ? r.CustomerNationalId.Trim() : customer?.NationalId,
            UserId = Session.UserId,
            UserName = Session.UserName,
            Notes = r.Notes,
            CustomerTaxId = !string.IsNullOrWhiteSpace(r.CustomerTaxId) ? r.CustomerTaxId.Trim() : customer?.TaxId,
        };

        var moved = new List<StockMovement>();            // stock movements of this invoice → RefId set after save
        var movedItems = new List<Item>();               // barcode pieces bound to this invoice after save
        // Caches karats by Id, so each karat is read once per invoice however many lines use it.
        var karats = new Dictionary<int, Karat>();
        foreach (var lr in r.Lines)
        {
            if (!karats.TryGetValue(lr.KaratId, out var karat))
            {
                // First throws when the karat Id does not exist, which aborts the whole invoice.
                karat = db.Karats.First(k => k.Id == lr.KaratId);
                karats[karat.Id] = karat;
            }
            var category = lr.CategoryId.HasValue ? db.ProductCategories.Find(lr.CategoryId.Value) : null;

            var input = lr.Input;
            Item? item = null;
            if (lr.ItemId.HasValue)
            {
                // A barcode piece can only appear on a sale line. Buying gold always comes in as
                // weight without a piece.
                if (input.Direction != LineDirection.Sell)
                    throw new InvalidOperationException(L.T("القطع ذات الباركود تُباع فقط"));
                // The piece is loaded through this context, so a repeated ItemId returns the same
                // tracked instance and the duplicate check below can compare by reference.
                item = db.Items.First(i => i.Id == lr.ItemId.Value);
                if (item.Status != ItemStatus.InStock)
                    throw new InvalidOperationException(L.F("القطعة {0} ليست متاحة للبيع", item.Barcode));
                if (movedItems.Contains(item))
                    throw new InvalidOperationException(L.F("القطعة {0} مكررة في الفاتورة", item.Barcode));
                if (item.KaratId != karat.Id)
                    throw new InvalidOperationException(L.T("عيار القطعة لا يطابق البند"));
                // Price from the actual piece, not the editable line
                input = input with { GrossWeight = item.GrossWeight, StonesWeight = item.StonesWeight };
                // The line's own category takes precedence. The piece's category is used only when
                // the line has none.
                category ??= db.ProductCategories.Find(item.CategoryId);
            }

            // Runs after the piece weights are copied in, so a stored piece with zero weight is
            // also rejected.
            if (input.GrossWeight <= 0) throw new InvalidOperationException(L.T("وزن البند يجب أن يكون أكبر من صفر"));
            if (input.PricePerGram <= 0) throw new InvalidOperationException(L.F("سعر جرام عيار {0} غير محدد — حدّث الأسعار أولاً", karat.Name));

            // Derives net weight, gold value, making charge, discount, stones, stamp fee, tax and
            // line total from the input and the tax settings.
            var res = PricingEngine.Calculate(input, tax);
            var line = new InvoiceLine
            {
                Direction = input.Direction,
                ItemId = item?.Id,
                KaratId = karat.Id,
                KaratName = karat.Name,
                KaratPurity = karat.Purity,
                CategoryId = category?.Id,
                CategoryName = category?.Name ?? "",
                Description = !string.IsNullOrWhiteSpace(lr.Description)
                    ? lr.Description.Trim()
                    : item?.Name ?? category?.Name ?? L.F("ذهب عيار {0}", karat.Name),
                GrossWeight = PricingEngine.Weight(input.GrossWeight),
                StonesWeight = PricingEngine.Weight(input.StonesWeight),
                NetWeight = res.NetWeight,
                PricePerGram = input.PricePerGram,
                GoldValue = res.GoldValue,
                MakingType = input.MakingType,
                MakingValue = input.MakingValue,
                MakingAmount = res.MakingAmount,
                Discount = res.Discount,
                StonesValue = res.StonesValue,
                StampFee = res.StampFee,
                TaxBase = res.TaxBase,
                TaxRate = res.TaxRate,
                TaxAmount = res.TaxAmount,
                Deduction = res.Deduction,
                LineTotal = res.LineTotal,
            };

            if (input.Direction == LineDirection.Sell)
            {
                // Stock leaves the shop; a barcode piece also carries its making cost
                line.GoldCost = InventoryService.AddMovement(db, karat, -res.NetWeight, MovementReason.Sale, null, item?.Id,
                    "Invoice", null, line.Description, moved);
                // Loose gold has no per-piece making cost, so only barcode pieces carry one.
                line.MakingCost = item?.CostMaking ?? 0;
                // The piece is marked sold with the invoice's own timestamp. Adding it to
                // movedItems serves the duplicate check above and the SoldInvoiceId binding after
                // the save.
                if (item != null) { item.Status = ItemStatus.Sold; item.SoldAt = invoice.CreatedAt; movedItems.Add(item); }
            }
            else
            {
                // Stock comes in at what the shop actually paid
                var price = res.NetWeight > 0 ? res.LineTotal / res.NetWeight : 0;    // total cost per net gram
                // The purchase cost per gram includes everything paid on the line. For example, a
                // LineTotal of 5000 over a NetWeight of 2.5 gives 2000 per gram. A zero net weight
                // gives a price of 0 instead of dividing by zero.
                line.GoldCost = InventoryService.AddMovement(db, karat, res.NetWeight, MovementReason.Purchase, price,
                    null, "Invoice", null, line.Description, moved);
            }
            invoice.Lines.Add(line);
        }

        // Mixed invoices are rejected, so one of these two lists is always empty. NetTotal
        // therefore equals either SaleTotal or minus PurchaseTotal.
        var saleLines = invoice.Lines.Where(l => l.Direction == LineDirection.Sell).ToList();
        var purchaseLines = invoice.Lines.Where(l => l.Direction == LineDirection.Buy).ToList();
        invoice.GoldTotal = saleLines.Sum(l => l.GoldValue);
        invoice.MakingTotal = saleLines.Sum(l => l.MakingAmount);
        invoice.DiscountTotal = saleLines.Sum(l => l.Discount);
        invoice.StonesTotal = saleLines.Sum(l => l.StonesValue);
        invoice.StampTotal = saleLines.Sum(l => l.StampFee);
        invoice.TaxTotal = saleLines.Sum(l => l.TaxAmount);
        invoice.SaleTotal = saleLines.Sum(l => l.LineTotal);
        invoice.PurchaseTotal = purchaseLines.Sum(l => l.LineTotal);
        invoice.NetTotal = invoice.SaleTotal - invoice.PurchaseTotal;

        // An invoice with any sale line is a Sale; otherwise it is a Purchase.
        invoice.Type = saleLines.Count > 0 ? InvoiceType.Sale : InvoiceType.Purchase;

        // A sale, where the customer owes money. For example, a NetTotal of 10000 with 6000 cash
        // and 2000 card leaves a CreditAmount of 2000. That is allowed only when credit sales are
        // enabled and a customer record was resolved.
        if (invoice.NetTotal >= 0)
        {
            // Customer to pay — cash, card, transfer and Tamara/Tabby installment
            var paid = r.PaidCash + r.PaidCard + r.PaidTransfer + r.PaidTamara + r.PaidTabby;
            // Overpayment is refused, so no change is handed back through the invoice.
            if (paid > invoice.NetTotal) throw new InvalidOperationException(L.F("المدفوع ({0:N2}) أكبر من المطلوب ({1:N2})", paid, invoice.NetTotal));
            invoice.PaidCash = r.PaidCash; invoice.PaidCard = r.PaidCard; invoice.PaidTransfer = r.PaidTransfer;
            invoice.PaidTamara = r.PaidTamara; invoice.PaidTabby = r.PaidTabby;
            invoice.CreditAmount = invoice.NetTotal - paid;            // amount left on credit
            if (invoice.CreditAmount > 0 && !AppSettings.AllowCreditSales)
                throw new InvalidOperationException(CreditDisabledMessage);
            if (invoice.CreditAmount > 0 && customer == null)
                throw new InvalidOperationException(L.T("يوجد مبلغ متبقي (آجل) — سجّل اسم وهاتف العميل أولاً"));
        }
        else
        {
            var due = -invoice.NetTotal;                               // shop pays the customer
            var payout = r.PaidCash + r.PaidCard + r.PaidTransfer;
            if (payout == 0) invoice.PaidCash = -due;
            else if (payout == due) { invoice.PaidCash = -r.PaidCash; invoice.PaidCard = -r.PaidCard; invoice.PaidTransfer = -r.PaidTransfer; }
            else throw new InvalidOperationException(L.F("المبلغ المصروف للعميل يجب أن يساوي {0:N2}", due));
        }

        // A gold purchase from an individual gets no tax invoice
        var sendTax = invoice.Type == InvoiceType.Sale && EInvoiceService.Wants(r.SendTax);
        // A purchase invoice never keeps a customer tax Id, even one copied from the customer
        // record above.
        if (invoice.Type != InvoiceType.Sale) invoice.CustomerTaxId = null;
        // Invoices sent for tax take their number from the e-invoice sequence. All other invoices
        // use the local yearly counter.
        invoice.Number = sendTax ? EInvoiceService.NextNumber(db, "invoice", invoice.CreatedAt).Number : NextNumber(db, invoice.Type, invoice.CreatedAt);
        db.Invoices.Add(invoice);
        // This first save assigns invoice.Id. The movement RefIds, SoldInvoiceId and the ledger
        // postings below all need it.
        db.SaveChanges();

        foreach (var m in moved) m.RefId = invoice.Id;
        foreach (var piece in movedItems) piece.SoldInvoiceId = invoice.Id;   // delivery check binds exactly these pieces
        AccountService.PostInvoice(db, invoice, r.AccountCash, r.AccountCard, r.AccountTransfer, r.AccountTamara, r.AccountTabby);

        if (!string.IsNullOrWhiteSpace(r.IdImageSource))
            invoice.IdImage = AttachmentService.SaveIdImage(r.IdImageSource);      // copies the scan into app storage

        AuditService.Add(db, L.F("فاتورة {0}", invoice.TypeName), L.F("{0} — الصافي {1:N2} — {2} بند", invoice.Number, invoice.NetTotal, invoice.Lines.Count) + (string.IsNullOrEmpty(r.ApprovedBy) ? "" : L.F(" — بموافقة {0}", r.ApprovedBy)));
        db.SaveChanges();                                                           // ID image and audit row are saved together
        // Queues the submission row inside the open transaction, so it commits or rolls back with
        // the invoice.
        if (sendTax) EInvoiceService.Issue(db, invoice, "invoice", invoice.Number); // the submission row commits in the same unit
        tx.Commit();
        // Runs only after Commit, so submission is started only for an invoice that was committed.
        if (sendTax) EInvoiceService.ProcessInBackground();                         // submit to the portal without blocking the cashier
        return invoice;
    }

    /// <summary>Set, replace or remove a sale invoice's ID-card photo (copied into app storage).</summary>
    public static void SetIdImage(int invoiceId, string? sourcePath)
    {
        // Any of the three permissions allows attaching an image. Removing one, signalled by a
        // null path, needs InvoicesVoid.
        if (!Session.Can(Perm.PosSell) && !Session.Can(Perm.PosBuy) && !Session.Can(Perm.InvoicesVoid))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية"));
        if (sourcePath == null && !Session.Can(Perm.InvoicesVoid))
            throw new InvalidOperationException(L.T("حذف صورة البطاقة محتاج صلاحية إلغاء الفواتير"));
        using var db = Db.Create();
        var inv = db.Invoices.First(i => i.Id == invoiceId);
        var oldFile = inv.IdImage;
        inv.IdImage = sourcePath == null ? null : AttachmentService.SaveIdImage(sourcePath);
        AuditService.Add(db, sourcePath == null ? L.T("حذف صورة البطاقة") : L.T("إرفاق صورة البطاقة"), inv.Number);
        db.SaveChanges();
        // The old file is deleted only after the database save succeeds, and only if the stored
        // path actually changed.
        if (oldFile != null && oldFile != inv.IdImage) AttachmentService.Delete(oldFile);
    }

    /// <summary>Ledger entries an invoice posted, grouped by account with net amounts (cash/card/transfer/tamara/tabby/credit).</summary>
    public static List<(string Account, decimal Amount)> AccountMovesFor(int invoiceId)
    {
        using var db = Db.Create();
        // Rows are grouped in memory after ToList. Accounts whose entries net to zero are dropped,
        // for example when a posting and its reversal cancel each other after a void.
        return db.AccountMoves.Include(m => m.Account)
            .Where(m => m.RefType == "invoice" && m.RefId == invoiceId)
            .ToList()
            .GroupBy(m => m.Account.Name)
            .Select(g => (Account: g.Key, Amount: g.Sum(m => m.Amount)))
            .Where(x => x.Amount != 0)
            .ToList();
    }

    /// <summary>
    /// Lookup order is: explicit CustomerId, which throws if missing; then an exact phone match;
    /// then a new customer. A new customer is created only when both name and phone are given, and
    /// otherwise the invoice has no customer.
    /// </summary>
    private static Customer? ResolveCustomer(DahabDbContext db, InvoiceRequest r)
    {
        if (r.CustomerId.HasValue) return db.Customers.First(c => c.Id == r.CustomerId.Value);
        var phone = r.CustomerPhone?.Trim();
        if (!string.IsNullOrEmpty(phone))
        {
            var existing = db.Customers.FirstOrDefault(c => c.Phone == phone);
            if (existing != null)
            {
                // A new ID scan fills what the customer record didn't have before
                if (string.IsNullOrWhiteSpace(existing.NationalId) && !string.IsNullOrWhiteSpace(r.CustomerNationalId))
                    existing.NationalId = r.CustomerNationalId.Trim();
                if (string.IsNullOrWhiteSpace(existing.TaxId) && !string.IsNullOrWhiteSpace(r.CustomerTaxId))
                    existing.TaxId = r.CustomerTaxId.Trim();
                return existing;
            }
        }
        // Returns null when the name or phone is missing. The caller then keeps whatever name and
        // phone text were entered, without a customer record.
        if (string.IsNullOrWhiteSpace(r.CustomerName) || string.IsNullOrEmpty(phone)) return null;
        var c = new Customer
        {
            Name = r.CustomerName.Trim(),
            Phone = phone,
            NationalId = r.CustomerNationalId?.Trim(),
            TaxId = string.IsNullOrWhiteSpace(r.CustomerTaxId) ? null : r.CustomerTaxId.Trim(),
            CreatedAt = DateTime.Now,
        };
        db.Customers.Add(c);
        db.SaveChanges();
        return c;
    }

    private static string NextNumber(DahabDbContext db, InvoiceType type, DateTime date)
    {
        // The prefix is the sale or purchase prefix followed by the four-digit year, so numbering
        // restarts each year.
        var prefix = (type == InvoiceType.Sale ? EInvoiceService.SalePrefix : EInvoiceService.PurchasePrefix) + $"-{date:yyyy}-";
        var count = db.Invoices.Count(i => i.Number.StartsWith(prefix));
        string number;
        // Starts from the count of numbers with this prefix and steps up until a free number is
        // found, zero-padded to six digits. For example, with 41 existing numbers it tries 000042
        // first and skips any that are already taken.
        do { count++; number = $"{prefix}{count:D6}"; } while (db.Invoices.Any(i => i.Number == number));
        return number;
    }

    /// <summary>Void an invoice: stock is put back (sale → restock, purchase → removed).</summary>
    public static void VoidInvoice(int invoiceId, string reason, string approvedBy)
    {
        // A void needs a reason, and the reason is stored and audited.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException(L.T("اكتب سبب الإلغاء"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();

        var invoice = db.Invoices.Include(i => i.Lines).First(i => i.Id == invoiceId);
        if (invoice.Status == InvoiceStatus.Voided) throw new InvalidOperationException(L.T("الفاتورة ملغاة بالفعل"));

        // A credit sale can't be voided once payments collected exceed the customer's other open credit
        if (invoice.CustomerId != null && invoice.CreditAmount > 0)
        {
            // Sums CreditAmount over all of the customer's active invoices, this one included, and
            // sums all of the customer's payments. For example, with 5000 of active credit, 2000
            // of it on this invoice, collecting 3500 gives -500 and blocks the void, while
            // collecting 3000 gives 0 and allows it.
            var sold = db.Invoices.Where(i => i.CustomerId == invoice.CustomerId && i.Status == InvoiceStatus.Active).Select(i => i.CreditAmount).ToList().Sum();
            var collected = db.CustomerPayments.Where(p => p.CustomerId == invoice.CustomerId).Select(p => p.Amount).ToList().Sum();
            if (sold - invoice.CreditAmount - collected < 0)          // part of this invoice's own credit was already collected
                throw new InvalidOperationException(L.T("تم تحصيل جزء من آجل هذه الفاتورة — راجع حساب العميل قبل الإلغاء"));
        }

        foreach (var line in invoice.Lines)
        {
            var karat = db.Karats.First(k => k.Id == line.KaratId);
            if (line.Direction == LineDirection.Sell)
            {
                // The weight goes back into stock at the cost per gram it left at, taken from the
                // GoldCost recorded when the line was sold.
                var price = line.NetWeight > 0 ? line.GoldCost / line.NetWeight : 0;
                InventoryService.AddMovement(db, karat, line.NetWeight, MovementReason.SaleVoid, price, line.ItemId, "Invoice", invoice.Id, L.F("إلغاء {0}", invoice.Number));
                if (line.ItemId != null)
                {
                    var item = db.Items.First(i => i.Id == line.ItemId.Value);
                    // The piece becomes sellable again and loses its link to this invoice.
                    item.Status = ItemStatus.InStock; item.SoldAt = null; item.SoldInvoiceId = null;
                }
            }
            else
            {
                // Gold bought on a voided purchase is taken back out of stock by the same net
                // weight.
                InventoryService.AddMovement(db, karat, -line.NetWeight, MovementReason.PurchaseVoid, null, null, "Invoice", invoice.Id, L.F("إلغاء {0}", invoice.Number));
            }
        }

        // A sale already reported for tax is corrected by a credit note, so the e-invoice link must be ready
        var reported = db.TaxDocs.Any(d => d.InvoiceId == invoice.Id && d.Kind == "invoice" && d.Status != "rejected");
        // Ready returns an empty string when the e-invoice link is usable. Throwing here leaves
        // the stock changes above uncommitted.
        if (reported && EInvoiceService.Ready() != "")
            throw new InvalidOperationException(L.T("الفاتورة متبعتة للضرايب والربط مش جاهز دلوقتي — كمّل إعداد الفاتورة الإلكترونية الأول عشان يطلع إشعار دائن"));

        invoice.Status = InvoiceStatus.Voided;
        invoice.VoidedAt = DateTime.Now;
        invoice.VoidedBy = approvedBy;
        invoice.VoidReason = reason.Trim();
        // Reverses every ledger entry this invoice posted, which is why AccountMovesFor can show
        // net zero afterwards.
        AccountService.Reverse(db, "invoice", invoice.Id, L.F("إلغاء {0}", invoice.Number));
        AuditService.Add(db, L.T("إلغاء فاتورة"), L.F("{0} — {1:N2} — السبب: {2} — بواسطة {3}", invoice.Number, invoice.NetTotal, reason, approvedBy));
        db.SaveChanges();                                                            // void and audit row are saved together
        // The credit note row is queued in the same transaction as the void.
        if (reported) EInvoiceService.Issue(db, invoice, "credit", null, reason.Trim());
        tx.Commit();
        if (reported) EInvoiceService.ProcessInBackground();
    }

    public static List<Invoice> GetInvoices(DateTime from, DateTime to, string? search, bool includeVoided)
    {
        using var db = Db.Create();
        // The end of the range is exclusive, at midnight after the to day. For example, from day 3
        // to day 5 matches CreatedAt at or after day 3 midnight and before day 6 midnight, and any
        // time part of from is dropped.
        var end = to.Date.AddDays(1);
        var q = db.Invoices.Include(i => i.Lines).Where(i => i.CreatedAt >= from.Date && i.CreatedAt < end);
        if (!includeVoided) q = q.Where(i => i.Status == InvoiceStatus.Active);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The search text matches part of the invoice number, customer name, customer phone or
            // cashier name.
            q = q.Where(i => i.Number.Contains(s) || (i.CustomerName != null && i.CustomerName.Contains(s))
                          || (i.CustomerPhone != null && i.CustomerPhone.Contains(s)) || i.UserName.Contains(s));
        }
        // Newest first by Id. The split query loads the lines in a separate query instead of one
        // joined result.
        return q.OrderByDescending(i => i.Id).AsSplitQuery().ToList();
    }

    public static Invoice GetInvoice(int id)
    {
        using var db = Db.Create();
        // First throws when no invoice has this Id.
        return db.Invoices.Include(i => i.Lines).First(i => i.Id == id);
    }

    public static List<Invoice> GetRecent(int take)
    {
        using var db = Db.Create();
        // Returns the latest take invoices by Id, with their lines loaded.
        return db.Invoices.Include(i => i.Lines).OrderByDescending(i => i.Id).Take(take).AsSplitQuery().ToList();
    }
}
