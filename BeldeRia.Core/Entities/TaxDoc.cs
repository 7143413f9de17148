namespace BeldeRia.Core.Entities;

/// <summary>مستند ضريبي إلكتروني (فاتورة أو إشعار دائن) لفاتورة بيع، وحالته عند المصلحة.</summary>
public class TaxDoc
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    /// <summary>"invoice" or "credit".</summary>
    public string Kind { get; set; } = "";
    public int? RefDocId { get; set; }
    public string Country { get; set; } = "";
    public string DocType { get; set; } = "";
    public string Series { get; set; } = "";
    public int Seq { get; set; }
    public string Number { get; set; } = "";
    public int Icv { get; set; }
    public DateTime IssuedAt { get; set; }
    public string Status { get; set; } = "";
    public string? Uuid { get; set; }
    public string? Hash { get; set; }
    public string? PrevHash { get; set; }
    public string? Qr { get; set; }
    public string? Payload { get; set; }
    public string? Response { get; set; }
    public string? Error { get; set; }
    public int Attempts { get; set; }
    public string? SubmissionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
}
