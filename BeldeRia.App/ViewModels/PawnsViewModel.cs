/*
 * The screen lists pawns by a chosen filter and search text, shows a summary of open pawns, and
 * collects the fields for a new pawn. Load runs when the screen opens and whenever Filter changes;
 * it queries PawnService and wraps each result in a PawnRow carrying its karat name. Create,
 * Redeem, Forfeit and Cancel each ask the user through Dialogs first, then run the service call
 * inside Guard.Run. Create, Forfeit and Cancel reload the list only when Guard.Run returns true,
 * and Redeem reloads after a successful call. The actions on existing pawns work on the selected
 * row and return early when no row is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class PawnsViewModel : ObservableObject
{
    /// <summary>
    /// Negative values are pseudo-filters that Load interprets: -1 lists open pawns, -3 lists open
    /// pawns and then keeps only those with IsDue, and -2 lists every status. Non-negative values
    /// are cast to PawnStatus.
    /// </summary>
    public List<Option<int>> Filters { get; } = new()
    {
        new(-1, L.T("المفتوحة")),
        new(-3, L.T("جه ميعادها")),        // مفتوحة وتاريخها عدّى — بيلاقيها لوحده من لستة المفتوحة
        new((int)PawnStatus.Active, Display.Of(PawnStatus.Active)),
        new((int)PawnStatus.Redeemed, Display.Of(PawnStatus.Redeemed)),
        new((int)PawnStatus.Forfeited, Display.Of(PawnStatus.Forfeited)),
        new(-2, L.T("الكل"))
    };

    public List<Karat> Karats { get; } = PriceService.GetKarats(true);
    public List<Option<PawnKind>> Kinds { get; } = Enum.GetValues<PawnKind>()
        .Select(k => new Option<PawnKind>(k, Display.Of(k))).ToList();
    public List<Option<int?>> Accounts { get; } = Options.AccountChoices();

    /// <summary>نوع العقد بيتحكم في الواجهة: فرق اختياري ولا رسوم مطلوبة بعمايلها.</summary>
    public bool IsFee => Kind?.Value == PawnKind.Fee;
    public string FeeLabel => IsFee ? L.T("الرسوم الإدارية") : L.T("فرق إعادة الشراء (اختياري)");
    public string FeeHint => IsFee
        ? L.T("العميل بيرجّع المبلغ + الرسوم وقت الاسترداد، والرسوم بتدخل الدرج كإيراد.")
        : L.T("المحل بيشتري الذهب بالمبلغ، والعميل بيرجّعه بالمبلغ + الفرق. لو سبته صفر: بسعر البيع يوم الاسترداد.");

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private Option<int>? _filter;
    partial void OnFilterChanged(Option<int>? value) => Load();
    [ObservableProperty] private List<PawnRow> _pawns = new();
    [ObservableProperty] private PawnRow? _selected;
    [ObservableProperty] private string _summary = "";

    // إنشاء رهن جديد
    [ObservableProperty] private Option<PawnKind>? _kind;
    /// <summary>
    /// IsFee, FeeLabel and FeeHint are computed from Kind and raise no notifications of their own,
    /// so they are raised here or bound labels would go stale.
    /// </summary>
    partial void OnKindChanged(Option<PawnKind>? value)
    {
        OnPropertyChanged(nameof(IsFee));
        OnPropertyChanged(nameof(FeeLabel));
        OnPropertyChanged(nameof(FeeHint));
    }
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _idNumber = "";
    [ObservableProperty] private Karat? _karat;
    /// <summary>
    /// SuggestText reads Karat and Weight, so a change to either one re-raises it.
    /// </summary>
    partial void OnKaratChanged(Karat? value) => OnPropertyChanged(nameof(SuggestText));
    [ObservableProperty] private decimal _weight;
    partial void OnWeightChanged(decimal value) => OnPropertyChanged(nameof(SuggestText));
    [ObservableProperty] private int _pieces = 1;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private decimal _fee;
    /// <summary>
    /// The one-month default is set once and is not reset after Create.
    /// </summary>
    [ObservableProperty] private DateTime? _dueDate = DateTime.Today.AddMonths(1);
    [ObservableProperty] private Option<int?>? _account;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _printReceipt = true;
    [ObservableProperty] private string _customerInfo = "";

    /// <summary>
    /// This is empty unless a karat is chosen and the weight is positive, which is the same check
    /// UseSuggested makes before copying the value into Amount.
    /// </summary>
    public string SuggestText => Karat != null && Weight > 0
        ? L.F("المقترح بسعر الشراء الحالي: {0:#,0.##}", PawnService.SuggestedAmount(Karat, Weight)) : "";

    public PawnsViewModel()
    {
        Filter = Filters[0];
        Kind = Kinds[0];
        Account = Accounts[0];
        // Karat "21" is preferred; otherwise the first karat is used, or null when the list is
        // empty.
        Karat = Karats.FirstOrDefault(k => k.Name == "21") ?? Karats.FirstOrDefault();
        Load();
    }

    /// <summary>
    /// A karat id missing from Karats is looked up in the GetKarats(false) list, and the result is
    /// an empty string when neither list has it.
    /// </summary>
    string KaratName(int id) => Karats.FirstOrDefault(k => k.Id == id)?.Name
        ?? PriceService.GetKarats(false).FirstOrDefault(k => k.Id == id)?.Name ?? "";

    [RelayCommand]
    void Load()
    {
        // A null filter is treated as -1. Example: -2 passes a null status with the open flag
        // false, so all pawns are returned. -3 passes a null status with the open flag true, and
        // the result is then narrowed to due pawns.
        int f = Filter?.Value ?? -1;
        List<Pawn> rows = PawnService.List(
            f < 0 ? null : (PawnStatus?)f, Search, f == -1 || f == -3);
        if (f == -3)
            rows = rows.Where(p => p.IsDue).ToList(); // جه ميعادها اللي محتاجة متابعة
        Pawns = rows.Select(p => new PawnRow(p, KaratName(p.KaratId))).ToList();
        // The summary comes from PawnService.Summary and ignores the current filter and search.
        // The due part is appended only when DueCount is above zero.
        var s = PawnService.Summary();
        Summary = L.F("{0} رهن مفتوح — {1:N3} جم — مبالغ عند العملاء {2:N2}", s.Count, s.Weight, s.Amount)
                  + (s.DueCount > 0 ? " — " + L.F("{0} جه ميعادها", s.DueCount) : "");
    }

    /// <summary>بنجيب العميل من رقم المحمول لو موجود.</summary>
    [RelayCommand]
    void LookupCustomer()
    {
        if (string.IsNullOrWhiteSpace(Phone)) return;
        Customer? c = CustomerService.FindByPhone(Phone.Trim());
        // Name and national id are filled only when their fields are blank, so values the user has
        // already typed are kept.
        if (c is not null && string.IsNullOrWhiteSpace(Name))
            Name = c.Name;
        if (c is not null && string.IsNullOrWhiteSpace(IdNumber) && !string.IsNullOrWhiteSpace(c.NationalId))
            IdNumber = c.NationalId;
        var open = PawnService.OpenFor(Phone);
        CustomerInfo = (c is null ? L.T("عميل جديد") : L.T("عميل مسجل"))
                       + (open.Count > 0 ? " — " + L.F("عنده {0} رهن مفتوح ({1:N2})", open.Count, open.Sum(p => p.Amount)) : "");
    }

    [RelayCommand]
    void UseSuggested()
    {
        if (Karat != null && Weight > 0)
            Amount = PawnService.SuggestedAmount(Karat, Weight);
    }

    [RelayCommand]
    void Create()
    {
        // Confirmation is asked only when Amount is above zero. A zero amount goes straight to
        // creation, and declining the dialog saves nothing.
        if (Amount > 0 && !Dialogs.Confirm(L.F("صرف {0:N2} {1} للعميل {2} مقابل {3:N3} جم عيار {4}؟",
                Amount, AppSettings.Currency, Name, Weight, Karat?.Name))) return;
        Pawn? p = null;
        // An unset Kind falls back to BuyBack and an unset Karat to id 0. A false return from
        // Guard.Run or a null pawn stops before printing and before the form is reset.
        if (!Guard.Run(() => p = PawnService.Create(new Pawn
            {
                CustomerName = Name, CustomerPhone = Phone, CustomerIdNumber = IdNumber,
                Kind = Kind?.Value ?? PawnKind.BuyBack,
                KaratId = Karat?.Id ?? 0, Weight = Weight, Pieces = Pieces,
                Description = Description, Amount = Amount, Fee = Fee, DueDate = DueDate, Notes = Notes
            }, Account?.Value)) || p is null)
            return;
        if (PrintReceipt)
            Guard.Run(() => PrintService.PrintPawn(p, Karat?.Name ?? ""));
        Dialogs.Info(L.F("تم تسجيل الرهن رقم {0}", p.Number));
        // Only the customer and item fields are cleared. Kind, Karat, DueDate, Account and
        // PrintReceipt carry over to the next entry.
        Name = Phone = Description = Notes = CustomerInfo = IdNumber = "";
        Weight = Amount = Fee = 0;
        Pieces = 1;
        Load();
    }

    [RelayCommand]
    void Redeem()
    {
        if (Selected is null) return;
        Pawn p = Selected.Pawn;
        if (!p.IsOpen)
        {
            Dialogs.Error(L.F("الرهن {0} مش مفتوح ({1})", p.Number, p.StatusName));
            return;
        }
        // The karat is looked up in the GetKarats(false) list and may be null when the id is not
        // there. A null result from PromptNumber means the user cancelled.
        decimal suggested = PawnService.SuggestedRedeem(p,
            PriceService.GetKarats(false).FirstOrDefault(k => k.Id == p.KaratId));
        string hint = p.Kind == PawnKind.Fee
            ? L.F("المبلغ المطلوب = {0:N2} (الأصل) + {1:N2} (رسوم) — بيدخل الحساب", p.Amount, p.Fee)
            : L.F("سعر إعادة الشراء (الأصل {0:N2}) — الفرق بيدخل الحساب كربح", p.Amount);
        decimal? amount = Dialogs.PromptNumber(L.F("استرداد الرهن {0} — {1}", p.Number, p.CustomerName),
            hint, suggested);
        if (amount is null) return;
        if (!Guard.Run(() => PawnService.Redeem(p.Id, amount.Value, Account?.Value))) return;
        // The pawn is re-read after redeeming so the receipt reflects the stored state. Printing
        // happens only if the pawn is found and the user agrees.
        if (PawnService.Get(p.Id) is { } done && Dialogs.Confirm(L.T("طباعة إيصال الاسترداد؟")))
            Guard.Run(() => PrintService.PrintPawn(done, Selected?.KaratName ?? ""));
        Load();
    }

    [RelayCommand]
    void Forfeit()
    {
        if (Selected is null) return;
        Pawn p = Selected.Pawn;
        if (!Dialogs.Confirm(L.F("التصرف في الرهن {0} ({1})؟\n{2:N3} جم عيار {3} هتدخل مخزون المحل بتكلفة {4:N2}، والرهن هيتقفل.",
                p.Number, p.CustomerName, p.Weight, Selected.KaratName, p.Amount))) return;
        string? notes = Dialogs.Prompt(L.T("التصرف في الرهن"), L.T("ملاحظات (اختياري)"));
        // Only a cancelled prompt aborts; an empty note is accepted.
        if (notes is null) return;
        if (Guard.Run(() => PawnService.Forfeit(p.Id, notes))) Load();
    }

    [RelayCommand]
    void Cancel()
    {
        if (Selected is null) return;
        string? reason = Dialogs.Prompt(L.F("إلغاء الرهن {0}", Selected.Pawn.Number),
            L.T("سبب الإلغاء (المبلغ هيرجع الحساب بقيد عكسي)"));
        // A blank reason aborts the cancellation just like a dismissed prompt.
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (Guard.Run(() => PawnService.Cancel(Selected.Pawn.Id, reason))) Load();
    }

    [RelayCommand]
    void Print()
    {
        // This reprints the selected pawn using the karat name already stored on its row.
        if (Selected is not null)
            Guard.Run(() => PrintService.PrintPawn(Selected.Pawn, Selected.KaratName));
    }
}
