/*
 * Display row pairing an item with its karat, category, status names and total cost.
 */
using BeldeRia.Core.Entities;

namespace BeldeRia.App.ViewModels;

public sealed record SupplierPieceRow(Item Item, string KaratName, string CategoryName, string StatusName, decimal TotalCost);
