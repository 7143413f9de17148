/*
 * Lists invoices for a date range, search text and voided filter through SalesService, with a
 * summary of the active ones, and offers commands to issue an e-invoice, view or attach a customer
 * ID image, reprint and void. Changing Selected refreshes the tax documents, the issue permission,
 * the ID-image flag and the account line. Load replaces the Invoices list, so commands that change
 * an invoice reload and then look the selection up again by id. The constructor runs Load once at
 * startup.
 */
using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>The store's invoice archive: browse by date range, inspect, reprint, void.</summary>
public partial class InvoicesViewModel : ObservableObject
{
    [ObservableProperty] private DateTime _from = DateTime.Today;
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeVoided = true;
    /// <summary>
    /// Only Load assigns this list in the code here; it is replaced as a whole, never edited in
    /// place.
    /// </summary>
    [ObservableProperty] private List<Invoice> _invoices = [];
    [ObservableProperty] private Invoice? _selected;
    [ObservableProperty] private string _summary = "";
    /// <summary>e-invoice copies of the selected sale (regular + refund memos, with status).</summary>
    [ObservableProperty] private List<TaxDocRow> _taxDocs = [];
    [ObservableProperty] private bool _canIssueTax;
    [ObservableProperty] private string _accountsLine = "";

    /// <summary>
    /// Runs on every change of Selected, including the reselection after a reload. A null value
    /// empties TaxDocs and AccountsLine and makes CanIssueTax false.
    /// </summary>
    partial void OnSelectedChanged(Invoice? value)
    {
        // TaxDocs is assigned first because the CanIssueTax test below reads it.
        TaxDocs = value == null ? [] : EInvoiceService.DocsFor(value.Id).Select(d => new TaxDocRow(d)).ToList();
        // Issue a full VAT invoice only when the box is on, the send is allowed, the invoice is a
        // live sale, and the fiscal copy hasn't already been issued.
        CanIssueTax = value != null && value.Type == InvoiceType.Sale && value.Status == InvoiceStatus.Active
            && EInvoiceService.On && Session.Can(Perm.EInvoiceManage)
            && !TaxDocs.Any(d => d.Doc.Kind == "invoice" && d.Doc.Status != EInvoiceService.Rejected);
        // HasIdImage is true only when FullPath returns a path for the stored image name.
        HasIdImage = AttachmentService.FullPath(value?.IdImage) != null;
        // Each move is a tuple: Account is printed as the label and Amount as an amount like
        // 1,250.00.
        var moves = value == null ? [] : SalesService.AccountMovesFor(value.Id);
        // With no moves the line is empty, so the view shows nothing rather than a bare label.
        AccountsLine = moves.Count == 0 ? ""
            : L.T("الحسابات: ") + string.Join(L.T("، "), moves.Select(m => $"{m.Account} {m.Amount:#,0.00}"));
    }

    [RelayCommand]
    private void IssueTax()
    {
        if (Selected == null) return;
        if (!Dialogs.Confirm(L.T("إصدار فاتورة ضريبية وإرسالها؟ الرقم الضريبي اللي هيطلع مايتلغيش بعد كده."))) return;
        TaxDoc? doc = null;
        var id = Selected.Id;
        // The id is copied before the call, and success needs both a true result from Guard.Run
        // and a document from the lambda. IssueLater only queues the document; ProcessInBackground
        // then starts the sending.
        if (Guard.Run(() => doc = EInvoiceService.IssueLater(id)) && doc != null)
        {
            EInvoiceService.ProcessInBackground();
            Dialogs.Info(L.F("تم إصدار الفاتورة الضريبية {0}", doc.Number));
            Load();
            // Reselecting by id makes OnSelectedChanged rebuild TaxDocs and CanIssueTax for the
            // reloaded invoice.
            Selected = Invoices.FirstOrDefault(i => i.Id == id);
        }
    }

    /// <summary>Whether the invoice carries a copy of the customer's ID.</summary>
    [ObservableProperty] private bool _hasIdImage;
    /// <summary>Who may attach the ID copy (invoice already saved): sales / purchase / void rights.</summary>
    public bool CanAttachId { get; } = Session.Can(Perm.PosSell) || Session.Can(Perm.PosBuy) || Session.Can(Perm.InvoicesVoid);

