namespace BeldeRia.Core.Data;

/// <summary>مكان قاعدة البيانات وفتحها وترقيتها.</summary>
public static class Db
{
    /// <summary>Folder of the database, backups and attachments.</summary>
    public static string DataFolder { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeldeRia");

    public static string DbPath => Path.Combine(DataFolder, "belderia.db");

    public static void UseDataFolder(string folder) => DataFolder = Path.GetFullPath(folder);

    public static DahabDbContext Create() => new(DbPath);

    /// <summary>Creates the folder and the database, then brings it up to the newest schema.</summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(DataFolder);
        using var db = Create();
        db.Database.EnsureCreated();
        Migrator.Apply(db);
    }

    /// <summary>No user and no role yet: the shop has not been set up.</summary>
    public static bool IsFirstRun()
    {
        using var db = Create();
        return !db.Users.Any() && !db.Roles.Any();
    }
}
