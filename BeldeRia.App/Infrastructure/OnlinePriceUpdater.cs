using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Services;
using BeldeRia.Core.Security;

using CommunityToolkit.Mvvm.Messaging;
using BeldeRia.Core;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// تحديث أعيرة الذهب من الموقع (goldbullioneg.com) حسب دولة المحل.
/// </summary>
public static class OnlinePriceUpdater
{
    /// <summary>
    /// يجلب الأسعار وبعد تأكيد المستخدم يحفظها كسعر يوم جديد.
    /// يعيد true إذا تم التحديث.
    /// </summary>
    public static async Task<bool> RunAsync()
    {
        if (!Markets.OnlineUpdateAvailable)
        {
            Dialogs.Info(L.T("التحديث التلقائي من الإنترنت متاح فقط لمصر والسعودية والإمارات والكويت وقطر والبحرين وعُمان بعملة كل دولة."
                + "\nأدخل الأسعار يدوياً من شاشة أسعار الذهب."));
            return false;
        }

        // Checked before the network fetch. The returned name is recorded in the audit entry.
        var by = Dialogs.Authorize(Perm.PricesEdit, L.T("تحديث أسعار الذهب من الإنترنت"));
        if (by == null) return false;

        var market = Markets.Current;
        var cur = AppSettings.Currency;

        List<OnlineKaratPrice> online;
        try
        {
            online = await OnlinePriceService.FetchAsync(market.Code);
        }
        catch (InvalidOperationException ex)
        {
            Dialogs.Error(ex.Message);
            return false;
        }

        var prices = MapPrices(online, out var basePrice);

        var updates = new List<PriceUpdate>();
        var msg = new System.Text.StringBuilder(L.F("أسعار {0} الآن من الموقع ({1} للجرام):\n\n", market.Name, cur));
        var big = false;
        var derived = new List<string>();
        foreach (var (karat, sell, buy, isDerived) in prices)
        {
            if (isDerived) derived.Add(karat.Name);
            updates.Add(new PriceUpdate(karat.Id, sell, buy));
            // A karat with no current sell price gets 0% and is never flagged. Example: 4000 →
            // 4700 is +17.5%, which sets big.
            var pct = karat.SellPrice > 0 ? (sell - karat.SellPrice) / karat.SellPrice * 100 : 0;
            if (karat.SellPrice > 0 && Math.Abs(pct) > 15) big = true;
            msg.Append(L.F("عيار {0}:  بيع {1:#,0.##} ← {2:#,0.##}   |   شراء {3:#,0.##} ← {4:#,0.##}", karat.Name, karat.SellPrice, sell, karat.BuyPrice, buy));
            if (isDerived) msg.Append(L.T("  (محسوب)"));
            if (karat.SellPrice > 0 && pct != 0) msg.Append($"   ({(pct > 0 ? "+" : "")}{pct:0.#}%)");
            msg.Append('\n');
        }
        // Empty when no active karat matches the site and neither 24 nor 21 is published.
        if (updates.Count == 0)
        {
            Dialogs.Error(L.T("لم يتم العثور على أسعار لأعيرة المحل في الموقع"));
            return false;
        }
        if (derived.Count > 0)
        {
            // basePrice is non-null here because derived entries exist only when a base karat was
            // found.
            msg.Append(L.F("\n(محسوب) = عيار {0} غير منشور في الموقع لـ{1}، فتم حسابه من عيار {2} حسب النقاء.\n",
                    string.Join("، ", derived), market.Name, basePrice!.Karat));
        }
        if (SinglePrice(online))
        {
            msg.Append(L.F("\nالموقع ينشر سعراً واحداً للجرام في {0}، فتم حساب سعر الشراء بنفس نسبة الفرق بين البيع والشراء في محلك.\n", market.Name));
        }
        if (big) msg.Append(L.T("\n⚠ يوجد تغيّر أكبر من 15% عن السعر الحالي — راجع الأسعار جيداً (هل عملة المحل في الإعدادات صحيحة؟).\n"));
        msg.Append(L.T("\nالمصدر: goldbullioneg.com\nحفظ هذه الأسعار في البرنامج؟"));

        if (!Dialogs.Confirm(msg.ToString(), L.T("تحديث الأسعار من الإنترنت"))) return false;

        var changed = 0;
        // changed is assigned inside the lambda. A false result stops before the audit log and the
        // notification.
        if (!Guard.Run(() => changed = PriceService.UpdatePrices(updates)))
            return false;

        AuditService.Log(L.T("تحديث الأسعار من الإنترنت"),
            L.F("المصدر goldbullioneg.com — {0} ({1}) — {2} عيار — بواسطة {3}", market.Name, cur, changed, by));
        WeakReferenceMessenger.Default.Send(new PricesChangedMessage());
        Dialogs.Info(changed == 0
                ? L.T("الأسعار في البرنامج مطابقة لأسعار الموقع بالفعل ✓")
                : L.F("تم تحديث أسعار {0} عيار من الإنترنت ✓", changed));
        // True only when at least one karat actually changed. Identical prices still count as a
        // successful run.
        return changed > 0;
    }

