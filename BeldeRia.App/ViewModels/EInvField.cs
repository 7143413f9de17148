/*
 * Describes one editable setting for data binding, raising change notifications when Value is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.ViewModels;

public sealed partial class EInvField : ObservableObject
{
    [ObservableProperty] private string _value = "";
    public required string Key { get; init; }
    public required string Label { get; init; }
    public bool Secret { get; init; }
    public bool Ltr { get; init; }
    public string Default { get; init; } = "";
    /// <summary>
    /// Non-empty only when Secret is set and AppSettings already holds a non-empty value under Key;
    /// otherwise an empty string.
    /// </summary>
    public string Hint => Secret && AppSettings.Get(Key, "") != "" ? L.T("محفوظ — اكتب جديد للتغيير") : "";
}
