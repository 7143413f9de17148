/*
 * Pawn kind and status; zero values match the Pawns table defaults.
 */
namespace BeldeRia.Core.Entities;

public enum PawnKind { BuyBack = 0, Fee = 1 }
public enum PawnStatus { Active = 0, Redeemed = 1, Forfeited = 2, Cancelled = 3 }
