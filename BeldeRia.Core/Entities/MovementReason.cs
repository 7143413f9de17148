/*
 * These enums are numbered implicitly from zero, so inserting or reordering members shifts every
 * later value.
 */
namespace BeldeRia.Core.Entities;

public enum MovementReason
{
    OpeningBalance, Supply, Sale, Purchase, SaleVoid, PurchaseVoid,
    Adjustment, MeltOut, PieceRemoved, StockCount, PawnForfeit
}

public enum LineDirection { Sell, Buy }

public enum ItemStatus { InStock, Sold, Reserved, Removed }