    /// <summary>
    /// تحديث آلي (في الخلفية): إن كان مفعّلاً وحان وقت التحديث يعيد أسعار الموقع صامتاً
    /// لو كانت مختلفة.
    /// يعيد عدد الأعيار المُحدّثة، أو null لو لم يكن وقت التحديث/غير مفعّل.
    /// </summary>
    public static async Task<int?> RunAutoAsync()
    {
        if (!AppSettings.AutoOnlinePrices || !Markets.OnlineUpdateAvailable) return null;
        // حد أقصى مرة كل 55 دقيقة
        if (AppSettings.LastAutoPricesAt is { } last && DateTime.Now - last < TimeSpan.FromMinutes(55)) return null;
        AppSettings.LastAutoPricesAt = DateTime.Now; // العلامة قبل الجلب: حتى لا تُعاد المحاولة عند فشل الإنترنت

        // Unlike RunAsync, fetch errors are not caught here and reach the caller.
        var online = await OnlinePriceService.FetchAsync(Markets.Current.Code);
        var prices = MapPrices(online, out _);
        // Returns 0 rather than null because the time slot has already been used.
        if (prices.Count == 0) return 0;
        // تغيّر أكبر من 15% = غالباً عيب في الموقع أو في عملة هذا الجهاز: لا نُطبّقه آلياً
        if (prices.Any(p => p.karat.SellPrice > 0
                            && Math.Abs((p.sell - p.karat.SellPrice) / p.karat.SellPrice) > 0.15m))
        {
            AuditService.Log(L.T("تحديث الأسعار التلقائي"),
                L.T("تم إيقاف التحديث: تغيّر أكبر من 15% عن السعر الحالي — حدّث الأسعار يدوياً وراجع عملة المحل"));
            return 0;
        }
        var changed = PriceService.UpdatePrices(prices.Select(p => new PriceUpdate(p.karat.Id, p.sell, p.buy)), L.T("التحديث التلقائي"));
        if (changed > 0) WeakReferenceMessenger.Default.Send(new PricesChangedMessage());
        return changed;
    }

    /// <summary>
    /// أسعار أعيرة المحل النشطة من الموقع: كل عيار ينشره بعينه، والباقي يُحسب من عيار الأساس حسب النقاء.
    /// </summary>
    private static List<(Karat karat, decimal sell, decimal buy, bool derived)> MapPrices(
        List<OnlineKaratPrice> online, out OnlineKaratPrice? basePrice)
    {
        // عيار الأساس: 24 إن نشره الموقع وإلا 21، ومنه يُشتق الباقي حسب النقاء
        basePrice = online.FirstOrDefault(o => o.Karat == "24") ?? online.FirstOrDefault(o => o.Karat == "21");
        // The 875 fallback never matters when basePrice is null, because no karat is derived
        // without a base.
        var basePurity = basePrice?.Karat == "24" ? 999 : 875;

        var list = new List<(Karat, decimal, decimal, bool)>();
        foreach (var k in PriceService.GetKarats(false).Where(x => x.IsActive))
        {
            // Trimmed so stray spaces in a shop karat name still match site labels such as "21".
            var match = online.FirstOrDefault(o => o.Karat == k.Name.Trim());
            decimal sell, buy;
            if (match != null)
            {
                sell = match.SellPrice;
                buy = match.BuyPrice;
            }
            else if (basePrice != null)
            {
                sell = PricingEngine.DerivePrice(basePrice.SellPrice, basePurity, k.Purity);
                buy = PricingEngine.DerivePrice(basePrice.BuyPrice, basePurity, k.Purity);
            }
            else continue;
            // A zero buy price means the site gave none. The shop's own buy/sell ratio is kept
            // when valid, else buy equals sell. Example: shop 4000/3900 and site sell 4100 give
            // buy 4100×3900/4000 = 3997.5 before Money rounding.
            if (buy <= 0)
                buy = k.SellPrice > 0 && k.BuyPrice > 0 && k.BuyPrice <= k.SellPrice
                    ? PricingEngine.Money(sell * k.BuyPrice / k.SellPrice)
                    : sell;
            list.Add((k, sell, buy, match == null));
        }
        return list;
    }

    /// <summary>الموقع ينشر سعراً واحداً للجرام في بعض الدول: لا سعر شراء منفصل.</summary>
    private static bool SinglePrice(List<OnlineKaratPrice> online)
        => online.Count > 0 && online.All(o => o.BuyPrice <= 0);
}
