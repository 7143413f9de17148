/*
 * Checks the English localisation. The first test switches the language and asks SeedService to
 * rename the seeded roles and categories, then switches back to confirm the names return to
 * Arabic. The second test scans the App and Core sources for every string passed to L.T or L.F and
 * every loc:T markup key. Each of these must have an English entry with the same placeholders.
 */
using System.Net;
using System.Text.RegularExpressions;
using BeldeRia.Core.Data;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;
using Xunit;

namespace BeldeRia.Core.Tests;

public class EnglishTests : TestDb
{
    [Fact]
    public void EnglishRenamesDefaultNamesAndTranslatesMessages()
    {
        SetUpShop();
        L.SetLanguage("en");
        SeedService.LocalizeDefaultNames();

        using (var db = Db.Create())
        {
            Assert.Contains(db.Roles, r => r.Name == "General manager");
            Assert.Contains(db.ProductCategories, c => c.Name == "Rings");
            Assert.Contains(db.ExpenseCategories, c => c.Name == "Rent");
        }
        Assert.Equal("Wrong username or password", AuthService.Login("admin", "wrong"));

        L.SetLanguage("ar");
        SeedService.LocalizeDefaultNames();
        using var back = Db.Create();
        Assert.Contains(back.Roles, r => r.Name == "المدير العام");
    }

    [Fact]
    public void DictionaryHasEveryLiteralWithItsPlaceholders()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BeldeRia.slnx"))) root = Path.GetDirectoryName(root)!;
        // Captures the first string literal of an L.T or L.F call, escaped quotes included.
        var code = new Regex(@"\bL\.[TF]\(\s*""((?:[^""\\]|\\.)*)""\s*[,)]");
        var xaml = new Regex(@"\{loc:T\s+([^}]*)\}");
        L.SetLanguage("en");

        var wrong = new List<string>();
        var sep = Path.DirectorySeparatorChar;
        foreach (var dir in new[] { "BeldeRia.App", "BeldeRia.Core" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*", SearchOption.AllDirectories)
                         .Where(f => !f.Contains($"{sep}bin{sep}") && !f.Contains($"{sep}obj{sep}")))
            {
                var text = File.ReadAllText(file);
                // C# keys are unescaped, and XAML keys are HTML-decoded and stripped of quotes, so
                // both match the strings used at run time.
                var keys = file.EndsWith(".cs") ? code.Matches(text).Select(m => Regex.Unescape(m.Groups[1].Value))
                    : file.EndsWith(".xaml") ? xaml.Matches(text).Select(m => WebUtility.HtmlDecode(m.Groups[1].Value.Trim().Trim('\'')))
                    : [];
                foreach (var key in keys)
                    if (L.English(key) is not { } en || !Placeholders(key).SequenceEqual(Placeholders(en)))
                        wrong.Add($"{Path.GetFileName(file)}: {key}");
            }
        Assert.Empty(wrong);
    }

    /// <summary>
    /// The placeholders are sorted, so a translation may reorder {0} and {1} but may not drop, add
    /// or reformat one.
    /// </summary>
    static IEnumerable<string> Placeholders(string s) => Regex.Matches(s, @"\{\d+[^}]*\}").Select(m => m.Value).Order();
}
