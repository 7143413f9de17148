using BeldeRia.Core.Localization;

namespace BeldeRia.App.Licensing;

/// <summary>ثوابت الترخيص: عنوان سيرفر التراخيص، واسم المنتج، وبيانات التواصل، والمفتاح العام.</summary>
public static class LicenseConfig
{
    /// <summary>
    /// The licence server's address comes from BELDERIA_LICENSE_URL, the variable SmokeRunner reads
    /// too. The vendor's own address is not in the tree: without the variable this is a reserved
    /// ".invalid" name that never resolves, so every call reports offline.
    /// </summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("BELDERIA_LICENSE_URL") is { Length: > 0 } url
            ? url
            : "https://license.belderia.invalid/license.php";

    /// <summary>Product name the server signs into every token; LicenseVerifier compares it.</summary>
    public const string Product = "belderia";

    /// <summary>Shown on the licence window.</summary>
    public static string VendorContact => L.T("لشراء مفتاح ترخيص أو تجديده: تواصل مع مورّد البرنامج وابعتله كود الجهاز اللي فوق.");

    /// <summary>
    /// PLACEHOLDER. The vendor's public key is not in the tree and none is made here. With this
    /// empty value RSA import fails, LicenseVerifier.Decode returns null for every token, and the
    /// program stays unlicensed until the real key is put in its place.
    /// </summary>
    public const string PublicKeyPem = "";
}
