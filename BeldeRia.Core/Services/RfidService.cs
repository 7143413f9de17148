using Microsoft.EntityFrameworkCore;
using System.Text;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Services;

/// <summary>نتيجة جرد سريع بقارئ RFID: مقارنة الشرائح المقروءة بالمخزون.</summary>
public sealed class RfidCountResult
{
    public int Reads          { get; init; }                      // عدد القراءات
    public List<Item> Found    { get; init; } = new(); // في المخزون واتقرت
    public List<Item> Missing  { get; init; } = new(); // في المخزون الظاهري ولم تُقرأ
    public List<Item> NotInStock { get; init; } = new(); // شرائح مقروءة لكن القطعة مسحوبة/مباعة
    public List<string> Unknown { get; init; } = new(); // شرائح غير معروفة في السيستم

    public decimal FoundWeight   => Found.Sum(i => i.NetWeight);
    public decimal MissingWeight => Missing.Sum(i => i.NetWeight);
}

/// <summary>ربط الباركود بشريحة RFID والبحث بالمسح الضوئي.</summary>
public static class RfidService
{
    /// <summary>تحوّل باركود ASCII لسلسلة hex الخام اللي الـ EPC بيخزّنها (24 أو 32 حرف).</summary>
    public static string EpcFromBarcode(string barcode)
    {
        var bytes = Encoding.ASCII.GetBytes(barcode.Trim());
        // Up to 12 bytes pads to 12 (24 hex chars), otherwise to 16 (32 hex chars). For example,
        // "AB123" is 5 bytes plus 7 zero bytes, giving 24 hex chars.
        int size = bytes.Length > 12 ? 16 : 12;
        // Checked after choosing the size, so anything over 16 bytes throws instead of overflowing
        // the buffer.
        if (bytes.Length > 16) throw new InvalidOperationException(L.T("الباركود أطول من سعة الشريحة (16 حرف)"));
        var buf = new byte[size];
        bytes.CopyTo(buf, 0);
        return Convert.ToHexString(buf);
    }

    /// <summary>تحوّل EPC hex (24 أو 32 حرف) لباركود ASCII لو EPC متولّد من الباركود؛ وإلا null.</summary>
    public static string? BarcodeFromEpc(string epc)
    {
        var hex = Normalize(epc);
        if (hex.Length != 24 && hex.Length != 32) return null;
        try
        {
            var bytes = Convert.FromHexString(hex);
            // Trailing zero bytes are padding from EpcFromBarcode and are dropped. A tag that is
            // all zeros gives len 0 and returns null.
            int len = Array.FindLastIndex(bytes, b => b != 0) + 1;
            // Only printable ASCII (32 to 126) counts as a barcode-made EPC. Any other byte means
            // a real tag, so null.
            if (len == 0 || bytes.Take(len).Any(b => b < 32 || b > 126)) return null;
            return Encoding.ASCII.GetString(bytes, 0, len);
        }
        catch (FormatException) { return null; }
    }

