namespace BeldeRia.Core.Entities;

/// <summary>نوع حساب الخزنة.</summary>
public enum AccountType
{
    /// <summary>
    /// Stored as INTEGER in Accounts.Type, so existing numbers must stay fixed.
    /// </summary>
    Cash = 0,
    Bank = 1,
    Wallet = 2,      // محفظة
    Installment = 3, // تمارا وتابي
}
