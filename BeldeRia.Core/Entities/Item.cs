namespace BeldeRia.Core.Entities;

/// <summary>Product category (خاتم, سبيكة, ...) with default making pricing.</summary>
public class ProductCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public MakingType DefaultMakingType { get; set; }
    public decimal DefaultMakingValue { get; set; }
    public int MinPieces { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A physical piece of jewelry tracked by barcode + RFID.
/// Stones are recorded per piece and are NOT counted as pure gold.</summary>
public class Item
{
    public int Id { get; set; }
    /// <summary>Unique barcode.</summary>
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// CategoryId and KaratId are required. SupplierId below is optional, and Supplier holds free
    /// text alongside it.
    /// </summary>
    public int CategoryId { get; set; }
    public ProductCategory? Category { get; set; }
    public int KaratId { get; set; }
    public Karat? Karat { get; set; }
    /// <summary>
    /// The three weights are stored separately and nothing here derives NetWeight, so edits must
    /// keep them consistent.
    /// </summary>
    public decimal GrossWeight { get; set; }
    public decimal StonesWeight { get; set; }
    public decimal NetWeight { get; set; }
    /// <summary>
    /// MakingType decides whether MakingValue is an amount per gram, a fixed amount or a
    /// percentage.
    /// </summary>
    public MakingType MakingType { get; set; }
    /// <summary>Making charge value: per-gram amount, fixed amount, or percentage.</summary>
    public decimal MakingValue { get; set; }
    /// <summary>Value of stones recorded for this piece (not part of pure gold).</summary>
    public decimal StonesValue { get; set; }
    /// <summary>Purchase cost per gram of pure gold for this piece (for profit tracking).</summary>
    public decimal CostPerGram { get; set; }
    /// <summary>Purchase cost of the making charge.</summary>
    public decimal CostMaking { get; set; }
    /// <summary>Supplier/source name (نص حر).</summary>
    public string? Supplier { get; set; }
    /// <summary>Source supplier (اختياري).</summary>
    public int? SupplierId { get; set; }
    public string? Location { get; set; }
    public string? Notes { get; set; }
    /// <summary>براند/مصدر.</summary>
    public string? Brand { get; set; }
    /// <summary>RFID tag UID.</summary>
    public string? Rfid { get; set; }
    /// <summary>
    /// New pieces start InStock. SoldAt and SoldInvoiceId are nullable, so an unsold piece holds
    /// neither.
    /// </summary>
    public ItemStatus Status { get; set; } = ItemStatus.InStock;
    public DateTime CreatedAt { get; set; }
    /// <summary>Date the piece was sold.</summary>
    public DateTime? SoldAt { get; set; }
    /// <summary>Invoice that sold it.</summary>
    public int? SoldInvoiceId { get; set; }
}
