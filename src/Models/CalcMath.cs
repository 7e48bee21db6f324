/*
 * Holds the three linked quantities of a map scale (map distance, real distance and the
 * denominator N) in centimetres. Solve recomputes whichever quantity Mode names from the other
 * two. The remaining static helpers turn centimetres into a value plus a unit key and format it,
 * with unit text supplied by a caller's translator t. PickSegment sizes a scale bar to a 1-2-5
 * step, Grade and SpectrumPosition place N on a classification and a log axis, and TryParseReal
 * and ToUnit convert between input-box units and centimetres. GenerateQuiz builds a
 * self-consistent random exercise that CheckAnswer grades by relative error.
 */
using System.Globalization;

// ============================================================
// 数学核心：三量 (图上距离/实际距离/比例尺) 求解、单位换算。
//
// 内部一律以【厘米】存储（double）；比例尺 N 为无量纲分母，
// 恒有 实际 = 图上 × N（图上厘米 → 实际厘米）。
// 例：1:100000 → N=100000；图上 2 cm → 实际 2×100000 cm = 2 km。
// ============================================================

namespace QuabeTec.ScaleCalculator
{
    /// <summary>界面状态：已知两量的组合（图上距离 / 比例尺 / 实际距离）。</summary>
    public sealed class ScaleState
    {
        /// <summary>图上距离，单位：厘米（内部基准）。</summary>
        public double MapCm = 3.0;

        /// <summary>实际距离，单位：厘米（内部基准）。</summary>
        public double RealCm = 300000.0;

        /// <summary>比例尺分母 N（1:N）。</summary>
        public double N = 100000.0;

        /// <summary>
        /// Names the quantity Solve overwrites; the other two fields are read as inputs.
        /// </summary>
        public SolveMode Mode;

        /// <summary>
        /// All four fields are value types, so the clone is an independent snapshot that later
        /// in-place Solve calls on the original do not alter.
        /// </summary>
        public ScaleState Clone() => new()
        {
            MapCm = MapCm, RealCm = RealCm, N = N, Mode = Mode,
        };
    }

    /// <summary>比例尺尺标的分段方案。</summary>
    public sealed class SegmentScale
    {
        /// <summary>每一大格代表的实际距离（米）。</summary>
        public double MetersPerDiv;

        /// <summary>每一大格对应的图上像素宽度。</summary>
        public double DivPx;

        /// <summary>大格数量。</summary>
        public int DivCount = 5;
    }

    /// <summary>一道随机练习题。</summary>
    public sealed class QuizItem
    {
        public SolveMode Mode;
        /// <summary>用 DefaultTexts 文案的 {0}/{1} 占位；参数见 <see cref="PromptArgs"/>。</summary>
        public string PromptKey = "";
        public object[] PromptArgs = Array.Empty<object>();
        /// <summary>
        /// Expressed in AnswerUnitKey, not always centimetres: Real quizzes store the HumanReal
        /// value, so 125000 cm is stored as 1.25 with unit.km.
        /// </summary>
        public double Answer;
        /// <summary>容差比例（0.02 = 2%），四舍五入误差不判错。</summary>
        public double Tolerance = 0.02;
        public string AnswerUnitKey = "unit.cm";
        /// <summary>解题步骤键（DefaultTexts），按序列出。</summary>
        public string[] StepKeys = Array.Empty<string>();
    }

    public static class ScaleMath
    {
        /// <summary>
        /// CmPerKm also serves as the 1:100000 boundary in Grade and the km threshold in HumanReal.
        /// </summary>
        public const double CmPerM = 100.0;
        public const double CmPerKm = 100000.0;

