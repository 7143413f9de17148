using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Data;
using BeldeRia.Core.Licensing;
using BeldeRia.Core.Localization;

namespace BeldeRia.App.Licensing;

/// <summary>
/// ترخيص البرنامج على الجهاز ده: بيحتفظ بالرمز اللي سيرفر التراخيص وقّعه، وبيتحقق منه بالمفتاح
/// العام، وبيكلّم السيرفر للتجربة والتفعيل والتحقق وإلغاء التفعيل. مفيش حاجة غير رمز موقّع من
/// السيرفر بتخلّي البرنامج يشتغل.
/// </summary>
public static class LicenseManager
{
    /// <summary>The registry key under HKEY_CURRENT_USER that holds the stored values.</summary>
    private const string StoreKey = @"Software\BeldeRia\License";

    /// <summary>Stable per machine: a hash of the Windows machine GUID (or the machine name).</summary>
    public static string MachineId { get; } = ComputeMachineId();

    /// <summary>The verified payload of the stored token, or null when there is none.</summary>
    public static LicensePayload? Payload { get; private set; }
    public static LicenseState State { get; private set; } = LicenseState.None;
    /// <summary>Local time of the last answer the server signed.</summary>
    public static DateTime? LastOnlineCheck { get; private set; }

    /// <summary>
    /// Keeps the token in the registry on Windows; when false (smoke mode) it is a file in
    /// Db.DataFolder.
    /// </summary>
    public static bool UseRegistry { get; set; } = OperatingSystem.IsWindows();

    /// <summary>Only a running trial or licence, both from a verified token, allow use.</summary>
    public static bool CanUse => State is LicenseState.Trial or LicenseState.Licensed;
    public static bool IsTrial => State == LicenseState.Trial;

    /// <summary>Whole days until the payload expires, rounded up; 0 without an expiry.</summary>
    public static int DaysLeft => Payload?.Expires is { } e
        ? Math.Max(0, (int)Math.Ceiling((e.ToUniversalTime() - DateTime.UtcNow).TotalDays))
        : 0;

    public static string StatusText => State switch
    {
        LicenseState.Trial => L.F("نسخة تجريبية — متبقي {0} يوم", DaysLeft),
        LicenseState.Licensed => Payload is { IsLifetime: true }
            ? L.T("البرنامج مفعّل — ترخيص دائم")
            : L.F("البرنامج مفعّل — حتى {0:yyyy/MM/dd}", Payload?.Expires),
        LicenseState.TrialExpired => L.T("انتهت الفترة التجريبية — فعّل البرنامج بمفتاح الترخيص"),
        LicenseState.LicenseExpired => L.T("انتهى الترخيص — جدّده عشان تكمل"),
        LicenseState.NeedsOnlineCheck => L.T("لازم الجهاز يتصل بالإنترنت للتحقق من الترخيص"),
        LicenseState.Revoked => L.T("الترخيص اتوقف — تواصل مع الدعم الفني"),
        LicenseState.ClockTampered => L.T("تاريخ الجهاز مش مظبوط — اضبط التاريخ والساعة"),
        _ => L.T("البرنامج غير مفعّل — فعّله بمفتاح الترخيص"),
    };

    /// <summary>One short line for the main window's footer.</summary>
    public static string ShortStatus => State switch
    {
        LicenseState.Trial => L.F("تجريبي — {0} يوم", DaysLeft),
        LicenseState.Licensed => L.T("مفعّل ✓"),
        _ => L.T("غير مفعّل"),
    };

    private static LicenseClient Client() => new(LicenseConfig.ServerUrl);

    // ------------------------------------------------------------------ العمليات

    /// <summary>
    /// Reads the stored token. With none, the server is asked for this machine's trial; a stored
    /// token that no longer allows use is checked online once. Offline, the state simply stays.
    /// </summary>
    public static async Task InitializeAsync()
    {
        LastOnlineCheck = ReadDate("LastCheck");
        var token = Read("Token");
        Apply(token);
        if (token is null) await TrialAsync();
        else if (!CanUse) await RefreshAsync();
    }

