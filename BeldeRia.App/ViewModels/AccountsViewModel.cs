using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>حساب خزنة في القائمة برصيده.</summary>
public sealed record AccountRow(Account Account, decimal Balance);

/// <summary>الخزنة والحسابات: الأرصدة، إضافة وتعديل حساب، إيداع وسحب، وتحويل بين حسابين.</summary>
public partial class AccountsViewModel : ObservableObject
{
    public bool CanManage { get; } = Session.Can(Perm.AccountsManage);
    public List<Option<AccountType>> Types { get; } = Enum.GetValues<AccountType>()
        .Select(t => new Option<AccountType>(t, Display.Of(t))).ToList();

    [ObservableProperty] private List<AccountRow> _accounts = [];
    [ObservableProperty] private AccountRow? _selected;
    [ObservableProperty] private string _summary = "";

    // تحرير
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private Option<AccountType>? _editType;
    [ObservableProperty] private string _editNumber = "";
    [ObservableProperty] private decimal _editOpening;
    [ObservableProperty] private bool _editActive = true;
    [ObservableProperty] private string _editNotes = "";
    private int _editSortOrder;

    // إيداع وسحب على الحساب المختار
    [ObservableProperty] private decimal _moveAmount;
    [ObservableProperty] private string _moveNotes = "";

    // تحويل
    [ObservableProperty] private AccountRow? _transferFrom;
    [ObservableProperty] private AccountRow? _transferTo;
    [ObservableProperty] private decimal _transferAmount;
    [ObservableProperty] private string _transferNotes = "";

    public AccountsViewModel()
    {
        EditType = Types[0];
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        var (id, fromId, toId) = (Selected?.Account.Id, TransferFrom?.Account.Id, TransferTo?.Account.Id);
        var balances = AccountService.Balances();
        Accounts = AccountService.GetActive().Select(a => new AccountRow(a, balances.GetValueOrDefault(a.Id))).ToList();
        Summary = L.F("{0} حساب — الإجمالي {1:N2}", Accounts.Count, Accounts.Sum(a => a.Balance));
        // The reloaded list holds new rows, so the choices are reselected by Id.
        Selected = Accounts.FirstOrDefault(a => a.Account.Id == id);
        TransferFrom = Accounts.FirstOrDefault(a => a.Account.Id == fromId);
        TransferTo = Accounts.FirstOrDefault(a => a.Account.Id == toId);
    }

    partial void OnSelectedChanged(AccountRow? value)
    {
        if (value == null) return;
        var a = value.Account;
        (EditId, EditName, EditNumber, EditOpening, EditActive, EditNotes, _editSortOrder) =
            (a.Id, a.Name, a.Number ?? "", a.OpeningBalance, a.IsActive, a.Notes ?? "", a.SortOrder);
        EditType = Types.FirstOrDefault(t => t.Value == a.Type) ?? Types[0];
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        (EditId, EditName, EditNumber, EditOpening, EditActive, EditNotes, _editSortOrder) = (0, "", "", 0, true, "", 0);
        EditType = Types[0];
    }

    [RelayCommand]
    private void Save()
    {
        if (!CanManage) return;
        Account? saved = null;
        if (!Guard.Run(() => saved = AccountService.Save(new Account
        {
            Id = EditId, Name = EditName, Type = EditType?.Value ?? AccountType.Cash, Number = EditNumber,
            OpeningBalance = EditOpening, IsActive = EditActive, SortOrder = _editSortOrder, Notes = EditNotes,
        })) || saved == null) return;
        Load();
        Selected = Accounts.FirstOrDefault(a => a.Account.Id == saved.Id);
        Dialogs.Info(L.T("تم حفظ الحساب"));
    }

    [RelayCommand]
    private void Deposit() => CashMove(false);

    [RelayCommand]
    private void Withdraw() => CashMove(true);

    private void CashMove(bool withdraw)
    {
        if (!CanManage || Selected == null) return;
        var acc = Selected.Account;
        if (!Dialogs.Confirm(withdraw
                ? L.F("سحب {0:N2} من «{1}»؟", MoveAmount, acc.Name)
                : L.F("إيداع {0:N2} في «{1}»؟", MoveAmount, acc.Name))) return;
        if (!Guard.Run(() => AccountService.CashMove(acc.Id, withdraw, MoveAmount, MoveNotes))) return;
        MoveAmount = 0;
        MoveNotes = "";
        Load();
    }

    [RelayCommand]
    private void Transfer()
    {
        if (!CanManage) return;
        if (TransferFrom == null || TransferTo == null) { Dialogs.Error(L.T("اختار حسابين مختلفين")); return; }
        var (from, to) = (TransferFrom.Account, TransferTo.Account);
        if (!Dialogs.Confirm(L.F("تحويل {0:N2} من «{1}» إلى «{2}»؟", TransferAmount, from.Name, to.Name))) return;
        if (!Guard.Run(() => AccountService.Transfer(from.Id, to.Id, TransferAmount, TransferNotes))) return;
        TransferAmount = 0;
        TransferNotes = "";
        Load();
        Dialogs.Info(L.T("تم التحويل"));
    }
}
