/*
 * Drives the suppliers screen. It loads the supplier list filtered by Search, fills the edit form
 * and the supplier's pieces from the selected supplier, and shows that supplier's ledger statement
 * with gold (21-equivalent) and money balances. It also records and deletes ledger moves and
 * exports the statement to Excel. Selected is the shared hub: changing it runs OnSelectedChanged,
 * which reloads the statement, pieces and edit fields. Every service call that writes data runs
 * through Guard.Run, and when that returns false the method stops and leaves the screen's inputs
 * as they were.
 */
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class SuppliersViewModel : ObservableObject
{
    public bool CanManage => Session.Can(Perm.InventoryManage);
    public bool CanSeeCost => Session.Can(Perm.InventoryCost);
    /// <summary>
    /// Unlike the two properties above, which query Session on every read, this one is evaluated
    /// once when the view model is created.
    /// </summary>
    public bool CanLedger { get; } = Session.Can(Perm.SuppliersLedger);

    [ObservableProperty] private List<SupplierStatementRow> _statement = [];
    [ObservableProperty] private SupplierStatementRow? _selectedMove;
    [ObservableProperty] private string _balanceText = "";

    // تسجيل حركة على حساب المورد
    public List<Option<string>> OpKinds { get; } =
    [
        new("gold_in", L.T("استلام ذهب من المورد (يدخل المخزون)")),
        new("gold_out", L.T("تسليم ذهب للمورد (يخرج من المخزون)")),
        new("charge", L.T("مصنعية / فاتورة على المحل")),
        new("payment", L.T("دفعة للمورد")),
        new("receipt", L.T("استلام فلوس من المورد")),
        new("settle", L.T("تسوية رصيد الذهب بفلوس")),
        new("opening", L.T("رصيد افتتاحي")),
    ];
    /// <summary>
    /// Setting this runs OnOpKindChanged, which refreshes every Show* flag and label that depends
    /// on Kind.
    /// </summary>
    [ObservableProperty] private Option<string>? _opKind;
    [ObservableProperty] private Karat? _opKarat;
    [ObservableProperty] private decimal _opWeight;
    [ObservableProperty] private decimal _opAmount;
    [ObservableProperty] private decimal _opPrice;
    [ObservableProperty] private string _opNotes = "";
    // عندهم فلوس الحركات النقدية، والبنك كمان
    [ObservableProperty] private Option<int?>? _opAccount;
    [ObservableProperty] private Option<PaymentMethod>? _opMethod;

    public List<Karat> Karats { get; } = PriceService.GetKarats(activeOnly: true);
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    public List<Option<PaymentMethod>> PaymentMethods => Options.PaymentMethods;

    /// <summary>
    /// An empty Kind, when no kind is chosen, makes all the Show* flags below false.
    /// </summary>
    public string Kind => OpKind?.Value ?? "";
    public bool ShowKarat => Kind is "gold_in" or "gold_out";
    public bool ShowWeight => Kind is "gold_in" or "gold_out" or "settle" or "opening";
    /// <summary>
    /// For gold_in the amount field is the optional making charge, as AmountLabel shows, while
    /// settle uses weight and price only.
    /// </summary>
    public bool ShowAmount => Kind is "gold_in" or "charge" or "payment" or "receipt" or "opening";
    public bool ShowPrice => Kind == "settle";
    public bool ShowAccount => Kind is "payment" or "receipt";
    public string WeightLabel => Kind switch
    {
        "settle" => L.T("الوزن (مكافئ 21)"),
        "opening" => L.T("رصيد الذهب بمكافئ 21 (موجب = علينا، سالب = لينا)"),
        _ => L.T("الوزن (جم)")
    };
    public string AmountLabel => Kind switch
    {
        "gold_in" => L.T("المصنعية (اختياري)"),
        "opening" => L.T("رصيد الفلوس (موجب = علينا، سالب = لينا)"),
        _ => L.T("المبلغ")
    };

    /// <summary>
    /// Defaults to the first kind and to karat "21", falling back to the first active karat or
    /// null. Load runs while Selected is still null, so no supplier starts selected.
    /// </summary>
    public SuppliersViewModel()
    {
        OpKind = OpKinds[0];
        OpKarat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault();
        OpAccount = AccountChoices[0];
        OpMethod = PaymentMethods[0];
        Load();
    }

    partial void OnOpKindChanged(Option<string>? value)
    {
        // The Show* flags and labels are computed from OpKind, so they must be re-notified by hand
        // for the bindings to update.
        foreach (var p in new[]
        {
            nameof(Kind), nameof(ShowKarat), nameof(ShowWeight), nameof(ShowAmount),
            nameof(ShowPrice), nameof(ShowAccount), nameof(WeightLabel), nameof(AmountLabel)
        }) OnPropertyChanged(p);
        // For settle, weight is prefilled with the size of the supplier's gold-21 balance and
        // price with the 21 karat buy price. For example, a balance of -12.5 gives 12.5. With no
        // supplier selected the weight becomes 0.
        if (value?.Value == "settle")
        {
            var b = Selected == null ? null : SupplierLedgerService.Balance(Selected.Supplier.Id);
            OpWeight = Math.Abs(b?.Gold21 ?? 0);
            OpPrice = Karats.FirstOrDefault(k => k.Name == "21")?.BuyPrice ?? 0;
        }
    }

    /// <summary>
    /// Clears the statement when there is no selection or no ledger permission. Otherwise
    /// BalanceText is built from the last row's running balances, and an empty statement shows zero
    /// for both.
    /// </summary>
    private void LoadStatement()
    {
        if (Selected == null || !CanLedger)
        {
            Statement = [];
            BalanceText = "";
            return;
        }
        Statement = SupplierLedgerService.Statement(Selected.Supplier.Id);
        var last = Statement.LastOrDefault();
        BalanceText = L.F("الذهب: {0} — الفلوس: {1}",
            SupplierLedgerService.GoldText(last?.Gold21Balance ?? 0),
            SupplierLedgerService.MoneyText(last?.MoneyBalance ?? 0));
    }

    /// <summary>
    /// Sends the move to a different ledger call for each kind. On success only weight, amount and
    /// notes are reset, so karat, price, account and method carry over to the next move.
    /// </summary>
    [RelayCommand]
    private void RecordMove()
    {
        if (Selected == null || OpKind == null) return;
        var id = Selected.Supplier.Id;
        if (!Guard.Run(() =>
        {
            switch (Kind)
            {
                case "gold_in":
                    // Thrown inside the Guard.Run lambda, so it stops the move the same way a
                    // service failure does, and nothing is recorded or reset.
                    if (OpKarat == null) throw new InvalidOperationException(L.T("اختر العيار"));
                    SupplierLedgerService.ReceiveGold(id, OpKarat.Id, OpWeight, OpAmount, 0, OpNotes);
                    break;
                case "gold_out":
                    if (OpKarat == null) throw new InvalidOperationException(L.T("اختر العيار"));
                    SupplierLedgerService.DeliverGold(id, OpKarat.Id, OpWeight, OpNotes);
                    break;
                case "settle":
                    SupplierLedgerService.Settle(id, OpWeight, OpPrice, OpNotes);
                    break;
                case "opening":
                    SupplierLedgerService.Opening(id, OpWeight, OpAmount, OpNotes);
                    break;
                // Covers charge, payment and receipt. The kind string itself tells MoneyMove which
                // one it is, and the method falls back to Cash when none is chosen.
                default:
                    SupplierLedgerService.MoneyMove(id, Kind, OpAmount, OpAccount?.Value,
                        OpMethod?.Value ?? PaymentMethod.Cash, OpNotes);
                    break;
            }
        })) return;
        OpWeight = OpAmount = 0;
        OpNotes = "";
        Load();
        Dialogs.Info(L.T("تم تسجيل الحركة"));
    }

    [RelayCommand]
    private void DeleteMove()
    {
        // Only rows flagged CanDelete can be removed. The confirmation warns that gold goes back
        // into or out of stock and that money gets a reversing cash entry.
        if (SelectedMove == null || !SelectedMove.CanDelete) return;
        if (!Dialogs.Confirm(L.F("حذف الحركة «{0}» بتاريخ {1:yyyy/MM/dd}؟\nلو فيها ذهب هيرجع للمخزون أو يخرج منه، ولو فيها فلوس هيتعمل قيد عكسي في الخزنة.",
            SelectedMove.KindName, SelectedMove.Date))) return;
        if (Guard.Run(() => SupplierLedgerService.Delete(SelectedMove.Move.Id))) Load();
    }

    /// <summary>
    /// Exports the rows currently in Statement, which is empty without ledger permission. Zero
    /// weight, gold-21 and money cells are written blank, but both balances are always written.
    /// </summary>
    [RelayCommand]
    private void ExportStatement()
    {
        if (Selected == null) return;
        var t = new DataTable();
        foreach (var c in new[]
        {
            L.T("التاريخ"), L.T("الحركة"), L.T("العيار"), L.T("الوزن"), L.T("مكافئ 21"),
            L.T("فلوس"), L.T("رصيد الذهب"), L.T("رصيد الفلوس"), L.T("البيان")
        }) t.Columns.Add(c);
        foreach (var s in Statement)
            t.Rows.Add(s.Date.ToString("yyyy/MM/dd"), s.KindName, s.KaratName,
                s.Weight == 0 ? "" : s.Weight.ToString("0.000"),
                s.Gold21 == 0 ? "" : s.Gold21.ToString("0.000"),
                s.Money == 0 ? "" : s.Money.ToString("N2"),
                s.Gold21Balance.ToString("0.000"), s.MoneyBalance.ToString("N2"), s.Notes);
        ExcelExporter.Export(new ReportResult
        {
            Title = L.F("كشف حساب المورد {0}", Selected.Supplier.Name),
            Period = DateTime.Today.ToString("yyyy/MM/dd"),
            Table = t,
            Summary = [new SummaryItem(L.T("الرصيد"), BalanceText, true)],
        });
    }

    // ===== الموردين =====
    [ObservableProperty] private List<SupplierSummary> _suppliers = [];
    [ObservableProperty] private SupplierSummary? _selected;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<SupplierPieceRow> _pieces = [];
    [ObservableProperty] private string _piecesSummary = "";
    /// <summary>
    /// Each entry is formatted as "name (piece count)", which Register later strips back to the
    /// name.
    /// </summary>
    [ObservableProperty] private List<string> _unregistered = [];

    // تحرير
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editPhone = "";
    [ObservableProperty] private string _editAddress = "";
    [ObservableProperty] private string _editNotes = "";
    [ObservableProperty] private bool _editActive = true;

    /// <summary>
    /// When the selection is cleared, pieces are cleared but the edit fields are kept, and New
    /// resets those itself. Each piece's cost is NetWeight × CostPerGram + CostMaking, rounded to 2
    /// places; for example 10 × 3000 + 500 = 30500. The total cost is added to the summary only
    /// when CanSeeCost is true.
    /// </summary>
    partial void OnSelectedChanged(SupplierSummary? value)
    {
        LoadStatement();
        if (value == null) { Pieces = []; PiecesSummary = ""; return; }
        var s = value.Supplier;
        (EditId, EditName, EditPhone, EditAddress, EditNotes, EditActive) =
            (s.Id, s.Name, s.Phone ?? "", s.Address ?? "", s.Notes ?? "", s.IsActive);
        var pieces = SupplierService.GetPieces(s.Id);
        Pieces = pieces.Select(i => new SupplierPieceRow(i, i.Karat?.Name ?? "", L.T(i.Category?.Name ?? ""),
            Display.Of(i.Status), Math.Round(i.NetWeight * i.CostPerGram + i.CostMaking, 2))).ToList();
        PiecesSummary = L.F("{0} قطعة — {1:N3} جم صافي — {2} بالمخزن",
            pieces.Count, pieces.Sum(i => i.NetWeight), pieces.Count(i => i.Status == ItemStatus.InStock)) +
            (CanSeeCost ? " — " + L.F("التكلفة {0:N2}", Pieces.Sum(p => p.TotalCost)) : "");
    }

    [RelayCommand]
    private void Load()
    {
        // The id is taken before the list is replaced, because the new list holds new objects.
        // Reassigning Selected fires OnSelectedChanged, so the statement and pieces refresh. It
        // also clears the selection if the supplier is inactive or no longer matches Search.
        var id = Selected?.Supplier.Id;
        Suppliers = SupplierService.GetSummaries(Search, includeInactive: false);
        Unregistered = SupplierService.UnregisteredNames().Select(x => $"{x.Name} ({x.Pieces})").ToList();
        Selected = Suppliers.FirstOrDefault(s => s.Supplier.Id == id);
    }

    [RelayCommand]
    private void New()
    {
        // Clearing Selected first matters, because OnSelectedChanged with null does not reset the
        // edit fields; the lines below do.
        Selected = null;
        EditId = 0;
        (EditName, EditPhone, EditAddress, EditNotes, EditActive) = ("", "", "", "", true);
    }

    [RelayCommand]
    private void Register(string text)
    {
        New();
        // Cuts at the last " (", so parentheses inside the name survive. For example, "North (A)
        // (4)" becomes "North (A)".
        EditName = text.Contains(" (") ? text[..text.LastIndexOf(" (", StringComparison.Ordinal)] : text;
    }

    [RelayCommand]
    private void Save()
    {
        var (res, linked) = (new Supplier(), 0);
        // The tuple is assigned inside the lambda, so res and linked keep their placeholder values
        // if Guard.Run fails.
        if (!Guard.Run(() => (res, linked) = SupplierService.Save(new Supplier
        {
            Id = EditId, Name = EditName, Phone = EditPhone, Address = EditAddress,
            Notes = EditNotes, IsActive = EditActive
        }))) return;
        Load();
        // Load only reselects the previous id, so a newly inserted supplier is selected here by
        // the id that Save returned.
        Selected = Suppliers.FirstOrDefault(s => s.Supplier.Id == res.Id);
        // The message mentions the linked count only when pieces that had this supplier's name
        // typed on them were attached to it.
        Dialogs.Info(L.T("تم حفظ المورد") + (linked > 0 ? " — " + L.F("واتربطت بيه {0} قطعة كان اسمه مكتوب فيها", linked) : ""));
    }

    [RelayCommand]
    private void Delete()
    {
        // Zero means nothing is saved yet, so there is nothing to delete.
        if (EditId == 0 || !Dialogs.Confirm(L.T("حذف المورد؟"))) return;
        if (!Guard.Run(() => SupplierService.Delete(EditId))) return;
        New();
        Load();
    }
}
