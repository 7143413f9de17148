/*
 * Drives the shift-closing screen. Load fills the current shift's summary, the expected balance of
 * each account and the expected gold weight per karat from ShiftService.Preview, plus up to 100
 * past closes. Each CountInput row recomputes its difference as the user types. Close gathers the
 * filled rows, asks for confirmation where needed, hands them to ShiftService.Close, offers to
 * print the report and reloads. PrintSelected and ExportSelected act on the chosen history row.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>صف عدّ واحد (حساب أو عيار) مع حساب الفرق لحظيًا.</summary>
public partial class CountInput : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public decimal Expected { get; init; }
    /// <summary>
    /// Money rows keep two decimals; Load switches karat rows to three.
    /// </summary>
    public string Format { get; init; } = "N2";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiffText))]
    [NotifyPropertyChangedFor(nameof(IsShort))]
    private string _counted = "";

    /// <summary>
    /// Null when the text does not parse, for example an empty box, and such rows are left out of
    /// the close.
    /// </summary>
    public decimal? CountedValue => Num.TryParse(Counted, out var v) ? v : null;
    public decimal? Diff => CountedValue is { } c ? c - Expected : null;
    public string ExpectedText => Expected.ToString(Format);
    /// <summary>
    /// With Expected 100, a count of "95.5" gives "-4.50", "110" gives "+10.00", and an exact match
    /// shows the localized match text.
    /// </summary>
    public string DiffText => Diff is not { } d ? "" : d == 0 ? L.T("مطابق ✓") : (d > 0 ? "+" : "") + d.ToString(Format);
    public bool IsShort => Diff is < 0;
    public CountRow ToRow() => new(Id, Name, Expected, CountedValue);
}

/// <summary>سجل لقطة واحدة من الورديات.</summary>
public sealed record ShiftRow(ShiftClose Close)
{
    public string Period => $"{Close.OpenedAt:yyyy/MM/dd HH:mm} ← {Close.ClosedAt:yyyy/MM/dd HH:mm}";
    /// <summary>
    /// Parses GoldJson on every read and counts its top-level entries, giving 0 when
    /// deserialization yields null.
    /// </summary>
    public int GoldCount => (JsonSerializer.Deserialize<List<JsonElement>>(Close.GoldJson) ?? []).Count;
}

public partial class ShiftViewModel : ObservableObject
{
    [ObservableProperty] private List<SummaryItem> _summaryItems = [];
    [ObservableProperty] private List<CountInput> _accounts = [];
    [ObservableProperty] private List<CountInput> _karats = [];
    [ObservableProperty] private bool _postCashDiff = true;
    [ObservableProperty] private bool _countGold;
    [ObservableProperty] private bool _postGoldDiff;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _periodText = "";
    [ObservableProperty] private List<ShiftRow> _history = [];
    [ObservableProperty] private ShiftRow? _selectedHistory;

    public ShiftViewModel() => Load();

    [RelayCommand]
    private void Load()
    {
        var p = ShiftService.Preview();
        PeriodText = L.F("الوردية الحالية من {0:yyyy/MM/dd HH:mm} لحد دلوقتي", p.From);
        // Leaves out the first two entries of the preview summary.
        SummaryItems = p.Summary.Skip(2)
            .Select(s => new SummaryItem(s.Label, s.Value, false)).ToList();
        Accounts = p.Accounts.Select(a => new CountInput { Id = a.Id, Name = a.Name, Expected = a.Expected }).ToList();
        Karats = p.Karats.Select(k => new CountInput { Id = k.Id, Name = L.F("عيار {0}", k.Name), Expected = k.Expected, Format = "N3" }).ToList();
        History = ShiftService.History(100).Select(s => new ShiftRow(s)).ToList();
    }

    [RelayCommand]
    private void Close()
    {
        var counted = Accounts.Where(a => a.CountedValue.HasValue).ToList();
        // Karat rows count only while CountGold is on, and gold differences are posted only when
        // CountGold and PostGoldDiff are both set.
        var gold = CountGold ? Karats.Where(k => k.CountedValue.HasValue).ToList() : [];
        if (counted.Count == 0 && gold.Count == 0 && !Dialogs.Confirm(L.T("ما كتبتش أي مبلغ معدود — تقفيل الوردية بالملخص بس؟")))
            return;

        // Only cash account differences are summed and confirmed here; every counted row has a
        // Diff because its value parsed.
        var totalDiff = counted.Sum(a => a.Diff ?? 0);
        if (totalDiff != 0 && !Dialogs.Confirm(L.F("فيه فرق في الخزنة {0:N2}{1}\nمتابعة التقفيل؟",
            totalDiff, PostCashDiff ? L.T(" — هيتسجل كتسوية في الحساب") : L.T(" — هيتسجل في التقرير بس"))))
            return;

        ShiftClose? close = null;
        // Stops unless Guard.Run reports success and a close record was actually returned.
        if (!Guard.Run(() => close = ShiftService.Close(counted.Select(a => a.ToRow()), PostCashDiff,
                gold.Select(k => k.ToRow()), CountGold && PostGoldDiff, Notes)) || close is null)
            return;

        if (Dialogs.Confirm(L.F("تم تقفيل الوردية #{0}. طباعة التقرير؟", close.Number)))
            Guard.Run(() => PrintService.PrintReport(ShiftService.Report(close)));
        // Clears the notes and reloads so the screen starts on the newly opened shift.
        Notes = "";
        Load();
    }

    [RelayCommand]
    private void PrintSelected()
    {
        if (SelectedHistory is { } sr)
            Guard.Run(() => PrintService.PrintReport(ShiftService.Report(sr.Close)));
    }

    [RelayCommand]
    private void ExportSelected()
    {
        if (SelectedHistory is { } sr) ExcelExporter.Export(ShiftService.Report(sr.Close));
    }
}
