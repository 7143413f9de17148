using BeldeRia.Core.Entities;

namespace BeldeRia.Core.EInvoice;

/// <summary>بند ضريبي واحد. Kind: gold (قيمة ذهب بدون ضريبة) / making (مصنعية عليها الضريبة) /
/// whole (البند كله عليه الضريبة). Rate بالمية، Purity من الألف زي العيار.</summary>
public sealed record EInvLine(string Kind, string Code, string Description, decimal Amount, decimal Rate, decimal Tax, int Purity);

/// <summary>بيانات المشتري زي ما اتسجلت على الفاتورة (أو من ملف العميل).</summary>
public sealed record EInvBuyer
{
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public string TaxId { get; init; } = "";
    public string NationalId { get; init; } = "";
    public string Street { get; init; } = "";
    public string Building { get; init; } = "";
    public string District { get; init; } = "";
    public string City { get; init; } = "";
    public string Postal { get; init; } = "";
}

/// <summary>المستند الضريبي قبل ما يتبني على شكل الدولة: "invoice" أو "credit" (Ref هو الفاتورة الضريبية الأصلية).</summary>
public sealed record EInvDoc
{
    public string Kind { get; init; } = "invoice";
    public string Number { get; init; } = "";
    public DateTime IssuedLocal { get; init; }
    public List<EInvLine> Lines { get; init; } = new();
    public decimal Net { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    /// <summary>cash / card / transfer / credit.</summary>
    public string Payment { get; init; } = "cash";
    public string Reason { get; init; } = "";
    public TaxDoc? Ref { get; init; }
    public string InvoiceNumber { get; init; } = "";
    public EInvBuyer Buyer { get; init; } = new();
}

/// <summary>الملف المبني: Payload هو اللي بيتبعت (XML للسعودية، JSON لمصر). الفاضي معناه مفيش.</summary>
public sealed record EInvBuilt(string DocType, string Uuid, string Hash, string Qr, string Payload);

/// <summary>رد المصلحة على مستند. الحقول الـ null ما بتغيرش اللي متسجل.</summary>
public sealed record EInvResult
{
    public string Status { get; init; } = EInvoiceService.Error;
    public string? Error { get; init; }
    public string Response { get; init; } = "";
    public string? SubmissionId { get; init; }
    public string? Payload { get; init; }
    public string? Qr { get; init; }
    public string? Uuid { get; init; }
}
