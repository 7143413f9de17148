using System.IO;
using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;

namespace BeldeRia.App.Infrastructure;

/// <summary>تشغيل أمر من الواجهة مع عرض الخطأ للمستخدم بدل ما البرنامج يقع، وتسجيل الأخطاء في ملف.</summary>
public static class Guard
{
    /// <summary>
    /// Runs the action and returns whether it finished. The services' own messages
    /// (InvalidOperationException, ArgumentException) are shown as they are; anything else is also
    /// logged. OperationCanceledException is a user's "no" and passes silently.
    /// </summary>
    public static bool Run(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Dialogs.Error(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Log(ex);
            Dialogs.Error(L.T("حدث خطأ غير متوقع وتم تسجيله:\n") + ex.Message);
            return false;
        }
    }

    /// <summary>Appends the error with its time to errors.log in the data folder; never throws.</summary>
    public static void Log(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Db.DataFolder);
            File.AppendAllText(Path.Combine(Db.DataFolder, "errors.log"),
                $"[{DateTime.Now:yyyy/MM/dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
