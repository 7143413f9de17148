/*
 * Holds a supplier's balance as a Gold21 amount and a Money amount, with a shared Zero.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

public sealed record SupplierBalance(decimal Gold21, decimal Money)
{
    public static readonly SupplierBalance Zero = new(0, 0);
}
