namespace BeldeRia.App.Infrastructure;

/// <summary>Sent when gold prices or the settings behind them change, so screens reload.</summary>
public sealed record PricesChangedMessage;
