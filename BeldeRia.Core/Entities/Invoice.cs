using System.ComponentModel.DataAnnotations.Schema;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>A sale or purchase invoice with itemized lines.</summary>
public class Invoice
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public InvoiceType Type { get; set; }
    /// <summary>
    /// Active by default. VoidedAt, VoidedBy and VoidReason are nullable and carry the void
    /// details.
    /// </summary>
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Active;
    public DateTime CreatedAt { get; set; }

    /// <summary>Customer account this invoice is tied to (null = cash walk-in).</summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>Denormalized snapshot so it stays readable even if the customer changes.</summary>
    public string? CustomerName { get; set; }
    /// <summary>
    /// Phone and national id are snapshots like CustomerName, kept readable if the customer record
    /// changes.
    /// </summary>
    public string? CustomerPhone { get; set; }
    public string? CustomerNationalId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";

    // ---- Money totals ----
    /// <summary>Gold value total.</summary>
    public decimal GoldTotal { get; set; }
    public decimal MakingTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal StonesTotal { get; set; }
    public decimal StampTotal { get; set; }
    public decimal TaxTotal { get; set; }
    /// <summary>
    /// An Exchange invoice can carry both Sell and Buy lines, so both totals may be non-zero on one
    /// invoice.
    /// </summary>
    public decimal SaleTotal { get; set; }       // what the customer pays us (sales)
    public decimal PurchaseTotal { get; set; }   // what we pay the customer (purchases)
    /// <summary>Net deal value.</summary>
    public decimal NetTotal { get; set; }

    // ---- Payment breakdown ----
    public decimal PaidCash { get; set; }
    public decimal PaidCard { get; set; }
    public decimal PaidTransfer { get; set; }
    /// <summary>Amount covered by the Tamara wallet.</summary>
    public decimal PaidTamara { get; set; }
    /// <summary>Amount covered by the Tabby wallet.</summary>
    public decimal PaidTabby { get; set; }
    public decimal CreditAmount { get; set; }    // portion booked as credit

    public string? Notes { get; set; }

    // Void metadata
    public DateTime? VoidedAt { get; set; }
    public string? VoidedBy { get; set; }
    public string? VoidReason { get; set; }

    /// <summary>Buyer tax id snapshot.</summary>
    public string? CustomerTaxId { get; set; }
    public bool SendTax { get; set; }
    public string? TaxNumber { get; set; }

    /// <summary>Customer ID image path.</summary>
    public string? IdImage { get; set; }

    /// <summary>
    /// Initialised empty, so the weight sums below read 0 when lines were not loaded, rather than
    /// throwing.
    /// </summary>
    public List<InvoiceLine> Lines { get; set; } = new();

    [NotMapped] public string TypeName => Display.Of(Type);
    [NotMapped] public string StatusName => Display.Of(Status);
    /// <summary>
    /// Sums raw net grams across karats with no purity adjustment: 5 g of 24K and 5 g of 18K sold
    /// give 10.
    /// </summary>
    [NotMapped] public decimal SoldWeight => Lines.Where(l => l.Direction == LineDirection.Sell).Sum(l => l.NetWeight);
    [NotMapped] public decimal BoughtWeight => Lines.Where(l => l.Direction == LineDirection.Buy).Sum(l => l.NetWeight);
    /// <summary>
    /// A null, empty or whitespace name shows the walk-in label.
    /// </summary>
    [NotMapped] public string DisplayCustomer => !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName : L.T("عميل نقدي");
}

/// <summary>One line on an invoice (sold or bought gold).</summary>
public class InvoiceLine
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }

    public LineDirection Direction { get; set; }
    public int? ItemId { get; set; }          // null for bought/walk-in pieces
    /// <summary>
    /// Karat name and purity are copied onto the line, so later karat edits leave this line
    /// unchanged.
    /// </summary>
    public string KaratName { get; set; } = "";
    public int KaratId { get; set; }
    /// <summary>Purity snapshot.</summary>
    public int KaratPurity { get; set; }
    public string CategoryName { get; set; } = "";    // denormalized for reports/thermal printing
    public int? CategoryId { get; set; }
    public string Description { get; set; } = "";

    public decimal GrossWeight { get; set; }
    public decimal StonesWeight { get; set; }
    public decimal NetWeight { get; set; }

    public decimal PricePerGram { get; set; }    // price per gram used
    public decimal GoldValue { get; set; }

    /// <summary>
    /// MakingType tells how MakingValue is read. MakingAmount is the stored result and is not
    /// recomputed here.
    /// </summary>
    public MakingType MakingType { get; set; }
    public decimal MakingValue { get; set; }     // per-gram, fixed, or percent
    public decimal MakingAmount { get; set; }    // computed making total
    /// <summary>Discount amount deducted from the total.</summary>
    public decimal Discount { get; set; }
    public decimal StonesValue { get; set; }     // price component, separate from weight
    /// <summary>Stamp (دمغة) charge for this line.</summary>
    public decimal StampFee { get; set; }
    /// <summary>Amount the tax is computed on.</summary>
    public decimal TaxBase { get; set; }
    public decimal TaxRate { get; set; }         // snapshot of rate at sale time
    public decimal TaxAmount { get; set; }
    public decimal Deduction { get; set; }
    public decimal LineTotal { get; set; }

    // Profit tracking (sold gold): cost of goods = gold weight at average cost + making cost.
    public decimal GoldCost { get; set; }
    public decimal MakingCost { get; set; }

    [NotMapped] public string DirectionName => Display.Of(Direction);
    /// <summary>
    /// No floor: MakingAmount 500 with Discount 50 gives 450, and a discount above the making
    /// charge goes negative.
    /// </summary>
    [NotMapped] public decimal NetMaking => MakingAmount - Discount;
}
