/*
 * Reads gold prices from a local StubHost built by PriceSite.Handler, whose lines give the market,
 * the karat, then the sell and buy prices. Egypt returns both prices; Saudi Arabia returns only
 * the sell price, with buy set to 0. A market that is absent from the site throws, and so does an
 * unreachable site, with a connection message.
 */
using BeldeRia.Core.Services;
using BeldeRia.Stubs;
using Xunit;

namespace BeldeRia.Core.Tests;

public class OnlinePriceTests : TestDb
{
    [Fact]
    public async Task FetchReadsTheStandInsPrices_AndFailuresAreInvalidOperation()
    {
        var site = new StubHost(PriceSite.Handler(["EG 21 3250 3200", "EG 24 3714.5 3657", "SA 21 301.25", "SA 18 258"]));
        AppSettings.Set("PriceSiteUrl", site.BaseUrl);

        Assert.Equal([new("21", 3250m, 3200m), new("24", 3714.5m, 3657m)], await OnlinePriceService.FetchAsync("EG"));
        // الخليج: سعر واحد للجرام (الشراء صفر) من جدول الـ AJAX
        Assert.Equal([new("21", 301.25m, 0m), new("18", 258m, 0m)], await OnlinePriceService.FetchAsync("SA"));
        // سوق بلا أسعار في الموقع
        await Assert.ThrowsAsync<InvalidOperationException>(() => OnlinePriceService.FetchAsync("KW"));

        site.Dispose();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => OnlinePriceService.FetchAsync("EG"));
        Assert.StartsWith("تعذر الاتصال بموقع أسعار الذهب", ex.Message);
    }
}
