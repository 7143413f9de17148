using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// الميزان على المنفذ التسلسلي (من إعدادات Scale*): بيقرا السطور اللي الميزان بيبعتها باستمرار
/// (زي "ST,GS,+  12.345g") ويطلّع الوزن وهل القراءة ثابتة.
/// </summary>
public sealed partial class ScaleService
{
    public static ScaleService Instance { get; } = new();

    private volatile SerialPort? _port;
    private Thread? _reader;

    /// <summary>Raised on the UI thread for every reading: weight in grams and whether it is stable.</summary>
    public event Action<decimal, bool>? WeightReceived;

    public bool IsConnected => _port?.IsOpen == true;
    /// <summary>Why the last Start failed, or null.</summary>
    public string? LastError { get; private set; }
    public decimal LastWeight { get; private set; }

    public static IEnumerable<string> AvailablePorts() => SerialPort.GetPortNames().OrderBy(p => p);

    /// <summary>
    /// (Re)opens the port from the settings. False when the scale is off in the settings (LastError
    /// null) or the port cannot be opened (LastError says why).
    /// </summary>
    public bool Start()
    {
        Stop();
        LastError = null;
        if (!AppSettings.ScaleEnabled) return false;
        SerialPort? port = null;
        try
        {
            // An empty or malformed port name already throws here, so it is reported like a port
            // that does not open.
            port = new SerialPort(AppSettings.ScalePort, AppSettings.ScaleBaud)
            {
                NewLine = "\r\n",
                // A read gives up after five seconds, so Stop never waits longer than that.
                ReadTimeout = 5000,
            };
            port.Open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            port?.Dispose();
            LastError = L.F("تعذر فتح منفذ الميزان {0}: {1}", AppSettings.ScalePort, ex.Message);
            return false;
        }
        _port = port;
        _reader = new Thread(() => Read(port)) { IsBackground = true, Name = "Scale" };
        _reader.Start();
        return true;
    }

    public void Stop()
    {
        var port = _port;
        _port = null;
        if (port is null) return;
        // Closing the port ends the pending read, and with it the reading thread.
        try { port.Close(); } catch (IOException) { }
        port.Dispose();
        _reader?.Join(5000);
        _reader = null;
    }

    private void Read(SerialPort port)
    {
        while (_port == port)
        {
            string line;
            try { line = port.ReadLine(); }
            catch (TimeoutException) { continue; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException) { return; }

            var m = WeightRe().Match(line);
            if (!m.Success || !decimal.TryParse(m.Value.Replace(" ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var weight))
                continue;
            // "US" (unstable) or a "?" marks a reading still moving.
            var stable = !line.Contains("US") && !line.Contains('?');
            LastWeight = weight;
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => WeightReceived?.Invoke(weight, stable));
        }
    }

    [GeneratedRegex(@"[-+]?\s*\d+(\.\d+)?")]
    private static partial Regex WeightRe();
}
