using System.ComponentModel.DataAnnotations.Schema;

namespace BeldeRia.Core.Entities;

/// <summary>حساب خزنة (نقدي، بنك، محفظة، تقسيط). الرصيد = الافتتاحي + الحركات.</summary>
public class Account
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public AccountType Type { get; set; }
    public string? Number { get; set; }
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }

    [NotMapped] public string TypeName => Display.Of(Type);
}

/// <summary>حركة على حساب خزنة: موجب داخل، سالب خارج.</summary>
public class AccountMove
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public Account Account { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public decimal Amount { get; set; }
    /// <summary>sale, purchase, void, payment, expense, deposit_fee, pawn_in, pawn_out, adjust,
    /// supplier, deposit, withdraw, transfer_in, transfer_out.</summary>
    public string Kind { get; set; } = "";
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    /// <summary>Pairs the two legs of a transfer.</summary>
    public int? TransferId { get; set; }
    public string? Notes { get; set; }
    public string UserName { get; set; } = "";
}
