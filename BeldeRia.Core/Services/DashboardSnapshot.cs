/*
 * Holds the figures a dashboard shows: today's counts and totals, month sales and profit, karat
 * balances, a daily sales series of DayValue points, recent invoices and alert messages. It
 * contains no logic, and its properties are init-only, so values are set once when it is built.
 */
using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Services;

/// <summary>يوم واحد لمخططات لوحة التحكم.</summary>
public sealed record DayValue(DateTime Date, decimal Value);

public sealed class DashboardSnapshot
{
    public int TodayInvoices { get; init; }
    public decimal TodaySales { get; init; }
    public decimal TodaySoldWeight { get; init; }
    public decimal TodayMaking { get; init; }
    public decimal TodayBoughtWeight { get; init; }
    public decimal TodayPurchases { get; init; }
    public decimal TodayExpenses { get; init; }
    public decimal TodayNetCash { get; init; }

    public decimal MonthSales { get; init; }
    public decimal MonthNetProfit { get; init; }

    /// <summary>
    /// The list properties default to empty, so consumers can enumerate them without null checks.
    /// </summary>
    public List<KaratBalance> Balances { get; init; } = new();

    /// <summary>آخر 14 يوماً مبيعات يومياً (للمخطط).</summary>
    public List<DayValue> Last14Days { get; init; } = new();

    public List<Invoice> RecentInvoices { get; init; } = new();
    public List<string> Alerts { get; init; } = new();
}
