/*
 * Tests the licence client and verifier without a real licence server. The first test sends every
 * client call to a StubHost running LicenseServer.Handle, then to the disposed host. The other
 * tests feed hand-built payloads to LicenseVerifier at a fixed UTC instant, so the expiry and
 * freshness checks never depend on the clock. P builds those payloads and counts ValidUntil and
 * Issued from that instant.
 */
using System.Security.Cryptography;
using System.Text;
using BeldeRia.Core.Licensing;
using BeldeRia.Stubs;
using Xunit;

namespace BeldeRia.Core.Tests;

public class LicenseTests
{
    static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    static LicensePayload P(string type, DateTime? expires = null, int validDays = 7, string machine = "PC-1",
        string product = "BeldeRia", int issuedMinutesAgo = 5)
        => new() { V = 1, Type = type, Product = product, Machine = machine, Expires = expires,
                   ValidUntil = Now.AddDays(validDays), Issued = Now.AddMinutes(-issuedMinutesAgo) };

    [Fact]
    public async Task TheStandInRefusesEveryAction_AndNoServerReadsOffline()
    {
        var server = new StubHost(LicenseServer.Handle);
        var client = new LicenseClient(server.BaseUrl + "/");
        LicenseResponse[] replies =
        [
            await client.TrialAsync("PC-1", "Counter", "1.0", Now),
            await client.ActivateAsync("KEY-1", "PC-1", "Counter", "1.0"),
            await client.ValidateAsync("KEY-1", "PC-1", "1.0"),
            await client.DeactivateAsync("KEY-1", "PC-1"),
            await client.AdminResetAsync("KEY-1", "PC-1", "123456"),
        ];
        // Each call gets the server's refusal: not ok, no token, and the server's own error and
        // message.
        Assert.All(replies, r => Assert.Equal((false, null, LicenseServer.Error, LicenseServer.Message),
            (r.Ok, r.Token, r.Error, r.Message)));

        server.Dispose();
        // With the host disposed, the call reports IsOffline instead of throwing.
        var offline = await client.ValidateAsync("KEY-1", "PC-1", "1.0");
        Assert.True(offline.IsOffline);
        Assert.False(offline.Ok);
    }

    [Fact]
    public void DecodeRefusesMalformedAndUnsignedTokens()
    {
        // مفتاح عام حقيقي غير مفتاح الترخيص
        using var other = RSA.Create();
        var pem = other.ExportSubjectPublicKeyInfoPem();
        var payload = LicenseVerifier.ToBase64Url(Encoding.UTF8.GetBytes(
            """{"v":1,"type":"full","product":"BeldeRia","machine":"PC-1","validUntil":"2099-01-01T00:00:00Z"}"""));

        // A null token, three parts, non-Base64URL text, an empty signature and 256 random bytes
        // checked against a different RSA key must all decode to null.
        foreach (var token in new[] { null, "a.b.c", "*.*", payload + ".",
                     payload + "." + LicenseVerifier.ToBase64Url(RandomNumberGenerator.GetBytes(256)) })
            Assert.Null(LicenseVerifier.Decode(token, pem));
    }

    [Fact]
    public void EvaluateFollowsProductMachineExpiryAndOnlineCheck()
    {
        // Machine ids match regardless of case.
        Assert.Equal(LicenseState.Licensed, LicenseVerifier.Evaluate(P("full"), "BeldeRia", "pc-1", Now));
        Assert.Equal(LicenseState.Trial, LicenseVerifier.Evaluate(P("trial", Now.AddDays(3)), "BeldeRia", "PC-1", Now));
        Assert.Equal(LicenseState.None, LicenseVerifier.Evaluate(P("full"), "Other", "PC-1", Now));
        // جهاز تاني يسبق انتهاء المدة
        Assert.Equal(LicenseState.None, LicenseVerifier.Evaluate(P("trial", Now), "BeldeRia", "PC-2", Now));
        // An expiry equal to Now already counts as expired.
        Assert.Equal(LicenseState.TrialExpired, LicenseVerifier.Evaluate(P("trial", Now), "BeldeRia", "PC-1", Now));
        // A full licence past both Expires and ValidUntil reads as expired.
        Assert.Equal(LicenseState.LicenseExpired, LicenseVerifier.Evaluate(P("full", Now.AddDays(-1), -3), "BeldeRia", "PC-1", Now));
        // When ValidUntil reaches Now and the licence has no expiry, the verifier asks for an
        // online check.
        Assert.Equal(LicenseState.NeedsOnlineCheck, LicenseVerifier.Evaluate(P("full", validDays: 0), "BeldeRia", "PC-1", Now));
    }

    [Fact]
    public void AdminResetIsForThisProductAndMachine_FreshAndUnexpired()
    {
        bool Valid(LicensePayload? p) => LicenseVerifier.IsValidAdminReset(p, "BeldeRia", "pc-1", Now);

        // A reset is accepted only with the admin_reset type, an expiry after Now, a matching
        // product and machine, and a recent issue time: 5 minutes passes and 31 fails.
        Assert.True(Valid(P("admin_reset", Now.AddMinutes(10))));
        Assert.False(Valid(null));
        Assert.False(Valid(P("full", Now.AddMinutes(10))));
        // A payload with no expiry at all is refused.
        Assert.False(Valid(P("admin_reset")));
        Assert.False(Valid(P("admin_reset", Now)));
        Assert.False(Valid(P("admin_reset", Now.AddMinutes(10), machine: "PC-2")));
        Assert.False(Valid(P("admin_reset", Now.AddMinutes(10), product: "Other")));
        Assert.False(Valid(P("admin_reset", Now.AddMinutes(10), issuedMinutesAgo: 31)));
    }
}
