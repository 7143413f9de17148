/*
 * Copies an ID image into an "ids" subfolder under the attachments folder, using a unique file
 * name, and returns a forward-slash relative path for the record. `FullPath` turns such a path
 * back into an absolute one, and `Delete` goes through it.
 */
using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Services;

/// <summary>
/// المرفقات: صور بطاقة الهوية بتتعمل ليها نسخة من الملف الاصلي.
/// </summary>
public static class AttachmentService
{
    public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
    /// <summary>
    /// 10 MiB, which is 10,485,760 bytes. A file of exactly that size is accepted.
    /// </summary>
    const long MaxBytes = 10L * 1024 * 1024;

    public static string Folder => Path.Combine(Db.DataFolder, "attachments");

    /// <summary>نسخ صورة الهوية للمرفقات وترجع المسار النسبي للحفظ في السجل</summary>
    public static string SaveIdImage(string sourcePath)
    {
        if (!File.Exists(sourcePath))
            throw new InvalidOperationException(L.T("الصورة مش موجودة"));
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!ImageExtensions.Contains(ext))
            throw new InvalidOperationException(L.T("الصورة لازم تكون JPG أو PNG أو WEBP"));
        if (new FileInfo(sourcePath).Length > MaxBytes)
            throw new InvalidOperationException(L.T("الصورة أكبر من 10 ميجا"));
        // The name combines the local date as yyyyMMdd with a hyphen-free GUID and keeps the
        // lower-cased extension.
        var rel = Path.Combine("ids", $"{DateTime.Now:yyyyMMdd}_{Guid.NewGuid():N}{ext}");
        var dest = Path.Combine(Folder, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Copies without overwrite, so an existing destination would throw.
        File.Copy(sourcePath, dest);
        // Separators are stored as '/' however `Path.Combine` joined them, and `FullPath` converts
        // them back.
        return rel.Replace('\\', '/');
    }

    public static string FullPath(string rel)
    {
        // A blank path, any "..", or a rooted path gives null before any file access.
        if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..") || Path.IsPathRooted(rel))
            return null;
        var path = Path.GetFullPath(Path.Combine(Folder, rel.Replace('/', Path.DirectorySeparatorChar)));
        // After full normalization the result must still start with the attachments folder,
        // compared without case, and the file must exist, otherwise null.
        return path.StartsWith(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
    }

    public static void Delete(string rel)
    {
        var path = FullPath(rel);
        if (path != null)
        {
            // Only `IOException` is swallowed. Other exceptions from `File.Delete` propagate.
            try { File.Delete(path); }
            catch (IOException) { }
        }
    }
}
