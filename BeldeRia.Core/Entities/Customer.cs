namespace BeldeRia.Core.Entities;

/// <summary>
/// Customer record. The <b>Phone is the search key</b>.
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable even though it is the search key, so a customer saved without a phone cannot be
    /// found by it.
    /// </summary>
    public string? Phone { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Buyer VAT number (الرقم الضريبي للمشتري).</summary>
    public string? TaxId { get; set; }
    /// <summary>إقرار التسجيل — رقم المبنى (Building Number).</summary>
    public string? AddrBuilding { get; set; }
    /// <summary>إقرار التسجيل — الحي.</summary>
    public string? AddrDistrict { get; set; }
    /// <summary>إقرار التسجيل — المدينة.</summary>
    public string? AddrCity { get; set; }
    /// <summary>إقرار التسجيل — الرمز البريدي.</summary>
    public string? AddrPostal { get; set; }
}

/// <summary>A payment received from a customer against their debt.</summary>
public class CustomerPayment
{
    public int Id { get; set; }
    /// <summary>
    /// Required: every payment belongs to a customer. Method says how it was paid, and AccountId
    /// says which treasury, if any.
    /// </summary>
    public int CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public DateTime Date { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>Treasury that received the payment.</summary>
    public int? AccountId { get; set; }
}
