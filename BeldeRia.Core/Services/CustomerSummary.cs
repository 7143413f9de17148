using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Services;

/// <summary>عميل في القائمة — بإجمالي فواتيره السارية ورصيده المستحق.</summary>
public sealed class CustomerSummary
{
    public Customer Customer { get; init; } = new();
    public int InvoicesCount { get; init; }
    public decimal TotalPurchases { get; init; }
    /// <summary>الآجل على الفواتير السارية ناقص التحصيلات؛ بالسالب لو العميل دافع زيادة.</summary>
    public decimal Balance { get; init; }
    public DateTime? LastVisit { get; init; }
}

/// <summary>سطر في كشف حساب عميل، بالرصيد الجاري بعده.</summary>
public sealed record StatementRow(DateTime Date, string Note, decimal Debit, decimal Credit, decimal Balance);
