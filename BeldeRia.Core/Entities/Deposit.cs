/*
 * Deposit kind and status; zero values match the CustomerDeposits column defaults.
 */
namespace BeldeRia.Core.Entities;

public enum DepositKind { Repair = 0, Safekeeping = 1 }
public enum DepositStatus { Held = 0, Ready = 1, Returned = 2 }
