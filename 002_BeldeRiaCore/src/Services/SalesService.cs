using Microsoft.EntityFrameworkCore;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;

namespace BeldeRia.Core.Services;

/// <summary>
/// ItemId and CategoryId are optional, but every line carries a KaratId.
/// </summary>
public sealed class InvoiceLineRequest
{
    public int? ItemId { get; init; }
    public int KaratId { get; init; }
    public int? CategoryId { get; init; }
    public string Description { get; init; } = "";
    public LineInput Input { get; init; } = new();
}

public sealed class InvoiceRequest
{
    public int? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CustomerNationalId { get; init; }   // رقم هوية العميل
    /// <summary>
    /// Each payment method has its own amount here and a matching Account field below for the
    /// account that received it.
    /// </summary>
    public decimal PaidCash { get; init; }
    public decimal PaidCard { get; init; }
    public decimal PaidTransfer { get; init; }
    public decimal PaidTamara { get; init; }            // المدفوع عبر تمارا
    public decimal PaidTabby { get; init; }             // المدفوع عبر تابي
    public string? Notes { get; init; }
    public string? ApprovedBy { get; init; }             // معتمد البيع
    public string? CustomerTaxId { get; init; }          // الرقم الضريبي للعميل
    public bool SendTax { get; init; }                   // إرسال الفاتورة للضرائب
    /// <summary>
    /// Starts as an empty list, so a request with no lines is never null.
    /// </summary>
    public List<InvoiceLineRequest> Lines { get; init; } = new();
    // حسابات الخزن اللي اتحصّل فيها كل طريقة دفع
    public int? AccountCash { get; init; }
    public int? AccountCard { get; init; }
    public int? AccountTransfer { get; init; }
    public int? AccountTamara { get; init; }
    public int? AccountTabby { get; init; }
    // صورة هوية العميل
    public string? IdImageSource { get; init; }
}
