using System;
using BeldeRia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

/// <summary>كشف حساب مورد واحد — صفوف جاهزة للعرض.
/// الاستحقاق يبقى DERIVED من السجل، فكشف الحساب يعرض الصفوف والأرقام الجارية ولا يعرض قيمة تراكمية مخزّنة.</summary>
public sealed record SupplierStatementRow(SupplierMove Move, string KindName, string KaratName,
                                          decimal Gold21Balance, decimal MoneyBalance)
{
    public DateTime Date => Move.CreatedAt;
    /// <summary>
    /// Null notes become an empty string so display code never receives null.
    /// </summary>
    public string Notes => Move.Notes ?? "";
    public decimal Weight => Move.Weight;
    public decimal Gold21 => Move.Gold21;
    public decimal Money => Move.Money;
    /// <summary>
    /// Only the exact kind "piece" blocks deletion; every other kind, including null, allows it.
    /// </summary>
    public bool CanDelete => Move.Kind != "piece";   // الحركات الميكانيكية المرتبطة تحذف من المصدر فقط
}
