using System.Data;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Formatting;
using BeldeRia.Core.Localization;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Services;

public sealed record ReportDefinition(ReportKind Kind, string Title, string Permission, string Description);

public sealed record SummaryItem(string Label, string Value, bool Highlight = false);

/// <summary>
/// نتيجة تقرير: رأس + جدول (DataTable) + بطاقات ملخص.
/// </summary>
public sealed class ReportResult
{
    public string Title { get; init; } = "";
    public string Period { get; init; } = "";
    /// <summary>
    /// Table and Summary default to empty instances, so callers that never set them get no nulls.
    /// </summary>
    public DataTable Table { get; init; } = new();
    public List<SummaryItem> Summary { get; init; } = new();
}
