using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BeldeRia.App.Infrastructure;

/// <summary>Dev tool for demo videos. It composites the app window, any child dialogs and
/// a fake cursor into 1920×1080 BGRA frames and pipes them into ffmpeg. Frames advance on
/// a wall-clock timer, so the video's timing does not depend on encode speed.</summary>
internal sealed class FrameRecorder
{
    private const int W = 1920, H = 1080;
    private readonly Window _main;
    private readonly Process _ffmpeg;
    private readonly Stream _pipe;
    /// <summary>
    /// One BGRA frame at 4 bytes per pixel is 1920 × 1080 × 4 = 8,294,400 bytes. ffmpeg's rawvideo
    /// input reads exactly this many bytes per frame.
    /// </summary>
    private readonly byte[] _buffer = new byte[W * H * 4];
    private readonly Stopwatch _clock = new();
    private readonly DispatcherTimer _timer;
    private readonly double _frameMs;
    private long _written;
    private bool _rendering;

    public Point Cursor { get; set; }               // relative to main window
    public long StartedAt { get; private set; }     // UTC ms of the first frame

    public FrameRecorder(Window main, string outFile, int fps = 15)
    {
        _main = main;
        _frameMs = 1000.0 / fps;
        var start = new ProcessStartInfo("ffmpeg")
            { RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
        // Splitting on spaces works only because these fixed arguments contain none. The output
        // path is added separately so a path with spaces stays one argument.
        foreach (var arg in ($"-y -v error -f rawvideo -pix_fmt bgra -s {W}x{H} -framerate {fps} -i - " +
            "-c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p").Split(' '))
            start.ArgumentList.Add(arg);
        start.ArgumentList.Add(outFile);
        _ffmpeg = Process.Start(start)!;
        _pipe = _ffmpeg.StandardInput.BaseStream;
        // Ticking at half the frame period means every frame slot is checked at least once. At 15
        // fps that is about every 33 ms.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(_frameMs / 2) };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _clock.Start();
        _timer.Start();
        Tick();
    }

    public void Stop()
    {
        _timer.Stop();
        Tick();                      // flush the frames up to now
        _pipe.Flush();
        // Closing stdin ends ffmpeg's input, and it may still be encoding afterwards, so the wait
        // below allows up to two minutes for it to exit.
        _pipe.Close();
        _ffmpeg.WaitForExit(120_000);
    }

    private void Tick()
    {
        // A tick that arrives while a frame is still being rendered or written is skipped.
        if (_rendering) return;
        // This is the number of frames that should exist by now, counting the frame at time zero.
        // At 15 fps and 200 ms elapsed, 200 / 66.67 = 3, so 4 are due.
        var due = (long)(_clock.Elapsed.TotalMilliseconds / _frameMs) + 1;
        if (due <= _written) return;                 // never duplicate a frame within one interval
        _rendering = true;
        try
        {
            Render();
            // When ticks fall behind, the same image is written several times so the video's
            // length still matches elapsed time.
            while (_written < due) { _pipe.Write(_buffer, 0, _buffer.Length); _written++; }
        }
        finally { _rendering = false; }
    }

    /// <summary>Screen position of the top-left corner of a window's content; the smaller X
    /// of both top corners is taken so mirrored (right-to-left) content works too.</summary>
    private static Point ContentOrigin(Window w)
    {
        var content = (FrameworkElement)((ContentControl)w).Content;
        var tl = content.PointToScreen(new Point(0, 0));
        var tr = content.PointToScreen(new Point(content.ActualWidth, 0));
        return new Point(Math.Min(tl.X, tr.X), tl.Y);
    }

    private static readonly Brush Shadow = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0));
    private static readonly Brush TitleBar = new SolidColorBrush(Color.FromRgb(0xF7, 0xF4, 0xEE));
    private static readonly Geometry Arrow = Geometry.Parse("M0,0 L0,22 L6,16 L10,25 L13,24 L9,15 L17,15 Z");

    /// <summary>Draws an element through a VisualBrush at its natural size; right-to-left
    /// elements are mirrored about the centre of the rectangle.</summary>
    private static void DrawContent(DrawingContext ctx, FrameworkElement el, Rect rect)
    {
        if (el.FlowDirection == System.Windows.FlowDirection.RightToLeft)
            ctx.PushTransform(new ScaleTransform(-1, 1, rect.X + rect.Width / 2, 0));
        ctx.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, rect);
        if (el.FlowDirection == System.Windows.FlowDirection.RightToLeft) ctx.Pop();
    }

    private void Render()
    {
        var origin = ContentOrigin(_main);
        var dv = new DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            ctx.DrawRectangle(_main.Background ?? Brushes.White, null, new Rect(0, 0, W, H));   // fresh background — no ghost trails

            if (_main.Content is FrameworkElement content)
                DrawContent(ctx, content, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            var open = Application.Current.Windows.OfType<Window>().Where(w => w != _main && w.IsVisible && w.Content is FrameworkElement);
            foreach (var win in open)
            {
                var el = (FrameworkElement)((ContentControl)win).Content;
                var o = ContentOrigin(win);
                // Dialog content is placed relative to the main window's content origin, the same
                // space the main content is drawn in.
                var rect = new Rect(o.X - origin.X, o.Y - origin.Y, el.ActualWidth, el.ActualHeight);
                // Dialog chrome is not part of the content, so a shadow and a 32-unit title bar
                // are drawn around and above the content rectangle.
                ctx.DrawRectangle(Shadow, null, new Rect(rect.X - 4, rect.Y - 30, rect.Width + 16, rect.Height + 42));
                ctx.DrawRectangle(TitleBar, new Pen(Brushes.Silver, 1), new Rect(rect.X - 1, rect.Y - 32, rect.Width + 2, 32));
                if (!string.IsNullOrEmpty(win.Title))
                {
                    // Right-to-left caption anchored near the title bar's right edge.
                    var title = new FormattedText(win.Title, System.Globalization.CultureInfo.CurrentUICulture,
                        System.Windows.FlowDirection.RightToLeft, new Typeface("Segoe UI"), 13,
                        Brushes.Black, 1.0);
                    ctx.DrawText(title, new Point(rect.Right - 12, rect.Y - 24));
                }
                ctx.DrawRectangle(win.Background ?? Brushes.White, null, rect);
                DrawContent(ctx, el, rect);
            }
            ctx.PushTransform(new TranslateTransform(Cursor.X - origin.X, Cursor.Y - origin.Y));
            ctx.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 1.4), Arrow);
            ctx.Pop();
        }
        // At 96 DPI one WPF unit is one pixel. Pbgra32 stores bytes in the B, G, R, A order that
        // ffmpeg is told to expect as bgra.
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.CopyPixels(_buffer, W * 4, 0);
    }
}