        /// <summary>计算入口：按 Mode 由其余两量求出第三量。</summary>
        public static void Solve(ScaleState s)
        {
            // The clamps write back into the state, so the caller sees corrected inputs even in
            // fields the current Mode does not solve for.
            if (s.MapCm < 0) s.MapCm = 0;
            if (s.RealCm < 0) s.RealCm = 0;
            // A floor of 1 keeps the later divisions by N finite.
            if (s.N < 1) s.N = 1;

            switch (s.Mode)
            {
                case SolveMode.Real: // 求实际距离
                    s.RealCm = s.MapCm * s.N;
                    break;
                case SolveMode.Map: // 求图上距离
                    s.MapCm = s.N > 0 ? s.RealCm / s.N : 0;
                    break;
                case SolveMode.Scale: // 求比例尺
                    // Map 3 cm and real 300000 cm give N = 100000; a map distance of about zero
                    // falls back to 1 instead of dividing.
                    s.N = s.MapCm > 1e-9 ? s.RealCm / s.MapCm : 1;
                    // Real shorter than map (map 3, real 2 gives 0.67) would be an enlargement, so
                    // N is raised back to 1.
                    if (s.N < 1) s.N = 1;
                    break;
            }
        }

        // ------------------------------------------------------------------
        //  单位换算 / 格式化
        // ------------------------------------------------------------------

        /// <summary>厘米数按量级换成「实际距离」显示单位。</summary>
        public static (double value, string unitKey) HumanReal(double cm)
        {
            // 250 cm gives (2.5, unit.m), and 300000 cm gives (3, unit.km).
            if (cm < CmPerM) return (cm, "unit.cm");
            if (cm < CmPerKm) return (cm / CmPerM, "unit.m");
            return (cm / CmPerKm, "unit.km");
        }

