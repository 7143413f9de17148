namespace BeldeRia.App.Infrastructure;

/// <summary>باركود Code 128 كعرض الخطوط والمسافات بالوحدات.</summary>
public static class Code128
{
    /// <summary>
    /// Module widths of the whole symbol (start, data, check digit and stop), alternating bar and
    /// space and starting with a bar. ZXing picks the code sets, so runs of digits stay short.
    /// </summary>
    public static List<int> Encode(string text)
    {
        var modules = new ZXing.OneD.Code128Writer().encode(text);
        var widths = new List<int>();
        for (int i = 0; i < modules.Length;)
        {
            int j = i;
            while (j < modules.Length && modules[j] == modules[i]) j++;
            widths.Add(j - i);
            i = j;
        }
        return widths;
    }
}
