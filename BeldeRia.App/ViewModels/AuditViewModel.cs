using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>سجل المراجعة: مين عمل إيه وإمتى، بالفترة والبحث.</summary>
public partial class AuditViewModel : ObservableObject
{
    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<AuditEntry> _entries = [];
    [ObservableProperty] private string _summary = "";

    public AuditViewModel() => Load();

    [RelayCommand]
    private void Load()
    {
        Entries = AuditService.Query(From, To, Search.Trim());
        Summary = L.F("{0} حركة", Entries.Count);
    }
}
