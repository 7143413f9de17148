/*
 * Holds the license data returned by the license server, with derived flags for trial and lifetime
 * licenses and a localized edition name.
 */
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Licensing;

/// <summary>حمولة الترخيص القادمة من سيرفر التراخيص.</summary>
public sealed class LicensePayload
{
    public int V { get; set; }
    public string? Key { get; set; }
    public string? Customer { get; set; }
    public string? Edition { get; set; }
    public string Product { get; set; } = "";
    public string? Plan { get; set; }
    /// <summary>نوع الترخيص؛ "trial" للتجربة.</summary>
    public string Type { get; set; } = "";
    public DateTime Issued { get; set; }
    /// <summary>بدء مدة الترخيص.</summary>
    public DateTime? Started { get; set; }
    public DateTime? Expires { get; set; }
    public DateTime ValidUntil { get; set; }
    public int MaxDevices { get; set; }
    /// <summary>الجهاز المرتبط بالترخيص.</summary>
    public string Machine { get; set; } = "";

    public bool IsTrial => Type == "trial";
    /// <summary>
    /// A license is lifetime only when it is not a trial and has no expiry date; a trial never
    /// counts as lifetime.
    /// </summary>
    public bool IsLifetime => !IsTrial && Expires is null;

    /// <summary>
    /// Any edition value other than "basic" or "enterprise", including null, gets the fallback
    /// label.
    /// </summary>
    public string EditionName => Edition switch
    {
        "basic" => L.T("أساسي"),
        "enterprise" => L.T("فروع / مؤسسات"),
        _ => L.T("احترافي"),
    };
}