    [RelayCommand]
    private void ShowIdImage()
    {
        var path = AttachmentService.FullPath(Selected?.IdImage);
        if (path == null) return;
        // Shell execute opens the file in the program the system associates with its type.
        Guard.Run(() => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
    }

    [RelayCommand]
    private void AttachIdImage()
    {
        if (Selected == null || !CanAttachId) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("اختر صورة بطاقة العميل"),
            Filter = L.T("صور") + " (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
        };
        // ShowDialog returns a nullable bool, so only an explicit true goes on.
        if (dialog.ShowDialog() != true) return;
        var id = Selected.Id;
        // When SetIdImage fails, Guard.Run returns false and the list is left as it was.
        if (!Guard.Run(() => SalesService.SetIdImage(id, dialog.FileName))) return;
        Load();
        Selected = Invoices.FirstOrDefault(i => i.Id == id); // keep the detail panel on this invoice
    }

    public InvoicesViewModel()
    {
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        Invoices = SalesService.GetInvoices(From, To, Search, IncludeVoided);
        // Only Active invoices count toward the summary, so voided rows shown by IncludeVoided add
        // nothing to the totals.
        var live = Invoices.Where(i => i.Status == InvoiceStatus.Active).ToList();
        Summary = L.F("{0} فاتورة سارية — مبيعات {1:#,0.00} — مشتريات {2:#,0.00} — صافي {3:#,0.00}",
            live.Count, live.Sum(i => i.SaleTotal), live.Sum(i => i.PurchaseTotal), live.Sum(i => i.NetTotal));
    }

    [RelayCommand]
    private void Range(string key)
    {
        // Both dates are set together before one Load. On day 10 of a month, "week" gives day 4 to
        // day 10, seven days counting both ends. An unknown key keeps the range but still reloads.
        var today = DateTime.Today;
        (From, To) = key switch
        {
            "today" => (today, today),
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (today.AddDays(-6), today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (From, To),
        };
        Load();
    }

    [RelayCommand]
    private void Reprint()
    {
        if (Selected == null) return;
        // The invoice is fetched again by id, so the print comes from a fresh copy and not from
        // the list row.
        Guard.Run(() => Infrastructure.PrintService.PrintInvoice(SalesService.GetInvoice(Selected!.Id)));
    }

    [RelayCommand]
    private void Void()
    {
        if (Selected == null) return;
        if (Selected.Status == InvoiceStatus.Voided)
        {
            Dialogs.Error(L.T("الفاتورة ملغاة بالفعل"));
            return;
        }
        // Authorize returns who approved the void, or null on cancel. A cancel here, a blank
        // reason or a declined confirmation each stops with nothing changed.
        var by = Dialogs.Authorize(Perm.InvoicesVoid, L.F("إلغاء الفاتورة {0} بقيمة {1:N2}", Selected.Number, Selected.NetTotal));
        if (by == null) return;
        var reason = Dialogs.Prompt(L.T("إلغاء فاتورة"), L.F("سبب إلغاء الفاتورة {0}", Selected.Number));
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (!Dialogs.Confirm(L.T("سيتم إرجاع الذهب للمخزون وعكس كل قيود الفاتورة. متابعة؟"))) return;
        // Decide before voiding whether the sale was actually sent, to mention the credit memo.
        var sentSale = TaxDocs.Any(d => d.Doc.Kind == "invoice" && d.Doc.Status != EInvoiceService.Rejected);
        if (Guard.Run(() => SalesService.VoidInvoice(Selected!.Id, reason, by)))
        {
            Dialogs.Info(L.T("تم إلغاء الفاتورة وعكس قيودها")
                + (sentSale ? "\n" + L.T("ولأنها متبعتة للضرايب هيطلع لها إشعار دائن (مرتجع) تلقائياً.") : ""));
            // Unlike IssueTax and AttachIdImage, this reload does not set Selected again.
            Load();
        }
    }
}
