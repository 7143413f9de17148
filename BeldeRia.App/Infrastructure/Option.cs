using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// A value with the text a list shows for it. A record, so an option from a fresh list still
/// matches the selected one by value.
/// </summary>
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>قوائم الاختيار المشتركة بين الشاشات.</summary>
public static class Options
{
    /// <summary>Every making type; the first one is the screens' default.</summary>
    public static List<Option<MakingType>> MakingTypes =>
        Enum.GetValues<MakingType>().Select(t => new Option<MakingType>(t, Display.Of(t))).ToList();

    /// <summary>The methods a supplier's money can move by (instalments are for sales only).</summary>
    public static List<Option<PaymentMethod>> PaymentMethods =>
        new[] { PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.Transfer }
            .Select(m => new Option<PaymentMethod>(m, Display.Of(m))).ToList();

    public static List<Option<TaxBase>> TaxBases =>
        Enum.GetValues<TaxBase>().Select(b => new Option<TaxBase>(b, Display.Of(b))).ToList();

    /// <summary>
    /// The active treasury accounts, led by a null choice: the services then take the method's
    /// default account.
    /// </summary>
    public static List<Option<int?>> AccountChoices() =>
        [new(null, L.T("الحساب الافتراضي")),
         .. AccountService.GetActive().Select(a => new Option<int?>(a.Id, a.Name))];
}
