/*
 * Lets the user pick a report, set a date range and view the result as a table, with export and
 * print. Only definitions the session's permissions allow are offered. Changing the selected
 * report or picking a range preset runs the report straight away. Each successful run replaces
 * Result and the DataView bound to its table, and Export and Print work on that latest Result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// The permission filter is applied once, when the view model is built.
    /// </summary>
    public List<ReportDefinition> Reports { get; } =
        ReportService.Definitions.Where(d => Session.Can(d.Permission)).ToList();

    [ObservableProperty] private ReportDefinition? _selectedReport;
    /// <summary>
    /// The range defaults to the first of the current month through today, read when the object is
    /// constructed.
    /// </summary>
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private ReportResult? _result;
    [ObservableProperty] private DataView? _view;

    public ReportsViewModel()
    {
        // Setting SelectedReport triggers OnSelectedReportChanged, so the first allowed report
        // runs during construction.
        SelectedReport = Reports.FirstOrDefault();
    }

    partial void OnSelectedReportChanged(ReportDefinition? value)
    {
        Run();
    }

    [RelayCommand]
    private void Run()
    {
        if (SelectedReport is null)
            return;
        ReportResult? r = null;
        // When Guard.Run returns false, Result and View keep their previous values.
        if (!Guard.Run(() => r = ReportService.Run(SelectedReport.Kind, From, To)))
            return;
        Result = r;
        View = r!.Table.DefaultView;
    }

    /// <summary>Jump the date range to a quick preset and run.</summary>
    [RelayCommand]
    private void Range(string? key)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // (DayOfWeek + 1) % 7 counts the days back to Saturday. Wednesday (3) steps back 4 days,
        // Saturday (6) steps back 0, and Friday (5) steps back 6.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 1) % 7)); // Saturday
        (From, To) = key switch
        {
            "today" => (today, today),
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (weekStart, today),
            "month" => (monthStart, today),
            "lastmonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "quarter" => (new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today),
            "year" => (new DateTime(today.Year, 1, 1), today),
            _ => (From, To),
        };
        // A null or unknown key keeps the current range but still runs the report again. For
        // "quarter", month 8 gives (7/3)*3+1 = 7, so July 1.
        Run();
    }

    [RelayCommand]
    private void Export()
    {
        // Does nothing until a report has run successfully.
        if (Result is not null)
            Guard.Run(() => ExcelExporter.Export(Result));
    }

    [RelayCommand]
    private void Print()
    {
        if (Result is not null)
            Guard.Run(() => PrintService.PrintReport(Result));
    }
}
