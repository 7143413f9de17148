using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

/// <summary>النسخ الاحتياطي: نسخة دلوقتي، قائمة النسخ، الاستعادة واستيراد قاعدة بيانات.</summary>
public partial class BackupViewModel : ObservableObject
{
    [ObservableProperty] private List<BackupFile> _backups = [];
    [ObservableProperty] private BackupFile? _selected;
    [ObservableProperty] private string _lastBackupText = "";

    public BackupViewModel() => Load();

    [RelayCommand]
    private void Load()
    {
        Backups = BackupService.List();
        LastBackupText = AppSettings.LastBackupAt is { } at
            ? L.F("آخر نسخة احتياطية: {0:yyyy/MM/dd hh:mm tt}", at)
            : L.T("مفيش نسخة احتياطية لسه");
        LastBackupText += "\n" + L.F("فولدر النسخ: {0}", BackupService.Folder);
    }

    [RelayCommand]
    private void BackupNow()
    {
        string? path = null;
        // The same tag the self-check uses for a backup taken by hand.
        if (!Guard.Run(() => path = BackupService.AutoBackup("manual"))) return;
        Load();
        Dialogs.Info(L.F("تم حفظ النسخة الاحتياطية:\n{0}", path));
    }

    [RelayCommand]
    private void Restore()
    {
        if (Selected == null) return;
        var path = Selected.Path;
        if (!Dialogs.Confirm(L.F("استعادة النسخة «{0}»؟\nكل البيانات الحالية هتتبدل بيها، والبرنامج هيقفل ويفتح تاني.", Selected.Name))) return;
        if (!Guard.Run(() => BackupService.Restore(path))) return;
        Dialogs.Info(L.T("تمت الاستعادة. البرنامج هيعيد التشغيل دلوقتي."));
        App.Restart();
    }

    [RelayCommand]
    private void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("اختر ملف قاعدة البيانات"),
            Filter = L.T("قاعدة بيانات") + " (*.db)|*.db|" + L.T("كل الملفات") + " (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        var path = dialog.FileName;
        if (!Dialogs.Confirm(L.F("استيراد «{0}»؟\nكل البيانات الحالية هتتبدل بيها، والبرنامج هيقفل ويفتح تاني.", Path.GetFileName(path)))) return;
        if (!Guard.Run(() => BackupService.Import(path))) return;
        Dialogs.Info(L.T("تم الاستيراد. البرنامج هيعيد التشغيل دلوقتي."));
        App.Restart();
    }
}
