using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>سطر في نموذج القيد: حساب فرعي ومبلغ مدين أو دائن.</summary>
public partial class EntryLineRow : ObservableObject
{
    [ObservableProperty] private GlAccount? _account;
    [ObservableProperty] private decimal _debit;
    [ObservableProperty] private decimal _credit;
    [ObservableProperty] private string _memo = "";
}

/// <summary>المحاسبة: دليل الحسابات، قيود اليومية، دفتر الأستاذ، ميزان المراجعة، والقيود الآلية.</summary>
public partial class AccountingViewModel : ObservableObject
{
    public bool CanManage { get; } = Session.Can(Perm.AccountingManage);
    public List<Option<GlType>> Types { get; } = Enum.GetValues<GlType>()
        .Select(t => new Option<GlType>(t, Display.Of(t))).ToList();

    // الفترة لكل التبويبات
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;

    // ===== الدليل =====
    [ObservableProperty] private List<GlRow> _chart = [];
    [ObservableProperty] private GlRow? _selectedRow;
    [ObservableProperty] private List<Option<int?>> _parents = [];
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _editCode = "";
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private Option<GlType>? _editType;
    [ObservableProperty] private Option<int?>? _editParent;
    [ObservableProperty] private bool _editActive = true;
    [ObservableProperty] private string _editNotes = "";

    // ===== القيود =====
    [ObservableProperty] private List<GlAccount> _postingAccounts = [];
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<JournalEntry> _entries = [];
    [ObservableProperty] private JournalEntry? _selectedEntry;
    [ObservableProperty] private int _entryId;
    [ObservableProperty] private DateTime _entryDate = DateTime.Today;
    [ObservableProperty] private string _entryDescription = "";
    public ObservableCollection<EntryLineRow> EntryLines { get; } = [];

    // ===== الأستاذ والميزان =====
    [ObservableProperty] private GlRow? _ledgerAccount;
    [ObservableProperty] private List<LedgerRow> _ledger = [];
    [ObservableProperty] private string _ledgerSummary = "";
    [ObservableProperty] private List<TrialRow> _trial = [];
    [ObservableProperty] private string _trialSummary = "";

    public AccountingViewModel()
    {
        EditType = Types[0];
        LoadChart();
        LoadEntries();
        NewEntry();
        RunTrial();
    }

    // ----- الدليل -----

    [RelayCommand]
    private void LoadChart()
    {
        var (id, ledgerId) = (SelectedRow?.Account.Id, LedgerAccount?.Account.Id);
        // A new list makes the lines' ComboBoxes write null back, so each open line keeps its
        // account by Id.
        var kept = EntryLines.Select(l => (Line: l, Id: l.Account?.Id)).ToList();
        Chart = AccountingService.Chart();
        Parents = [new Option<int?>(null, L.T("— حساب رئيسي —")), .. Chart.Select(r => new Option<int?>(r.Account.Id, r.Account.DisplayName))];
        PostingAccounts = WithAccounts(AccountingService.PostingAccounts(),
            Chart.Select(r => r.Account).Where(a => kept.Any(k => k.Id == a.Id)));
        foreach (var (line, accountId) in kept) line.Account = PostingAccounts.FirstOrDefault(a => a.Id == accountId);
        SelectedRow = Chart.FirstOrDefault(r => r.Account.Id == id);
        LedgerAccount = Chart.FirstOrDefault(r => r.Account.Id == ledgerId);
    }

    partial void OnSelectedRowChanged(GlRow? value)
    {
        if (value == null) return;
        var a = value.Account;
        (EditId, EditCode, EditName, EditActive, EditNotes) = (a.Id, a.Code, a.Name, a.IsActive, a.Notes ?? "");
        EditType = Types.FirstOrDefault(t => t.Value == a.Type) ?? Types[0];
        EditParent = Parents.FirstOrDefault(p => p.Value == a.ParentId) ?? Parents[0];
    }

    [RelayCommand]
    private void NewAccount()
    {
        // A new account goes under the selected one by default.
        var parent = SelectedRow?.Account.Id;
        SelectedRow = null;
        (EditId, EditCode, EditName, EditActive, EditNotes) = (0, "", "", true, "");
        EditParent = Parents.FirstOrDefault(p => p.Value == parent) ?? Parents[0];
    }

    [RelayCommand]
    private void SaveAccount()
    {
        if (!CanManage) return;
        GlAccount? saved = null;
        if (!Guard.Run(() => saved = AccountingService.SaveAccount(new GlAccount
        {
            Id = EditId, Code = EditCode, Name = EditName, Type = EditType?.Value ?? GlType.Asset,
            ParentId = EditParent?.Value, IsActive = EditActive, Notes = EditNotes,
        })) || saved == null) return;
        LoadChart();
        SelectedRow = Chart.FirstOrDefault(r => r.Account.Id == saved.Id);
        Dialogs.Info(L.T("تم حفظ الحساب"));
    }

