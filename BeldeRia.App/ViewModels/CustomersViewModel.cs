using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>العملاء: القائمة بالرصيد، الإضافة والتعديل، كشف الحساب، وتحصيل الآجل.</summary>
public partial class CustomersViewModel : ObservableObject
{
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    public List<Option<PaymentMethod>> PaymentMethods => Options.PaymentMethods;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<CustomerSummary> _customers = [];
    [ObservableProperty] private CustomerSummary? _selected;
    [ObservableProperty] private List<StatementRow> _statement = [];
    [ObservableProperty] private string _summary = "";

    // تحرير
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editPhone = "";
    [ObservableProperty] private string _editNationalId = "";
    [ObservableProperty] private string _editAddress = "";
    [ObservableProperty] private string _editNotes = "";
    [ObservableProperty] private string _editTaxId = "";
    [ObservableProperty] private string _editBuilding = "";
    [ObservableProperty] private string _editDistrict = "";
    [ObservableProperty] private string _editCity = "";
    [ObservableProperty] private string _editPostal = "";

    // تحصيل
    [ObservableProperty] private decimal _payAmount;
    [ObservableProperty] private Option<PaymentMethod>? _payMethod;
    [ObservableProperty] private Option<int?>? _payAccount;
    [ObservableProperty] private string _payNotes = "";

    public CustomersViewModel()
    {
        PayMethod = PaymentMethods[0];
        PayAccount = AccountChoices[0];
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        // Taken before the list is replaced; the reloaded list holds new objects.
        var id = Selected?.Customer.Id;
        Customers = CustomerService.GetSummaries(Search);
        Summary = L.F("{0} عميل — الآجل عليهم {1:N2}", Customers.Count, Customers.Where(c => c.Balance > 0).Sum(c => c.Balance));
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == id);
    }

    partial void OnSelectedChanged(CustomerSummary? value)
    {
        if (value == null) { Statement = []; return; }
        var c = value.Customer;
        (EditId, EditName, EditPhone, EditNationalId, EditAddress, EditNotes) =
            (c.Id, c.Name, c.Phone ?? "", c.NationalId ?? "", c.Address ?? "", c.Notes ?? "");
        (EditTaxId, EditBuilding, EditDistrict, EditCity, EditPostal) =
            (c.TaxId ?? "", c.AddrBuilding ?? "", c.AddrDistrict ?? "", c.AddrCity ?? "", c.AddrPostal ?? "");
        Statement = CustomerService.GetStatement(c.Id);
        // The balance is offered as the payment amount.
        PayAmount = Math.Max(value.Balance, 0);
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        EditId = 0;
        EditName = EditPhone = EditNationalId = EditAddress = EditNotes = "";
        EditTaxId = EditBuilding = EditDistrict = EditCity = EditPostal = "";
        PayAmount = 0;
    }

    [RelayCommand]
    private void Save()
    {
        Customer? saved = null;
        if (!Guard.Run(() => saved = CustomerService.Save(new Customer
        {
            Id = EditId, Name = EditName, Phone = EditPhone, NationalId = EditNationalId,
            Address = EditAddress, Notes = EditNotes, TaxId = EditTaxId,
            AddrBuilding = EditBuilding, AddrDistrict = EditDistrict, AddrCity = EditCity, AddrPostal = EditPostal,
        })) || saved == null) return;
        Load();
        // A new customer is selected once it has its Id.
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == saved.Id);
        Dialogs.Info(L.T("تم حفظ العميل"));
    }

    [RelayCommand]
    private void AddPayment()
    {
        if (Selected == null) return;
        var c = Selected.Customer;
        if (!Dialogs.Confirm(L.F("تحصيل {0:N2} من {1}؟", PayAmount, c.Name))) return;
        if (!Guard.Run(() => CustomerService.AddPayment(c.Id, PayAmount,
                PayMethod?.Value ?? PaymentMethod.Cash, PayNotes, PayAccount?.Value))) return;
        // Method and account stay for the next payment.
        PayNotes = "";
        Load();
        Dialogs.Info(L.T("تم تسجيل التحصيل"));
    }
}
