using System.ComponentModel.DataAnnotations;

namespace BeldeRia.Core.Entities;

/// <summary>Key-value application settings (shop name, tax rates, printer, ...).</summary>
public class Setting
{
    /// <summary>Dotted key e.g. "shop.name", "tax.iva.rate", "print.printer".</summary>
    [Key]
    public string Key { get; set; } = "";
    /// <summary>
    /// Nullable: a key can exist with no value stored.
    /// </summary>
    public string? Value { get; set; }
}
