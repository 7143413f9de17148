namespace BeldeRia.App.Infrastructure;

/// <summary>
/// One result of the quick search: its kind (screen, piece, customer…), the label and the line
/// under it, and what opening it does.
/// </summary>
public sealed record QuickHit(string Kind, string Label, string Sub, Action Open);