    /// <summary>Activates with a key. Returns null on success, else the message to show.</summary>
    public static async Task<string?> ActivateAsync(string key)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0) return L.T("اكتب مفتاح الترخيص");
        var resp = await Client().ActivateAsync(key, MachineId, Environment.MachineName, UpdateService.CurrentText);
        return Accept(resp);
    }

    /// <summary>
    /// Checks the licence online (a trial is asked for again). Null on success. The stored token is
    /// first evaluated against the clock again, so an expiry stands whatever the server answers.
    /// </summary>
    public static async Task<string?> RefreshAsync()
    {
        Apply(Read("Token"));
        if (Payload is { IsTrial: false, Key: { Length: > 0 } key })
            return Accept(await Client().ValidateAsync(key, MachineId, UpdateService.CurrentText));
        return await TrialAsync();
    }

    /// <summary>Frees the key from this machine and forgets the token. Null on success.</summary>
    public static async Task<string?> DeactivateAsync()
    {
        if (Payload is not { Key: { Length: > 0 } key })
            return L.T("البرنامج مش متفعّل بمفتاح على الجهاز ده");
        var resp = await Client().DeactivateAsync(key, MachineId);
        if (!resp.Ok) return resp.Message ?? L.T("سيرفر التراخيص رفض الطلب");
        Write("Token", null);
        Apply(null);
        return null;
    }

    private static async Task<string?> TrialAsync()
    {
        // The first request's time is kept locally and sent every time, so the server sees when
        // this machine's trial really began.
        var started = ReadDate("TrialStart");
        if (started is null)
        {
            started = DateTime.Now;
            Write("TrialStart", started.Value.ToString("O", CultureInfo.InvariantCulture));
        }
        var resp = await Client().TrialAsync(MachineId, Environment.MachineName, UpdateService.CurrentText,
            started.Value.ToUniversalTime());
        return Accept(resp);
    }

    /// <summary>
    /// Keeps a server answer only when its token verifies with the public key. Returns null when the
    /// licence now allows use, else the message to show.
    /// </summary>
    private static string? Accept(LicenseResponse resp)
    {
        if (!resp.Ok)
        {
            // A key the server has stopped is forgotten here too.
            if (resp.Error == "revoked")
            {
                Write("Token", null);
                Apply(null);
                State = LicenseState.Revoked;
            }
            return resp.Message ?? L.T("سيرفر التراخيص رفض الطلب");
        }
        if (LicenseVerifier.Decode(resp.Token, LicenseConfig.PublicKeyPem) is null)
            return L.T("رد سيرفر التراخيص مش موثّق — تأكد إن ساعة الجهاز مظبوطة وجرّب تاني");
        Write("Token", resp.Token);
        LastOnlineCheck = DateTime.Now;
        Write("LastCheck", LastOnlineCheck.Value.ToString("O", CultureInfo.InvariantCulture));
        Apply(resp.Token);
        return CanUse ? null : StatusText;
    }

    /// <summary>Decodes and evaluates a token; anything that does not verify leaves State None.</summary>
    private static void Apply(string? token)
    {
        Payload = LicenseVerifier.Decode(token, LicenseConfig.PublicKeyPem);
        if (Payload is null) { State = LicenseState.None; return; }
        var now = DateTime.UtcNow;
        // The server never signs in the future: a clock behind the token's issue time (or the last
        // online check) by more than a day has been set back.
        var seen = new[] { Payload.Issued.ToUniversalTime(), LastOnlineCheck?.ToUniversalTime() ?? DateTime.MinValue }.Max();
        State = now < seen.AddDays(-1)
            ? LicenseState.ClockTampered
            : LicenseVerifier.Evaluate(Payload, LicenseConfig.Product, MachineId, now);
    }

    // ------------------------------------------------------------------ التخزين

    private static string StoreFile => Path.Combine(Db.DataFolder, "license.json");

    private static string? Read(string name)
    {
        if (UseRegistry && OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(StoreKey);
            return key?.GetValue(name) as string;
        }
        return ReadFile().GetValueOrDefault(name);
    }

    private static DateTime? ReadDate(string name) =>
        DateTime.TryParse(Read(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>A null value removes the entry.</summary>
    private static void Write(string name, string? value)
    {
        if (UseRegistry && OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(StoreKey);
            if (value is null) key.DeleteValue(name, false);
            else key.SetValue(name, value);
            return;
        }
        var all = ReadFile();
        if (value is null) all.Remove(name);
        else all[name] = value;
        Directory.CreateDirectory(Db.DataFolder);
        File.WriteAllText(StoreFile, JsonSerializer.Serialize(all));
    }

    private static Dictionary<string, string> ReadFile()
    {
        try
        {
            return File.Exists(StoreFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StoreFile)) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    private static string ComputeMachineId()
    {
        string? id = null;
        if (OperatingSystem.IsWindows())
        {
            // MachineGuid is written once when Windows is installed.
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (id ?? Environment.MachineName) + "|" + LicenseConfig.Product)), 0, 8);
        // Four groups of four: ABCD-1234-EF56-7890.
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
