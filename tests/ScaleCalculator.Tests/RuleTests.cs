/*
 * Tests the rules behind the jobs directly, with one case per branch: ScaleMath solving and
 * clamping, unit choice, ruler segments and labels, parsing real distances, grade boundaries and
 * answer tolerance, plus ScaleData's fallback to its built-in set and the JSON forms it accepts.
 */
namespace QuabeTec.ScaleCalculator.Tests;

/// <summary>各项工作所依赖的规则：每个分支一例。</summary>
public class RuleTests
{
    /// <summary>
    /// The helper builds a state, lets Solve change it in place, and returns it.
    /// </summary>
    static ScaleState Solved(double mapCm, double realCm, double n, SolveMode mode)
    {
        var s = new ScaleState { MapCm = mapCm, RealCm = realCm, N = n, Mode = mode };
        ScaleMath.Solve(s);
        return s;
    }

    [Fact]
    public void Solve_each_mode_and_clamps()
    {
        // 2 cm × 50,000 = 100,000 cm.
        Assert.Equal(100000, Solved(2, 1, 50000, SolveMode.Real).RealCm);
        // 600,000 cm ÷ 200,000 = 3 cm.
        Assert.Equal(3, Solved(1, 600000, 200000, SolveMode.Map).MapCm);
        // 1,200,000 ÷ 4 = 300,000; in Scale mode the N passed in is replaced.
        Assert.Equal(300000, Solved(4, 1200000, 1, SolveMode.Scale).N);

        // 负数归零、N 不小于 1；图上为 0 或实地小于图上时比例尺取 1
        var s = Solved(-3, -5, 0.5, SolveMode.Real);
        // Negative distances become 0, and the N of 0.5 is raised to 1.
        Assert.Equal((0.0, 0.0, 1.0), (s.MapCm, s.RealCm, s.N));
        Assert.Equal(1, Solved(0, 500, 7, SolveMode.Scale).N);
        // A real distance of 5 is smaller than the map distance of 10, so N becomes 1.
        Assert.Equal(1, Solved(10, 5, 7, SolveMode.Scale).N);
    }

    [Fact]
    public void HumanReal_picks_cm_m_or_km()
    {
        // The limits are 100 cm for metres and 100,000 cm for kilometres.
        Assert.Equal((99.0, "unit.cm"), ScaleMath.HumanReal(99));
        Assert.Equal((1.0, "unit.m"), ScaleMath.HumanReal(100));
        Assert.Equal((1.0, "unit.km"), ScaleMath.HumanReal(100000));
    }

    [Fact]
    public void PickSegment_ranges_divisions_and_labels_them()
    {
        var seg = ScaleMath.PickSegment(100000, 46, 62);
        // Both cases work out to 46 px per cm of map: 1,000 m at 1:100,000 is 1 cm = 46 px, and
        // 5,000 m at 1:250,000 is 2 cm = 92 px.
        Assert.Equal((1000.0, 46.0, 5), (seg.MetersPerDiv, seg.DivPx, seg.DivCount));
        seg = ScaleMath.PickSegment(250000, 46, 62);
        Assert.Equal(5000, seg.MetersPerDiv);
        Assert.Equal(92, seg.DivPx, 6);
        // N < 1 按 1 算
        Assert.Equal(ScaleMath.PickSegment(1, 46, 62).MetersPerDiv, ScaleMath.PickSegment(0.2, 46, 62).MetersPerDiv);

        // Labels under 1 m are given in cm, under 1,000 m in m, and otherwise in km.
        Assert.Equal("50 cm", ScaleMath.SegmentLabel(0.5));
        Assert.Equal("200 m", ScaleMath.SegmentLabel(200));
        Assert.Equal("2 km", ScaleMath.SegmentLabel(2000));
    }

    [Fact]
    public void TryParseReal_reads_the_unit_and_refuses_bad_input()
    {
        Assert.True(ScaleMath.TryParseReal(" 1,500 ", "unit.km", out var cm));
        // The input is trimmed and group commas are accepted; 1,500 km = 150,000,000 cm.
        Assert.Equal(150000000, cm);
        Assert.True(ScaleMath.TryParseReal("2.5", "unit.m", out cm));
        Assert.Equal(250, cm);
        Assert.True(ScaleMath.TryParseReal("7", "unit.cm", out cm));
        Assert.Equal(7, cm);
        // Negative values, text and NaN are all refused.
        Assert.False(ScaleMath.TryParseReal("-1", "unit.km", out _));
        Assert.False(ScaleMath.TryParseReal("abc", "unit.km", out _));
        Assert.False(ScaleMath.TryParseReal("NaN", "unit.km", out _));
    }

    [Fact]
    public void Grade_boundaries()
    {
        Assert.Equal(ScaleGrade.Large, ScaleMath.Grade(100000));
        // 100,000 is the last Large value and 1,000,000 the last Medium value.
        Assert.Equal(ScaleGrade.Medium, ScaleMath.Grade(100001));
        Assert.Equal(ScaleGrade.Medium, ScaleMath.Grade(1000000));
        Assert.Equal(ScaleGrade.Small, ScaleMath.Grade(1000001));
    }

    [Fact]
    public void CheckAnswer_within_two_percent()
    {
        var q = new QuizItem { Answer = 100 };
        Assert.True(ScaleMath.CheckAnswer(q, 102));
        Assert.True(ScaleMath.CheckAnswer(q, 98));
        // Answers within 2% are accepted, ends included; 102.5 is 2.5% off. An answer of 0 is not
        // accepted even when the reply is 0.
        Assert.False(ScaleMath.CheckAnswer(q, 102.5));
        Assert.False(ScaleMath.CheckAnswer(new QuizItem { Answer = 0 }, 0));
    }

    [Fact]
    public void ScaleData_Load_falls_back_to_the_built_in_set()
    {
        Assert.Equal(6, ScaleData.Load(Ui.Dir()).Presets.Count);
        // An empty presets list falls back to the 6 built-in presets, just as a missing file does.
        Assert.Equal(6, ScaleData.Load(Ui.Dir(("scales.json", """{ "presets": [] }"""))).Presets.Count);

        var error = new StringWriter();
        var old = Console.Error;
        Console.SetError(error);
        try
        {
            var data = ScaleData.Load(Ui.Dir(("scales.json", "{ \"presets\": [ {")));
            // Cut-off JSON replaces every list with the built-in set, and a message naming the
            // file goes to standard error.
            Assert.Equal((6, 4, 5), (data.Presets.Count, data.Spectrum.Count, data.Landmarks.Count));
        }
        finally { Console.SetError(old); }
        Assert.Contains("scales.json", error.ToString());

        var own = ScaleData.Load(Ui.Dir(("scales.json", """
            // 注释与尾逗号
            { "Presets": [ { "n": "2000", "nameKey": "p" }, ], "landmarks": [ { "nameKey": "l", "meters": 5 } ] }
            """)));
        // Property names are matched without regard to case, and n may be a string. A list left
        // out of the file stays empty instead of being filled from the built-in set.
        Assert.Equal((2000.0, "p", 0, 5.0), (own.Presets[0].N, own.Presets[0].NameKey, own.Spectrum.Count, own.Landmarks[0].Meters));
    }
}
