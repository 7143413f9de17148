/*
 * Maps each domain enum value to a display label for UI bindings, passing every Arabic label
 * through L.T. Entity properties such as KindName, StatusName, TypeName and MethodName call these
 * overloads. Most switches end by falling back to the enum's own ToString, so an unlisted value
 * still shows its member name. The GlType, DepositKind, DepositStatus, PawnKind and PawnStatus
 * overloads instead end with a catch-all label.
 */
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Entities;

/// <summary>Arabic display names for the domain enums (used in UI bindings).</summary>
public static class Display
{
    /// <summary>
    /// Unlisted MakingType values fall back to the member name rather than throwing.
    /// </summary>
    public static string Of(MakingType t) => t switch { MakingType.PerGram => L.T("بالجرام"), MakingType.Fixed => L.T("مبلغ ثابت"), MakingType.Percent => L.T("نسبة %"), _ => t.ToString() };
    public static string Of(ItemStatus s) => s switch { ItemStatus.InStock => L.T("بالمخزن"), ItemStatus.Sold => L.T("مباعة"), ItemStatus.Reserved => L.T("محجوزة"), ItemStatus.Removed => L.T("مستبعدة"), _ => s.ToString() };
    /// <summary>
    /// No ToString fallback here: any GlType other than the four listed, including an undefined
    /// numeric value, gets the expenses label.
    /// </summary>
    public static string Of(GlType t) => t switch { GlType.Asset => L.T("أصول"), GlType.Liability => L.T("خصوم"), GlType.Equity => L.T("حقوق ملكية"), GlType.Revenue => L.T("إيرادات"), _ => L.T("مصروفات") };
    /// <summary>
    /// Two-way choice: every DepositKind other than Repair is labelled as safekeeping.
    /// </summary>
    public static string Of(DepositKind k) => k == DepositKind.Repair ? L.T("تصليح") : L.T("حفظ أمانة");
    /// <summary>
    /// Held and Ready are matched; every other status, whatever its value, shows the
    /// returned-to-customer label.
    /// </summary>
    public static string Of(DepositStatus s) => s switch { DepositStatus.Held => L.T("عندنا"), DepositStatus.Ready => L.T("جاهزة للتسليم"), _ => L.T("اتسلمت للعميل") };
    /// <summary>
    /// Eleven reasons are labelled; any other reason shows its member name.
    /// </summary>
    public static string Of(MovementReason r) => r switch
    {
        MovementReason.OpeningBalance => L.T("رصيد افتتاحي"),
        MovementReason.Supply => L.T("توريد"),
        MovementReason.Sale => L.T("بيع"),
        MovementReason.Purchase => L.T("شراء من عميل"),
        MovementReason.SaleVoid => L.T("إلغاء بيع"),
        MovementReason.PurchaseVoid => L.T("إلغاء شراء"),
        MovementReason.Adjustment => L.T("تسوية"),
        MovementReason.MeltOut => L.T("إرسال للصهر/التاجر"),
        MovementReason.PieceRemoved => L.T("استبعاد قطعة"),
        MovementReason.StockCount => L.T("تسوية جرد"),
        MovementReason.PawnForfeit => L.T("رهن اتصرف فيه"),
        _ => r.ToString()
    };
    public static string Of(InvoiceType t) => t switch { InvoiceType.Sale => L.T("بيع"), InvoiceType.Purchase => L.T("شراء"), InvoiceType.Exchange => L.T("استبدال"), _ => t.ToString() };
    public static string Of(InvoiceStatus s) => s switch { InvoiceStatus.Active => L.T("سارية"), InvoiceStatus.Voided => L.T("ملغاة"), _ => s.ToString() };
    public static string Of(LineDirection d) => d switch { LineDirection.Sell => L.T("بيع"), LineDirection.Buy => L.T("شراء"), _ => d.ToString() };
    public static string Of(AccountType t) => t switch { AccountType.Cash => L.T("خزنة نقدي"), AccountType.Bank => L.T("حساب بنكي"), AccountType.Wallet => L.T("محفظة إلكترونية"), AccountType.Installment => L.T("شركة تقسيط (تمارا/تابي)"), _ => t.ToString() };
    public static string Of(PaymentMethod m) => m switch { PaymentMethod.Cash => L.T("نقدي"), PaymentMethod.Card => L.T("فيزا"), PaymentMethod.Transfer => L.T("تحويل/محفظة"), PaymentMethod.Tamara => L.T("تمارا"), PaymentMethod.Tabby => L.T("تابي"), _ => m.ToString() };
    /// <summary>
    /// Every PawnKind other than BuyBack gets the administrative-fee safekeeping label.
    /// </summary>
    public static string Of(PawnKind k) => k == PawnKind.BuyBack ? L.T("بيع وإعادة شراء") : L.T("أمانة برسوم إدارية");
    /// <summary>
    /// Active, Redeemed and Forfeited are matched; any other status falls to the last branch, the
    /// cancelled label.
    /// </summary>
    public static string Of(PawnStatus s) => s switch { PawnStatus.Active => L.T("عندنا"), PawnStatus.Redeemed => L.T("اتسدّد واسترده العميل"), PawnStatus.Forfeited => L.T("اتصرف فيه المحل"), _ => L.T("ملغي") };
    /// <summary>
    /// TaxBase.None has its own label; only values outside the four listed fall back to the member
    /// name.
    /// </summary>
    public static string Of(TaxBase b) => b switch { TaxBase.MakingOnly => L.T("على المصنعية فقط"), TaxBase.MakingAndStamp => L.T("على المصنعية والدمغة"), TaxBase.Total => L.T("على إجمالي الفاتورة"), TaxBase.None => L.T("بدون ضريبة"), _ => b.ToString() };
}