        /// <summary>数值的精度策略：按量级决定小数位数。</summary>
        public static string Num(double v)
        {
            // NaN and infinities display as a dash instead of a number.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
            double a = Math.Abs(v);
            // Large values lose all decimals and gain grouping, so 300000 prints as 300,000;
            // smaller ranges keep more decimals, for example 12.345 as 12.3 and 0.0456 as 0.046.
            if (a >= 1000) return v.ToString("#,##0", CultureInfo.InvariantCulture);
            if (a >= 10) return v.ToString("0.#", CultureInfo.InvariantCulture);
            if (a >= 1) return v.ToString("0.##", CultureInfo.InvariantCulture);
            if (a >= 0.01) return v.ToString("0.###", CultureInfo.InvariantCulture);
            // An exact zero returns here; values below 0.01 keep up to four decimals.
            if (a == 0) return "0";
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>实际距离 = 数值 + 单位（≥1 m 用 m，≥1 km 用 km），单位文字由界面的 t 译出。</summary>
        public static string FormatRealCm(double cm, Func<string, string> t)
        {
            var (v, key) = HumanReal(cm);
            return Num(v) + " " + t(key);
        }

        /// <summary>比例尺 N 的数字部分（无单位）。</summary>
        public static string FormatN(double n) => Num(Math.Round(n));

        /// <summary>比值形式：「1 : 100000」。</summary>
        public static string Digital(double n) => "1 : " + FormatN(n);

        /// <summary>地图 1 厘米 代表 多少：与 FormatRealCm 等价（换算自同一厘米量）。</summary>
        public static string VerbalDistance(double n, Func<string, string> t) => FormatRealCm(n, t);

        /// <summary>实际 realCm（厘米）缩成纸面长度 → 图上厘米。</summary>
        public static double RealToMapCm(double realCm, double n)
            => n > 0 ? realCm / n : 0;

        /// <summary>厘米 ↔ 像素线性换算（屏幕比例）。</summary>
        public static double CmToPx(double cm, double pxPerCm) => cm * pxPerCm;

        /// <summary>按地图真实比例把实际距离摆上图（图上厘米 → 屏幕像素）。</summary>
        public static double RealToMapPx(double realCm, double n, double pxPerCm)
            => RealToMapCm(realCm, n) * pxPerCm;

        // ------------------------------------------------------------------
        //  比例尺尺：随 (N, 屏幕比例) 自动分段
        //  目标：一大格约为 targetPx 像素。
        // ------------------------------------------------------------------

        public static SegmentScale PickSegment(double n, double pxPerCm, double targetPx)
        {
            // Both clamps keep the idealM expression positive and finite.
            if (n < 1) n = 1;
            if (pxPerCm < 1) pxPerCm = 1;

            // 目标：一大格约 targetPx 像素 → 它代表的实际米数之理想值
            double idealM = targetPx * n / (CmPerM * pxPerCm);
            if (idealM <= 0) idealM = 1;

            // 取 {1,2,5}×10^k 里离 ideal 最近的一档
            double best = 1, bestScore = double.MaxValue;
            // Distances are compared as log differences so closeness is by ratio; candidates run
            // from 0.001 m to 5e9 m, and on a tie the earlier, smaller step stays. For 2500 m,
            // 2000 differs by 0.097 and 5000 by 0.301, so 2000 wins.
            double idLog = Math.Log10(idealM);
            for (int e = -3; e <= 9; e++)
            {
                foreach (double m in new[] { 1.0, 2.0, 5.0 })
                {
                    double v = m * Math.Pow(10, e);
                    double d = Math.Abs(Math.Log10(v) - idLog);
                    if (d < bestScore) { bestScore = d; best = v; }
                }
            }

            // Turns the chosen step back into pixels: 2000 m × 100 / 100000 × 40 = 80 px, so five
            // divisions span 400 px.
            double divPx = best * CmPerM / n * pxPerCm;
            int divCount = 5;
            var total = divPx * divCount;
            // Adjacent candidates differ by at most 2.5×, so for a positive target five divisions
            // fall outside 2.5 to 9 targets only when the ideal lies beyond the candidate range.
            if (total > targetPx * 9.0) divCount = 4;
            else if (total < targetPx * 2.5) divCount = 6;

            return new SegmentScale
            {
                MetersPerDiv = best,
                DivPx = divPx,
                DivCount = divCount,
            };
        }

        /// <summary>一大格代表的实际距离格式化（米→至少 m，过短也合并到 cm）。</summary>
        public static string SegmentLabel(double meters)
        {
            // The unit text is fixed here instead of coming from a translator; 0.5 m gives 50 cm
            // and 2000 m gives 2 km.
            if (meters < 1) return Num(meters * CmPerM) + " cm";
            if (meters < 1000) return Num(meters) + " m";
            return Num(meters / 1000.0) + " km";
        }

        // ------------------------------------------------------------------
        //  比例尺分级 / 比例尺谱
        // ------------------------------------------------------------------

        public static ScaleGrade Grade(double n)
        {
            // Both bounds are inclusive: exactly 1:100000 is Large and exactly 1:1000000 is
            // Medium.
            if (n <= CmPerKm) return ScaleGrade.Large;   // ≤ 1:100000
            if (n <= CmPerKm * 10) return ScaleGrade.Medium; // ≤ 1:1000000
            return ScaleGrade.Small;
        }

        public static string GradeKey(double n) => Grade(n) switch
        {
            ScaleGrade.Large => "grade.large",
            ScaleGrade.Medium => "grade.medium",
            _ => "grade.small",
        };

        /// <summary>N 在对数尺度 1:1000 .. 1:1000000000 上的位置 [0,1]（用于谱尺定位）。</summary>
        public static double SpectrumPosition(double n)
        {
            if (n < 1) n = 1;
            // Maps log10(N) from 3..9 onto 0..1, so 1:1000 gives 0 and 1:1000000 gives 0.5; values
            // outside that span clamp to the ends.
            double v = (Math.Log10(n) - 3.0) / (9.0 - 3.0);
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        // ------------------------------------------------------------------
        //  输入解析：把输入框里的数字按当前单位解读为厘米
        // ------------------------------------------------------------------

        public static bool TryParseReal(string text, string unitKey, out double cm)
        {
            cm = 0;
            // Commas are removed as thousands separators and parsing uses the invariant culture,
            // so "1,200.5" is read as 1200.5 with a dot for decimals.
            var t = text.Replace(",", "").Trim();
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                || v < 0 || double.IsNaN(v) || double.IsInfinity(v))
                return false;
            // Any unit key other than m or km is read as centimetres.
            cm = unitKey switch
            {
                "unit.m" => v * CmPerM,
                "unit.km" => v * CmPerKm,
                _ => v,
            };
            return true;
        }

        /// <summary>把厘米数换成指定单位的数值（输入框初值用）。</summary>
        public static double ToUnit(double cm, string unitKey) => unitKey switch
        {
            "unit.m" => cm / CmPerM,
            "unit.km" => cm / CmPerKm,
            _ => cm,
        };

        // ------------------------------------------------------------------
        //  练习题生成
        // ------------------------------------------------------------------

        public static QuizItem GenerateQuiz(Random rnd, Func<string, string> t)
        {
            // Next(0, 3) yields 0 to 2; any value not matched as Real or Map falls to the default
            // branch and becomes a Scale question.
            var mode = (SolveMode)rnd.Next(0, 3);
            // 经典情形：图距 1–12 cm，比例 1:1000–1:10000000
            double map = new[] { 1, 2, 2.5, 3, 4, 5, 6, 8, 10, 12 }[rnd.Next(0, 10)];
            double n = new double[] { 1e3, 5e3, 1e4, 2.5e4, 5e4, 1e5, 5e5, 1e6, 5e6, 1e7 }[rnd.Next(0, 10)];
            // All three quantities come from one product, so every mode's answer matches the other
            // two values. For map 2.5 and n 5e4 this gives 125000 cm, or 1.25 km.
            double realCm = map * n;

            switch (mode)
            {
                case SolveMode.Real:
                {
                    // The answer is the human-unit value rather than centimetres, so the learner
                    // answers in the same unit the key names.
                    var (v, key) = HumanReal(realCm);
                    return new QuizItem
                    {
                        Mode = SolveMode.Real,
                        PromptKey = "quiz.promptReal",
                        PromptArgs = new object[] { FormatN(n), Num(map) },
                        Answer = v,
                        AnswerUnitKey = key,
                        StepKeys = new[] { "steps.2.formulaReal", "steps.4.result" },
                    };
                }
                case SolveMode.Map:
                {
                    return new QuizItem
                    {
                        Mode = SolveMode.Map,
                        PromptKey = "quiz.promptMap",
                        PromptArgs = new object[] { FormatN(n), FormatRealCm(realCm, t) },
                        Answer = map,
                        AnswerUnitKey = "unit.cm",
                        StepKeys = new[] { "steps.2.formulaMap", "steps.4.result" },
                    };
                }
                default:
                {
                    return new QuizItem
                    {
                        Mode = SolveMode.Scale,
                        PromptKey = "quiz.promptScale",
                        PromptArgs = new object[] { Num(map), FormatRealCm(realCm, t) },
                        Answer = n,
                        AnswerUnitKey = "unit.none",
                        StepKeys = new[] { "steps.1.unify", "steps.2.formulaScale", "steps.4.result" },
                    };
                }
            }
        }

        /// <summary>答案比对（容差内算正确）。</summary>
        public static bool CheckAnswer(QuizItem q, double input)
        {
            // A non-positive answer is always judged wrong, which also avoids dividing by zero;
            // generated answers are positive because map ≥ 1 and n ≥ 1000.
            if (q.Answer <= 0) return false;
            // Relative error against the default 2% tolerance: for an answer of 1.25, an input of
            // 1.27 is off by 0.016 and counts as correct.
            return Math.Abs(input - q.Answer) / q.Answer <= q.Tolerance;
        }
    }
}