    public static string Normalize(string raw)
    {
        var hex = raw.Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        // Drops separators and any other non-hex characters, then upper-cases, so stored and
        // scanned EPCs compare equal.
        return new string(hex.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>الـ EPC المتوقع لقطعة (الشريحة المربوطة، أو المتولّدة من الباركود).</summary>
    public static string EpcFor(Item item)
        => string.IsNullOrWhiteSpace(item.Rfid) ? EpcFromBarcode(item.Barcode) : Normalize(item.Rfid);

    /// <summary>بحث بكود ممسوح: باركود أولاً ثم شريحة RFID. null لو مالهوش مطابق.</summary>
    public static Item? Find(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        using var db = Db.Create();
        var q = db.Items.Include(i => i.Karat).Include(i => i.Category);

        var raw = code.Trim();
        var item = q.FirstOrDefault(i => i.Barcode == raw);
        if (item != null) return item;

        // القارئ ساعات بيقرأ الـ EPC بدل الباركود
        string epc = Normalize(raw);
        // Fewer than 8 hex digits is not treated as a tag code. Assign enforces the same minimum.
        if (epc.Length < 8) return null;
        item = q.FirstOrDefault(i => i.Rfid == epc);
        if (item != null) return item;

        // الـ EPC متولّد من الباركود
        var barcode = BarcodeFromEpc(epc);
        return barcode == null ? null : q.FirstOrDefault(i => i.Barcode == barcode);
    }

    /// <summary>
    /// جرد بالقارئ: بيقارن الشرائح المقروءة بالقطع المسجلة في السيستم.
    /// القطعة اللي متباعتش والشريحة مش متقرية تبقى "ناقصة"، والقطعة متباعة والشريحة متقرية تبقى "غير موجودة في المخزن".
    /// الفلاتر (عيار/تصنيف/مكان) بتضيّق المخزون المتوقع (الموجود والناقص) فقط.
    /// </summary>
    public static RfidCountResult Count(IEnumerable<string> reads, int? karatId = null, int? categoryId = null, string location = null)
    {
        // A reader reports the same tag many times. Reads are deduplicated case-insensitively, so
        // Reads counts distinct codes.
        var readList = reads.Select(r => r.Trim()).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        using var db = Db.Create();
        // Sold and removed pieces are loaded too, so their tags land in NotInStock instead of
        // Unknown. Pieces in any other status are not loaded, so their tags show as unknown.
        var items = db.Items.AsNoTracking().Include(i => i.Karat).Include(i => i.Category)
            .Where(i => i.Status == ItemStatus.InStock || i.Status == ItemStatus.Reserved
                     || i.Status == ItemStatus.Sold || i.Status == ItemStatus.Removed)
            .ToList();

        // القطعة الواحدة ممكن تتقرى بالباركود لو إعادة الطباعة لسه متعملتش
        var byCode = items.GroupBy(i => i.Barcode).ToDictionary(g => g.Key, g => g.First());
        // Keys are normalized the same way as reads. If two pieces share a tag, the first one
        // wins.
        var byEpc = items.Where(i => !string.IsNullOrWhiteSpace(i.Rfid)).GroupBy(i => Normalize(i.Rfid!))
                         .ToDictionary(g => g.Key, g => g.First());

        var seen = new HashSet<int>();
        var unknown = new List<string>();
        foreach (var raw in readList)
        {
            // Same lookup order as Find: barcode, then linked tag, then barcode decoded from the
            // EPC.
            var hit = byCode.GetValueOrDefault(raw);
            if (hit == null)
            {
                var epc = Normalize(raw);
                hit = byEpc.GetValueOrDefault(epc);
                if (hit == null)
                {
                    var asBarcode = BarcodeFromEpc(epc);
                    if (asBarcode != null) hit = byCode.GetValueOrDefault(asBarcode);
                }
            }
            if (hit == null) unknown.Add(raw);
            else seen.Add(hit.Id);
        }

        // المخزون المتوقع بعد الفلاتر
        var expected = items.Where(i => i.Status == ItemStatus.InStock || i.Status == ItemStatus.Reserved)
            .Where(i => (!karatId.HasValue || i.KaratId == karatId)
                     && (!categoryId.HasValue || i.CategoryId == categoryId)
                     && (string.IsNullOrWhiteSpace(location) || string.Equals(i.Location?.Trim(), location.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToList();

        return new RfidCountResult
        {
            Reads = readList.Count,
            Found = expected.Where(i => seen.Contains(i.Id)).OrderBy(i => i.Barcode).ToList(),
            Missing = expected.Where(i => !seen.Contains(i.Id)).OrderBy(i => i.Barcode).ToList(),
            NotInStock = items.Where(i => seen.Contains(i.Id) && (i.Status == ItemStatus.Sold || i.Status == ItemStatus.Removed))
                              .OrderBy(i => i.Barcode).ToList(),
            Unknown = unknown,
        };
    }

    public static void Assign(int itemId, string? epc)
    {
        using var db = Db.Create();
        var item = db.Items.First(i => i.Id == itemId);
        // A blank code clears the link instead of failing.
        var value = string.IsNullOrWhiteSpace(epc) ? null : Normalize(epc!);
        if (value != null && value.Length < 8)
            throw new InvalidOperationException(L.T("كود الشريحة غير صحيح"));
        // One tag may belong to only one piece. Relinking the same piece to its own tag is
        // allowed.
        if (value != null && db.Items.Any(i => i.Id != itemId && i.Rfid == value))
            throw new InvalidOperationException(L.T("كود الشريحة مسجل لقطعة تانية"));
        item.Rfid = value;
        // The audit entry is saved in the same SaveChanges as the link.
        AuditService.Add(db, L.T("ربط شريحة RFID"), item.Barcode + " — " + (value ?? "-"), null);
        db.SaveChanges();
    }
}
