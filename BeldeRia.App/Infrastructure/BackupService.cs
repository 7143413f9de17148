using System.IO;
using Microsoft.Data.Sqlite;
using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>A backup file in the backup folder.</summary>
public sealed record BackupFile(string Path, string Name, DateTime CreatedAt, long Size);

/// <summary>
/// النسخ الاحتياطي: نسخة يومية أول دخول، ونسخة عند الخروج، ونسخ يدوية، والاستعادة والاستيراد.
/// النسخ بتتعمل بـ backup API بتاع SQLite فبتطلع سليمة حتى والبرنامج شغّال.
/// </summary>
public static class BackupService
{
    /// <summary>The BackupFolder setting, else "Backups" beside the database.</summary>
    public static string Folder => string.IsNullOrWhiteSpace(AppSettings.BackupFolder)
        ? Path.Combine(Db.DataFolder, "Backups")
        : AppSettings.BackupFolder;

    /// <summary>Daily backups are on and none was taken yet today.</summary>
    public static bool DailyBackupDue() =>
        AppSettings.AutoBackupDaily && (AppSettings.LastBackupAt is not { } last || last.Date < DateTime.Today);

    /// <summary>
    /// Backs the database up into Folder as BeldeRia-yyyyMMdd-HHmmss-tag.db, then keeps only the
    /// newest BackupKeep files, never deleting the file named in keep. Returns the new file.
    /// </summary>
    public static string AutoBackup(string tag, string? keep = null)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, $"BeldeRia-{DateTime.Now:yyyyMMdd-HHmmss}-{tag}.db");
        BackupTo(file);
        foreach (var old in List().Skip(Math.Max(1, AppSettings.BackupKeep)))
            if (!string.Equals(old.Path, keep, StringComparison.OrdinalIgnoreCase))
                File.Delete(old.Path);
        return file;
    }

    /// <summary>Backs the database up into the given file.</summary>
    private static void BackupTo(string file)
    {
        using (var source = Open(Db.DbPath, SqliteOpenMode.ReadOnly))
        using (var target = Open(file, SqliteOpenMode.ReadWriteCreate))
            source.BackupDatabase(target);
        AppSettings.LastBackupAt = DateTime.Now;
    }

    /// <summary>The program's backups in Folder, newest first.</summary>
    public static List<BackupFile> List()
    {
        if (!Directory.Exists(Folder)) return [];
        return new DirectoryInfo(Folder).GetFiles("BeldeRia-*.db")
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new BackupFile(f.FullName, f.Name, f.LastWriteTime, f.Length))
            .ToList();
    }

    /// <summary>Puts a backup in place of the database. The program must restart afterwards.</summary>
    public static void Restore(string file) => Replace(file, L.T("استعادة نسخة احتياطية"));

    /// <summary>Takes a database file from elsewhere (another machine, an old copy) in place of this one.
    /// The program must restart afterwards.</summary>
    public static void Import(string file) => Replace(file, L.T("استيراد قاعدة بيانات"));

    private static void Replace(string file, string action)
    {
        if (!Session.Can(Perm.BackupManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية النسخ الاحتياطي"));

        // The file must be one of this program's databases, and not from a newer version: an older
        // one is brought up to date by the migrator at the next start.
        int version, current;
        try
        {
            using var check = Open(file, SqliteOpenMode.ReadOnly);
            version = Migrator.ReadVersion(check);
        }
        catch (SqliteException)
        {
            throw new InvalidOperationException(L.T("الملف ده مش قاعدة بيانات من البرنامج"));
        }
        using (var live = Open(Db.DbPath, SqliteOpenMode.ReadOnly))
            current = Migrator.ReadVersion(live);
        if (version > current)
            throw new InvalidOperationException(L.T("الملف ده من إصدار أحدث من البرنامج — حدّث البرنامج الأول"));

        // The current data is kept first, so a wrong choice can be undone. Its pruning must not
        // delete the old backup that is about to be restored.
        AutoBackup("before-restore", file);
        // Pooled connections still hold the old file; they are closed before it is overwritten.
        SqliteConnection.ClearAllPools();
        using (var source = Open(file, SqliteOpenMode.ReadOnly))
        using (var target = Open(Db.DbPath, SqliteOpenMode.ReadWrite))
            source.BackupDatabase(target);
        AuditService.Log(action, Path.GetFileName(file));
    }

    /// <summary>An open connection without pooling, so the file is free once it is disposed.</summary>
    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = mode, Pooling = false,
        }.ToString());
        c.Open();
        return c;
    }
}
