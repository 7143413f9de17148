using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// تصدير تقرير لملف Excel — بصيغة Excel 2003 XML (SpreadsheetML) اللي Excel بيفتحها مباشرة:
/// العنوان والفترة، ثم الجدول، ثم بطاقات الملخص.
/// </summary>
public static class ExcelExporter
{
    private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

    /// <summary>Asks where to save, writes the file and says where it went.</summary>
    public static void Export(ReportResult report)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("تصدير إلى Excel"),
            Filter = L.T("ملف Excel") + " (*.xml)|*.xml",
            FileName = string.Concat(report.Title.Split(Path.GetInvalidFileNameChars())) + ".xml",
        };
        if (dlg.ShowDialog() != true) return;
        Write(report, dlg.FileName);
        Dialogs.Info(L.F("تم حفظ الملف:\n{0}", dlg.FileName));
    }

    private static void Write(ReportResult report, string file)
    {
        using var w = XmlWriter.Create(file, new XmlWriterSettings { Indent = true });
        w.WriteStartDocument();
        // This instruction makes Windows open the file in Excel rather than as plain XML.
        w.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
        w.WriteStartElement("", "Workbook", Ss);
        w.WriteAttributeString("xmlns", "ss", null, Ss);

        w.WriteStartElement("", "Styles", Ss);
        foreach (var (id, shade) in new[] { ("b", false), ("h", true) })
        {
            w.WriteStartElement("", "Style", Ss);
            w.WriteAttributeString("ss", "ID", Ss, id);
            w.WriteStartElement("", "Font", Ss);
            w.WriteAttributeString("ss", "Bold", Ss, "1");
            w.WriteEndElement();
            if (shade)
            {
                w.WriteStartElement("", "Interior", Ss);
                w.WriteAttributeString("ss", "Color", Ss, "#F4F1EA");
                w.WriteAttributeString("ss", "Pattern", Ss, "Solid");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();

        w.WriteStartElement("", "Worksheet", Ss);
        // Sheet names are limited to 31 characters and may not hold : \ / ? * [ ].
        var name = new string(report.Title.Where(c => !":\\/?*[]".Contains(c)).Take(31).ToArray());
        w.WriteAttributeString("ss", "Name", Ss, name.Length > 0 ? name : "Sheet1");
        w.WriteStartElement("", "Table", Ss);

        Row(w, "b", report.Title);
        Row(w, null, report.Period);
        Row(w, null);
        Row(w, "h", report.Table.Columns.Cast<DataColumn>().Select(c => (object)c.ColumnName).ToArray());
        foreach (DataRow r in report.Table.Rows) Row(w, null, r.ItemArray);
        if (report.Summary.Count > 0)
        {
            Row(w, null);
            foreach (var s in report.Summary) Row(w, s.Highlight ? "b" : null, s.Label, s.Value);
        }
        w.WriteEndElement(); // Table

        if (!L.IsEnglish)
        {
            w.WriteStartElement("WorksheetOptions", "urn:schemas-microsoft-com:office:excel");
            w.WriteElementString("DisplayRightToLeft", "urn:schemas-microsoft-com:office:excel", "");
            w.WriteEndElement();
        }
        w.WriteEndElement(); // Worksheet
        w.WriteEndElement(); // Workbook
        w.WriteEndDocument();
    }

    /// <summary>One row; numbers stay numbers, null and DBNull give empty cells.</summary>
    private static void Row(XmlWriter w, string? style, params object?[] cells)
    {
        w.WriteStartElement("", "Row", Ss);
        foreach (var value in cells)
        {
            w.WriteStartElement("", "Cell", Ss);
            if (style != null) w.WriteAttributeString("ss", "StyleID", Ss, style);
            if (value is not (null or DBNull))
            {
                var number = value is decimal or double or float or int or long or short;
                w.WriteStartElement("", "Data", Ss);
                w.WriteAttributeString("ss", "Type", Ss, number ? "Number" : "String");
                w.WriteString(number ? Convert.ToString(value, CultureInfo.InvariantCulture) : value.ToString());
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }
}
