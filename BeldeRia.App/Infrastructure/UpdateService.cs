using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using BeldeRia.App.Licensing;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>One entry of the update manifest: a newer version and where its program file is.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    /// <summary>The program file; a relative address is taken from the manifest's address.</summary>
    public string Url { get; init; } = "";
    public long Size { get; init; }
    /// <summary>SHA-256 of the program file in hex; the download is refused when it differs.</summary>
    public string Sha256 { get; init; } = "";
    public string Notes { get; init; } = "";
}

/// <summary>
/// تحديث البرنامج: ملف بيان (JSON) على عنوان من الإعدادات، وتنزيل النسخة الجديدة مع التحقق من بصمة
/// SHA-256، وسكربت بيستنى البرنامج يقفل ويبدّل الملف ويشغّل النسخة الجديدة.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Major.Minor.Build of the running program.</summary>
    private static Version Current => Three(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0));
    public static string CurrentText => Current.ToString(3);

    /// <summary>The UpdateManifestUrl setting, else update.json beside the licence server.</summary>
    public static string ManifestUrl =>
        AppSettings.Get("UpdateManifestUrl", new Uri(new Uri(LicenseConfig.ServerUrl), "update.json").ToString());

    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>The manifest's version when it is newer than this one, else null.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var info = await Http.GetFromJsonAsync<UpdateInfo>(ManifestUrl, Json, cts.Token);
        return info != null && System.Version.TryParse(info.Version, out var v) && Three(v) > Current ? info : null;
    }

    /// <summary>
    /// Checks once at start-up and offers a newer version. Being offline is normal here, so a
    /// failed check stays quiet; the settings screen checks by hand.
    /// </summary>
    public static async void CheckOnStartup(Window main)
    {
        try
        {
            var info = await CheckAsync();
            if (info != null) UpdateWindow.Offer(info, main);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException) { }
        catch (Exception ex) { Guard.Log(ex); }
    }

    /// <summary>
    /// Downloads the program file into the temp folder, reporting progress from 0 to 1. A file
    /// whose SHA-256 differs from the manifest is deleted and refused.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "BeldeRiaUpdate");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"BeldeRia-{info.Version}.exe");
        using var resp = await Http.GetAsync(new Uri(new Uri(ManifestUrl), info.Url),
            HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = info.Size > 0 ? info.Size : resp.Content.Headers.ContentLength ?? 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var input = await resp.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(file))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                sha.AppendData(buffer, 0, n);
                done += n;
                if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
            }
        }
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new InvalidOperationException(L.T("الملف اللي نزل مش سليم (بصمة SHA-256 مش مطابقة) — التحديث اتلغى"));
        }
        progress?.Report(1);
        return file;
    }

    /// <summary>
    /// Writes a batch script into workDir that waits for process pid to end, moves newExe over
    /// currentExe (retrying while the file is still locked) and starts currentExe. Returns its path.
    /// </summary>
    public static string WriteApplyScript(int pid, string newExe, string currentExe, string workDir)
    {
        var script = Path.Combine(workDir, "apply-update.cmd");
        var lines = new[]
        {
            "@echo off",
            // UTF-8, so paths with Arabic names survive.
            "chcp 65001 >nul",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" /NH | find \" {pid} \" >nul",
            "if not errorlevel 1 (",
            "  ping -n 2 127.0.0.1 >nul",
            "  goto wait",
            ")",
            "set tries=0",
            ":move",
            $"move /y \"{newExe}\" \"{currentExe}\" >nul",
            "if errorlevel 1 (",
            "  set /a tries+=1",
            "  if %tries% geq 30 exit /b 1",
            "  ping -n 2 127.0.0.1 >nul",
            "  goto move",
            ")",
            $"start \"\" \"{currentExe}\"",
        };
        // No byte-order mark: cmd would read it as part of the first command.
        File.WriteAllText(script, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        return script;
    }
}
