/*
 * ExpenseCategory holds a name, display color and monthly budget. Each Expense points to one
 * category by CategoryId, records its payment method and an optional treasury AccountId, and
 * exposes MethodName as an unmapped label read through Display.Of.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BeldeRia.Core.Entities;

/// <summary>Monthly budgeting category for expenses.</summary>
public class ExpenseCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Hex color used when a category is created without choosing one.
    /// </summary>
    public string Color { get; set; } = "#C9A227";
    public decimal MonthlyBudget { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A recorded expense (cash/card/transfer) against a category.</summary>
public class Expense
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public ExpenseCategory? Category { get; set; }
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime Date { get; set; }
    public PaymentMethod Method { get; set; }
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int? AccountId { get; set; }
    [NotMapped] public string MethodName => Display.Of(Method);
}
