using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeldeRia.Core.Licensing;

/// <summary>يفكّ ويتحقّق من رمز الترخيص (مفتاح عام فقط — لا أسرار هنا).</summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Case-insensitive, so payload keys bind whatever their casing in the signed JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns null for any malformed, unsigned or wrongly versioned token. The token is a payload
    /// and a signature, each base64url, joined by one dot.
    /// </summary>
    public static LicensePayload? Decode(string? token, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] data = FromBase64Url(parts[0]), sig = FromBase64Url(parts[1]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // The signature is checked over the raw payload bytes before any JSON is parsed.
            if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
            LicensePayload? p = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(data), Json);
            // Only version 1 payloads are accepted.
            return p is not null && p.V == 1 ? p : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>رمز تحرير إداري موقّع بالمفتاح الخاص: صالح لمنتج/جهاز بعينه ولفترة قصيرة فقط
    /// (يضمن النيّة/القصر؛ القوة الأمنية المطلقة من توقيع المفتاح الخاص نفسه).</summary>
    public static bool IsValidAdminReset(LicensePayload? p, string product, string machine, DateTime nowUtc) =>
        p is not null && p.Type == "admin_reset" && p.Product == product
        && string.Equals(p.Machine, machine, StringComparison.OrdinalIgnoreCase)
        && p.Expires is not null && nowUtc < p.Expires.Value.ToUniversalTime()
        && p.Issued.ToUniversalTime() > nowUtc.AddMinutes(-30);   // يصدر دائماً ≤30 دقيقة (يستبعد موقّعاً مُعاد إصداره/مُفبرك لأمد)

    /// <summary>LicenseState-classification of a decoded token at time `now`.
    /// Never returns <see cref="LicenseState.Unknown"/> (that value is not produced by verification).</summary>
    public static LicenseState Evaluate(LicensePayload p, string product, string machine, DateTime nowUtc)
    {
        // Order matters: a wrong product or machine comes first, then hard expiry, then the
        // online-check date. A null Expires means no hard expiry.
        if (p.Product != product || !string.Equals(p.Machine, machine, StringComparison.OrdinalIgnoreCase))
            return LicenseState.None;
        if (p.Expires is not null && nowUtc >= p.Expires.Value.ToUniversalTime())
            return p.IsTrial ? LicenseState.TrialExpired : LicenseState.LicenseExpired;
        if (nowUtc >= p.ValidUntil.ToUniversalTime()) return LicenseState.NeedsOnlineCheck;
        return p.IsTrial ? LicenseState.Trial : LicenseState.Licensed;
    }

    public static byte[] FromBase64Url(string s)
    {
        string b = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: 10 characters get two '=' and 8 get none. A length with remainder
        // 1 cannot decode and throws FormatException, which Decode turns into null.
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
