/*
 * Runs one test per user-facing job, going through the factory, runtime and view as a host would
 * and then operating the Ui as a user would. The tests cover loading and reloading data, choosing
 * a language with fallbacks, reading preset files, solving each of the three modes, editing
 * inputs, presets and reset, the three forms of the scale, the worked steps, grading, the ruler's
 * overflow banner and pixel geometry, the landmark line, and the practice quiz. Answer solves a
 * quiz prompt from its own text, so the quiz loop can answer every question correctly.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace QuabeTec.ScaleCalculator.Tests;

/// <summary>../shared/JOBS.md 的每项工作一个测试，经由工厂 → 运行时 → 界面，像用户那样操作。</summary>
public class JobTests
{
    [AvaloniaFact]
    public void Load_in_a_host()
    {
        var factory = new ScaleCalculatorFactory();
        Assert.Equal(1, factory.ApiVersion);
        var dir = Ui.Dir();
        var runtime = factory.Create();
        var context = new Context("en", dir);
        runtime.Prepare(context);
        // With an empty directory, Prepare reports three progress steps and one log line holding
        // the language and the built-in counts of 6 presets and 5 landmarks.
        Assert.Equal(new[] { 0.1, 0.55, 0.9 }, context.Progress);
        var log = Assert.Single(context.Logs);
        Assert.Contains("语言 en", log);
        Assert.Contains("预设 6 档 / 地标 5 个", log);
        Assert.IsType<ScaleCalculatorView>(runtime.CreateView(context));
        // CreateView adds its own two steps after Prepare's three, on the same context.
        Assert.Equal(new[] { 0.1, 0.55, 0.9, 0.96, 1.0 }, context.Progress);

        // Dispose 放掉数据；没有 Prepare 的 CreateView 重新读入
        File.WriteAllText(Path.Combine(dir, "scales.json"), """{ "presets": [ { "n": 2000, "nameKey": "Plan" } ] }""");
        runtime.Dispose();
        var again = new Context("en", dir);
        // A fresh context is used, so its Progress shows only what this CreateView reports.
        var view = runtime.CreateView(again);
        Assert.Equal(new[] { 0.96, 1.0 }, again.Progress);
        // A "Plan" button proves that the scales.json written before Dispose was read by this
        // CreateView.
        Assert.Contains(view.GetLogicalDescendants().OfType<Button>(), b => (b.Content as TextBlock)?.Text == "Plan");
    }

    [AvaloniaFact]
    public void Language()
    {
        // Even with no i18n files, zh-CN shows the Chinese title.
        Assert.True(new Ui("zh-CN").Has("比例尺计算器"));
        // en.json has a trailing comma and is still accepted. fr.json cannot be parsed.
        var dir = Ui.Dir(("i18n/zh-CN.json", """{ "app.title": "Title Z", "mode.real": "Real Z" }"""),
            ("i18n/en.json", """{ "mode.real": "Real E", }"""),
            ("i18n/fr.json", "{ broken"));
        var en = new Ui("en-US", dir);
        // For en-US, mode.real comes from en.json, app.title from zh-CN.json, and "Find map
        // distance" from the built-in English text.
        Assert.True(en.Has("Title Z") && en.Has("Real E") && en.Has("Find map distance"));

        var error = new StringWriter();
        var old = Console.Error;
        // Console.Error is redirected to catch the warning about fr.json and is restored in
        // finally, so later tests write to the real stream.
        Console.SetError(error);
        try
        {
            var fr = new Ui("fr", dir);
            // Because fr.json is broken, every string falls back to zh-CN: first the file's keys,
            // then the built-in Chinese text.
            Assert.True(fr.Has("Title Z") && fr.Has("Real Z") && fr.Has("求图上距离"));
        }
        finally { Console.SetError(old); }
        Assert.Contains("fr.json", error.ToString());
    }

    [AvaloniaFact]
    public void Preset_data()
    {
        // The preset's n is given as the string "2000" and must still be read as a number.
        var ui = new Ui("en", Ui.Dir(("scales.json", """
            { "presets": [ { "n": "2000", "nameKey": "Plan 1:2000" } ],
              "spectrum": [ { "n": 5000, "labelKey": "Yard" } ],
              "landmarks": [ { "nameKey": "Bridge", "meters": 500 } ] }
            """)));
        // The Bridge landmark is 500 m = 50,000 cm; at the default 1:100,000 it is 0.5 cm on the
        // map.
        Assert.Equal("On map 0.5 cm", ui.Text("On map"));
        ui.Click("Plan 1:2000");
        Assert.True(ui.Has("1 : 2,000"));
        // At 1:2,000, 50,000 cm ÷ 2,000 = 25 cm. StartsWith leaves room for a note after the
        // number.
        Assert.StartsWith("On map 25 cm", ui.Text("On map"));
        // The landmark list holds only the one landmark from the file.
        Assert.Single(ui.All<ComboBox>().Last().Items);
    }

    [AvaloniaFact]
    public void Solve()
    {
        var ui = new Ui();
        ui.Click("Find scale");
        ui.Type(Ui.MapBox, "4");
        ui.Type(Ui.RealBox, "12");
        // 12 km = 1,200,000 cm, and 1,200,000 ÷ 4 cm = 300,000.
        Assert.True(ui.Has("1 : 300,000"));
        var scaleCard = ui.Box(Ui.NBox).FindLogicalAncestorOfType<Border>()!;
        // The scale card is highlighted in blue while Scale is the mode being solved, and goes
        // back to the plain border in other modes.
        Assert.Equal(Color.Parse("#2F6BFF"), ((ISolidColorBrush)scaleCard.BorderBrush!).Color);

        ui.Click("Find map distance");
        // Switching mode keeps the values already entered.
        Assert.True(ui.Has("4 cm") && ui.Has("12 km") && ui.Has("1 : 300,000"));
        ui.Type(Ui.NBox, "600000");
        // 1,200,000 cm ÷ 600,000 = 2 cm.
        Assert.True(ui.Has("2 cm"));
        Assert.Equal(Color.Parse("#E3E8F3"), ((ISolidColorBrush)scaleCard.BorderBrush!).Color);

        ui.Click("Find real distance");
        ui.Type(Ui.MapBox, "5");
        // 5 cm × 600,000 = 3,000,000 cm = 30 km.
        Assert.True(ui.Has("30 km"));
    }

    [AvaloniaFact]
    public void Enter_the_known_values()
    {
        var ui = new Ui();
        var slider = ui.All<Slider>().Single();
        ui.Type(Ui.MapBox, "5");
        // The map box and the slider are kept in step in both directions.
        Assert.Equal(5, slider.Value);
        Assert.True(ui.Has("5 km"));
        slider.Value = 2;
        Assert.Equal("2", ui.Box(Ui.MapBox).Text);
        ui.Type(Ui.MapBox, "abc");
        ui.Type(Ui.MapBox, "-1");
        // Non-numeric and negative input are ignored, so the last valid 2 cm stays, and 2 cm at
        // 1:100,000 gives 2 km.
        Assert.True(ui.Has("2 cm") && ui.Has("2 km"));

        ui.Click("Find map distance");
        var unit = ui.All<ComboBox>().First();
        Assert.Equal(new[] { "km", "m", "cm" }, unit.Items.Cast<string>());
        unit.SelectedIndex = 1;
        // Changing the unit to m rewrites 2 km as "2,000", with a group separator.
        Assert.Equal("2,000", ui.Box(Ui.RealBox).Text);
        ui.Type(Ui.RealBox, "500");
        // 500 m = 50,000 cm, and 50,000 ÷ 100,000 = 0.5 cm.
        Assert.True(ui.Has("0.5 cm"));
        ui.Type(Ui.NBox, "25000");
        // 50,000 cm ÷ 25,000 = 2 cm.
        Assert.True(ui.Has("2 cm"));
    }

    [AvaloniaFact]
    public void Presets_and_reset()
    {
        var ui = new Ui();
        ui.Click("Campus 1:10k");
        Assert.Equal("10,000", ui.Box(Ui.NBox).Text);
        // The preset sets N to 10,000; in the default Real mode, 3 cm × 10,000 = 30,000 cm = 300
        // m.
        Assert.True(ui.Has("300 m"));

        ui.Click("Find map distance");
        ui.Type(Ui.RealBox, "12");
        // The unit is still km: 12 km = 1,200,000 cm, and 1,200,000 ÷ 10,000 = 120 cm.
        Assert.True(ui.Has("120 cm"));
        ui.Click("Reset");
        // Reset brings back the starting 3 cm, 3 km and 1:100,000.
        Assert.True(ui.Has("3 cm") && ui.Has("3 km") && ui.Has("1 : 100,000"));
    }

    [AvaloniaFact]
    public void Three_forms_of_the_scale()
    {
        var ui = new Ui();
        Assert.True(ui.Has("1 : 100,000"));
        // At 1:100,000, 1 cm stands for 100,000 cm = 1 km, so the bar shows 1 km divisions.
        Assert.Equal("1 cm on the map = 1 km on the ground", ui.Text("1 cm on the map"));
        Assert.Equal("Each division 1 km, 5 divisions", ui.Text("Each division"));

        ui.Click("Campus 1:10k");
        Assert.Equal("1 cm on the map = 100 m on the ground", ui.Text("1 cm on the map"));
        Assert.Equal("Each division 100 m, 5 divisions", ui.Text("Each division"));

        Assert.Equal("图上 1 厘米代表实地 1 千米", new Ui("zh-CN").Text("图上 1 厘米"));
    }

    [AvaloniaFact]
    public void Worked_solution()
    {
        var ui = new Ui();
        // The steps start hidden, so their result line does not count as present.
        Assert.False(ui.Has("④ Result: 3 km"));
        ui.Click("Show steps");
        // The steps panel is found as the parent of step ③ and holds five lines.
        var steps = (StackPanel)ui.Tb("③").Parent!;
        Assert.Equal(5, steps.Children.Count);
        Assert.True(ui.Has("③ Substitute: 3 cm × 100,000") && ui.Has("④ Result: 3 km"));

        ui.Click("Find map distance");
        Assert.True(ui.Has("③ Substitute: 300,000 cm ÷ 100,000") && ui.Has("④ Result: 3 cm"));
        ui.Click("Find scale");
        Assert.True(ui.Has("③ Substitute: 300,000 cm ÷ 3 cm") && ui.Has("④ Result: 1 : 100,000"));

        ui.Click("Hide steps");
        // Hiding the steps collapses the panel and changes the button label back to "Show steps".
        Assert.False(steps.IsVisible);
        Assert.NotNull(ui.Button("Show steps"));
    }

    [AvaloniaFact]
    public void Grade()
    {
        var ui = new Ui();
        Assert.True(ui.Has("Large scale") && ui.Has("Small area · detailed · e.g. campus plan"));
        ui.Type(Ui.NBox, "500000");
        Assert.True(ui.Has("Medium scale") && ui.Has("Medium area · e.g. city map"));
        ui.Type(Ui.NBox, "5000000");
        // These follow the boundaries tested in RuleTests: up to 100,000 is large, up to 1,000,000
        // is medium, anything above is small.
        Assert.True(ui.Has("Small scale") && ui.Has("Large area · simplified · e.g. world map"));
    }

    [AvaloniaFact]
    public void Visual_ruler()
    {
        // The banner colour appears in the frame only while a value overflows the ruler.
        var banner = Color.Parse("#FDECEC").ToUInt32();
        var ui = new Ui();
        var ruler = ui.All<ScaleRuler>().Single();
        Assert.DoesNotContain(banner, Ui.Pixels(ui.Render(), out _));
        Assert.Equal(1000, ruler.Segment.MetersPerDiv);

        ui.Type(Ui.MapBox, "20");
        // 20 cm of map, which is 20 km at 1:100,000, overflows both the map bar and the
        // real-distance bar.
        Assert.True(ruler.MapOverflow && ruler.RealOverflow);
        Assert.Contains(banner, Ui.Pixels(ui.Render(), out _));
        ui.Click("Find map distance");
        // 1 km at 1:100,000 is 1 cm on the map, which fits, so the banner goes away.
        ui.Type(Ui.RealBox, "1");
        Assert.False(ruler.MapOverflow);
        Assert.DoesNotContain(banner, Ui.Pixels(ui.Render(), out _));
    }

    [AvaloniaFact]
    public void Right_aligned_ruler_labels_stay_inside()
    {
        var ruler = new ScaleRuler { Width = 800, Height = 470 };
        var window = new Window { Width = 800, Height = 470, Content = ruler };
        window.Show();
        var pixels = Ui.Pixels((WriteableBitmap)window.CaptureRenderedFrame()!, out int width);
        // 右边距 30 px：棒的右缘（含 1 px 描边）以外只有底色
        for (int y = 0; y < 470; y++)
            for (int x = width - 29; x < width; x++)
                Assert.True(pixels[y * width + x] == 0xFFFFFFFF, $"pixel ({x}, {y}) is drawn on");
    }

    [AvaloniaFact]
    public void Graphic_scale_is_drawn_at_the_scale_shown()
    {
        var ink = Color.Parse("#111A2E").ToUInt32();
        var ruler = new ScaleRuler { Width = 800, Height = 470 };
        var window = new Window { Width = 800, Height = 470, Content = ruler };
        window.Show();
        var pixels = Ui.Pixels((WriteableBitmap)window.CaptureRenderedFrame()!, out int width);
        // 分段尺的格子行：一行里连着 40 px 以上的墨色；“0” 写在它的起点之下
        var rows = Enumerable.Range(0, 470).Where(y => Enumerable.Range(0, width - 40)
            .Any(x => Enumerable.Range(x, 40).All(i => pixels[y * width + i] == ink))).ToList();
        int start = Enumerable.Range(0, width).First(x => pixels[rows[0] * width + x] == ink);
        // A non-white pixel within about 3 columns of the bar's left end, 3 to 14 rows below it,
        // is taken as the "0" label.
        Assert.Contains(Enumerable.Range(rows[^1] + 3, 12), y => Enumerable.Range(start - 3, 7)
            .Any(x => pixels[y * width + x] != 0xFFFFFFFF));

        // 棒宽放不下时换更细的分格，每格的宽仍按当前比例尺
        ruler.Width = window.Width = 450;
        // N is set straight on the state, without the UI, so Refresh must be called before Segment
        // reflects it.
        ruler.State.N = 250000;
        ruler.Refresh();
        // The frame is rendered again so the narrower width takes effect before Segment is read.
        window.CaptureRenderedFrame();
        var seg = ruler.Segment;
        Assert.True(seg.DivPx * seg.DivCount <= 450 - 64);
        // A division's width is its length on the map times px per cm. For example, 1,000 m at
        // 1:250,000 is 100,000 cm ÷ 250,000 = 0.4 cm.
        Assert.Equal(seg.MetersPerDiv * 100 / 250000 * ruler.PxPerCm, seg.DivPx, 6);
    }

    [AvaloniaFact]
    public void Real_world_ruler()
    {
        var ui = new Ui();
        var landmark = ui.All<ComboBox>().Last();
        Assert.Equal("Classroom 10 m", landmark.Items[0]);
        // 10 m = 1,000 cm, and 1,000 ÷ 100,000 = 0.01 cm, which is marked as barely visible.
        Assert.Equal("On map 0.01 cm · barely visible", ui.Text("On map"));
        landmark.SelectedIndex = 1;
        // 0.4 cm at 1:100,000 stands for 40,000 cm, which is 400 m on the ground.
        Assert.Equal("On map 0.4 cm", ui.Text("On map"));
        landmark.SelectedIndex = 4;
        // A landmark this long is shown in metres of map with a "too long" note.
        Assert.Equal("On map 400 m · too long", ui.Text("On map"));
    }

    [AvaloniaFact]
    public void Practice()
    {
        var ui = new Ui();
        ui.Type(Ui.QuizBox, "abc");
        ui.Enter();
        // A non-numeric answer is marked wrong, but "Show solution" is not offered yet.
        Assert.True(ui.Has("✗ Try again — read the steps") && !ui.Has("Show solution"));

        var modes = new HashSet<string>();
        for (int i = 1; i <= 100 && modes.Count < 3; i++)
        {
            // The Unit label tells the question type: cm means map distance, unitless means scale,
            // and anything else means real distance. The loop stops after 100 questions or once
            // all three types have been seen.
            modes.Add(ui.Text("Unit:") is "Unit: cm" or "Unit: (unitless)" ? ui.Text("Unit:") : "real");
            ui.Type(Ui.QuizBox, Answer(ui).ToString(CultureInfo.InvariantCulture));
            ui.Enter();
            // Each correct answer must raise the streak to i. On failure, the Unit text is printed
            // to help diagnose it.
            Assert.True(ui.Has("✓ Correct!") && ui.Has($"{i} in a row"), ui.Text("Unit:"));
            ui.Click("Next");
        }
        Assert.Equal(3, modes.Count);

        ui.Type(Ui.QuizBox, "0");
        ui.Click("Check");
        // This wrong answer resets the streak and brings up the "Show solution" button.
        Assert.True(ui.Has("✗ Try again — read the steps") && ui.Has("0 in a row") && ui.Has("Show solution"));
    }

    /// <summary>从题面（每个已知量都带单位）算出答案。</summary>
    static double Answer(Ui ui)
    {
        // The prompt is the only text containing "— what is".
        var prompt = ui.All<TextBlock>().First(t => t.Text?.Contains("— what is") == true).Text!;
        // Every "number unit" pair is converted to cm: km × 100,000 and m × 100. Group commas are
        // removed first.
        var given = Regex.Matches(prompt, @"([\d.,]+) (km|m|cm)\b")
            .Select(m => double.Parse(m.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture)
                * m.Groups[2].Value switch { "km" => 1e5, "m" => 100, _ => 1 }).ToList();
        var scale = Regex.Match(prompt, @"1:([\d,]+)");
        // A prompt without "1:N" asks for the scale, and its map distance is listed before its
        // real distance.
        if (!scale.Success) return given[1] / given[0];               // 求比例尺：实地 ÷ 图上
        double n = double.Parse(scale.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture);
        if (prompt.Contains("map distance in cm")) return given[0] / n; // 求图上距离
        // For example, 4 cm at 1:50,000 with "Unit: km" gives 200,000 cm ÷ 100,000 = 2.
        return given[0] * n / ui.Text("Unit:") switch { "Unit: km" => 1e5, "Unit: m" => 100, _ => 1 };
    }
}
