/*
 * Wraps core entities as list rows: piece and movement rows compute their display text on every
 * read from the wrapped entity, while the limit row keeps an editable minimum that raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace BeldeRia.App.ViewModels;

/// <summary>Display row for a single piece.</summary>
public sealed record PieceRow(Item Item)
{
    public string KaratName => Item.Karat?.Name ?? "";
    public string CategoryName => Item.Category?.Name ?? "";
    public string StatusName => Display.Of(Item.Status);
    /// <summary>
    /// Any making type other than PerGram or Fixed falls through to the percentage format.
    /// </summary>
    public string MakingText => Item.MakingType switch
    {
        MakingType.PerGram => L.F("{0:0.##} / جم", Item.MakingValue),
        MakingType.Fixed => L.F("{0:0.##} ثابت", Item.MakingValue),
        _ => $"{Item.MakingValue:0.##}%",
    };
}

/// <summary>Movement journal row (Out shown as a positive number).</summary>
public sealed record MovementRow(StockMovement Movement)
{
    public string KaratName => Movement.Karat?.Name ?? "";
    public string ReasonName => Display.Of(Movement.Reason);
    /// <summary>
    /// The signed weight picks the column: positive fills In, negative is negated into Out, and
    /// zero leaves both empty.
    /// </summary>
    public decimal? In => Movement.Weight > 0 ? Movement.Weight : null;
    public decimal? Out => Movement.Weight < 0 ? -Movement.Weight : null;
}

/// <summary>Safety limit row with an editable minimum.</summary>
public partial class LimitRow : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Current { get; init; } = "";
    /// <summary>
    /// The toolkit's source generator turns this field into a notifying Min property.
    /// </summary>
    [ObservableProperty] private decimal _min;
}
