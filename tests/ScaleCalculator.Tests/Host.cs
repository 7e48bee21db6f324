/*
 * Sets up a headless Avalonia test application that draws with Skia, and disables parallel test
 * runs. Context records what the model reports. Ui loads the model the way a host does, then acts
 * like a user: it finds controls by searching the view's logical tree, clicks with a mouse press
 * and release at a control's centre, and types by focusing a box, selecting its text and sending
 * text input. Every action ends with a render, so layout, bounds and pixels are current before the
 * next query. Pixels turns a captured frame into ARGB words, so tests can compare them with
 * Color.ToUInt32.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using GC.ModelSdk;

[assembly: AvaloniaTestApplication(typeof(QuabeTec.ScaleCalculator.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeTec.ScaleCalculator.Tests;

public sealed class TestApp : Application
{
    /// <summary>
    /// Turning headless drawing off makes Skia really paint, so CaptureRenderedFrame returns the
    /// pixels that the ruler and banner tests inspect.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize() => Styles.Add(new FluentTheme());
}

/// <summary>宿主上下文：记下进度与日志。</summary>
sealed class Context(string language, string dataDirectory) : IModelContext
{
    /// <summary>
    /// Only the progress values are kept; ReportProgress drops the message.
    /// </summary>
    public readonly List<double> Progress = new();
    public readonly List<string> Logs = new();
    public string DataDirectory => dataDirectory;
    public string Language => language;
    public void ReportProgress(double progress, string message) => Progress.Add(progress);
    public void Log(string message) => Logs.Add(message);
}

/// <summary>像宿主那样开窗（工厂 → Create → Prepare → CreateView），再像用户那样点按钮、打字、读文字。</summary>
sealed class Ui
{
    /// <summary>
    /// These are indexes into All&lt;TextBox&gt;() in logical-tree order, so they depend on the
    /// order in which the view adds its boxes: map, real, scale, quiz.
    /// </summary>
    public const int MapBox = 0, RealBox = 1, NBox = 2, QuizBox = 3;
    public readonly Window Window;
    public readonly Control View;

    /// <summary>
    /// With no data directory, each Ui gets a new empty temporary directory, so the model starts
    /// without data files.
    /// </summary>
    public Ui(string language = "en", string? dataDir = null)
    {
        var runtime = new ScaleCalculatorFactory().Create();
        var context = new Context(language, dataDir ?? Dir());
        runtime.Prepare(context);
        View = runtime.CreateView(context);
        Window = new Window { Width = 1400, Height = 900, Content = View };
        Window.Show();
        // The first render runs layout, so controls have bounds before any test clicks or reads
        // them.
        Render();
    }

    /// <summary>新的临时数据目录，写入给定的文件。</summary>
    public static string Dir(params (string Path, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("scale-calc-").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            // Creating the parent directory lets nested paths such as "i18n/en.json" be written.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }

    public WriteableBitmap Render() => (WriteableBitmap)Window.CaptureRenderedFrame()!;

    public IEnumerable<T> All<T>() => View.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Only buttons whose Content is a TextBlock can match, and Single throws unless exactly one
    /// has this text.
    /// </summary>
    public Button Button(string text) => All<Button>().Single(b => (b.Content as TextBlock)?.Text == text);
    public TextBox Box(int index) => All<TextBox>().ElementAt(index);
    /// <summary>
    /// This returns the first match in tree order and throws if no text starts with the prefix.
    /// </summary>
    public TextBlock Tb(string prefix) => All<TextBlock>().First(t => t.Text?.StartsWith(prefix) == true);
    public string Text(string prefix) => Tb(prefix).Text!;
    /// <summary>
    /// The text must match exactly and be effectively visible, so lines inside a hidden panel count
    /// as absent.
    /// </summary>
    public bool Has(string text) => All<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);

    public void Click(string text) => Click(Button(text));

    public void Click(Control control)
    {
        // The control is scrolled into view and rendered first, so TranslatePoint below uses its
        // current on-screen position.
        control.BringIntoView();
        Render();
        // The control's centre is converted to window coordinates, where the mouse events are
        // raised.
        var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(p, MouseButton.Left);
        Window.MouseUp(p, MouseButton.Left);
        Render();
    }

    public void Type(int box, string text)
    {
        var b = Box(box);
        b.Focus();
        // Selecting all makes the typed text replace the old value instead of being appended to
        // it.
        b.SelectAll();
        Window.KeyTextInput(text);
        Render();
    }

    public void Enter()
    {
        // The key goes to whichever control has focus, normally the box last used by Type.
        Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Window.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Render();
    }

    /// <summary>整帧像素，统一为 ARGB。</summary>
    public static uint[] Pixels(WriteableBitmap bitmap, out int width)
    {
        using var fb = bitmap.Lock();
        width = fb.Size.Width;
        // Rows are copied one at a time because RowBytes can be larger than width × 4.
        var raw = new int[width * fb.Size.Height];
        for (int y = 0; y < fb.Size.Height; y++)
            Marshal.Copy(fb.Address + y * fb.RowBytes, raw, y * width, width);
        // For Rgba8888, the red and blue bytes swap and alpha and green stay. #111A2E read as
        // 0xFF2E1A11 becomes 0xFF111A2E. Other formats pass through unchanged.
        bool rgba = fb.Format == PixelFormats.Rgba8888;
        return raw.Select(p => (uint)p)
            .Select(p => rgba ? (p & 0xFF00FF00) | (p >> 16 & 0xFF) | (p & 0xFF) << 16 : p).ToArray();
    }
}