    [RelayCommand]
    private void DeleteAccount()
    {
        if (!CanManage || SelectedRow == null) return;
        var a = SelectedRow.Account;
        if (!Dialogs.Confirm(L.F("حذف الحساب {0}؟", a.DisplayName))) return;
        if (!Guard.Run(() => AccountingService.DeleteAccount(a.Id))) return;
        NewAccount();
        LoadChart();
    }

    // ----- القيود -----

    [RelayCommand]
    private void LoadEntries() => Entries = AccountingService.Entries(From, To, Search);

    partial void OnSelectedEntryChanged(JournalEntry? value)
    {
        if (value == null) return;
        (EntryId, EntryDate, EntryDescription) = (value.Id, value.Date, value.Description);
        PostingAccounts = WithAccounts(PostingAccounts, value.Lines.Select(l => l.GlAccount));
        EntryLines.Clear();
        foreach (var l in value.Lines)
            EntryLines.Add(new EntryLineRow
            {
                Account = PostingAccounts.FirstOrDefault(a => a.Id == l.GlAccountId),
                Debit = l.Debit, Credit = l.Credit, Memo = l.Memo ?? "",
            });
    }

    /// <summary>
    /// The list with those of the accounts that it lacks (inactive or a group since): a line's
    /// ComboBox blanks an account that is not among its items. The same list when none is missing.
    /// </summary>
    private static List<GlAccount> WithAccounts(List<GlAccount> list, IEnumerable<GlAccount?> accounts)
    {
        var missing = accounts.OfType<GlAccount>().Where(a => list.All(p => p.Id != a.Id)).DistinctBy(a => a.Id).ToList();
        return missing.Count == 0 ? list : [.. list, .. missing];
    }

    [RelayCommand]
    private void NewEntry()
    {
        SelectedEntry = null;
        (EntryId, EntryDate, EntryDescription) = (0, DateTime.Today, "");
        EntryLines.Clear();
        // An entry needs two lines at least.
        EntryLines.Add(new EntryLineRow());
        EntryLines.Add(new EntryLineRow());
    }

    [RelayCommand]
    private void AddLine() => EntryLines.Add(new EntryLineRow());

    /// <summary>The line comes from its own row's button.</summary>
    [RelayCommand]
    private void RemoveLine(EntryLineRow? line)
    {
        if (line != null) EntryLines.Remove(line);
    }

    [RelayCommand]
    private void SaveEntry()
    {
        if (!CanManage) return;
        JournalEntry? saved = null;
        var lines = EntryLines.Select(l => new JournalLineInput(l.Account?.Id ?? 0, l.Debit, l.Credit, l.Memo)).ToList();
        if (!Guard.Run(() => saved = AccountingService.SaveEntry(EntryId, EntryDate, EntryDescription, lines)) || saved == null) return;
        LoadEntries();
        NewEntry();
        LoadChart();
        Dialogs.Info(L.F("تم حفظ القيد رقم {0}", saved.Number));
    }

    [RelayCommand]
    private void DeleteEntry()
    {
        if (!CanManage || SelectedEntry == null) return;
        var e = SelectedEntry;
        if (!Dialogs.Confirm(L.F("حذف القيد رقم {0} — {1}؟", e.Number, e.Description))) return;
        if (!Guard.Run(() => AccountingService.DeleteEntry(e.Id))) return;
        LoadEntries();
        NewEntry();
        LoadChart();
    }

    [RelayCommand]
    private void GenerateAuto()
    {
        if (!CanManage) return;
        if (!Dialogs.Confirm(L.F("توليد القيود الآلية من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}؟\nالقيود الآلية القديمة لنفس الأيام هتتعمل من جديد، واليدوية مش هتتلمس.", From, To))) return;
        var count = 0;
        if (!Guard.Run(() => count = AccountingService.GenerateAuto(From, To))) return;
        LoadEntries();
        LoadChart();
        RunTrial();
        Dialogs.Info(L.F("تم توليد {0} قيد آلي", count));
    }

    // ----- الأستاذ والميزان -----

    partial void OnLedgerAccountChanged(GlRow? value) => RunLedger();

    [RelayCommand]
    private void RunLedger()
    {
        if (LedgerAccount == null) { Ledger = []; LedgerSummary = ""; return; }
        var (opening, rows) = AccountingService.Ledger(LedgerAccount.Account.Id, From, To);
        Ledger = rows;
        LedgerSummary = L.F("رصيد أول المدة {0:N2} — مدين {1:N2} — دائن {2:N2} — رصيد آخر المدة {3:N2}",
            opening, rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), rows.LastOrDefault()?.Balance ?? opening);
    }

    [RelayCommand]
    private void RunTrial()
    {
        Trial = AccountingService.TrialBalance(From, To);
        TrialSummary = L.F("حركة الفترة: مدين {0:N2} — دائن {1:N2} | آخر المدة: مدين {2:N2} — دائن {3:N2}",
            Trial.Sum(r => r.Debit), Trial.Sum(r => r.Credit), Trial.Sum(r => r.ClosingDebit), Trial.Sum(r => r.ClosingCredit));
    }
}
