namespace BeldeRia.Core.Services;

/// <summary>رصيد عربون عميل في عيار معيّن: الوزن وعدد القطع والعدد.</summary>
public sealed record DepositBalance(string CustomerName, string CustomerPhone, string KaratName, decimal Weight, int Pieces, int Count);
