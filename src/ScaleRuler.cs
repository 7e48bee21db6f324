/*
 * Draws a custom Avalonia control as a vertical stack: a map-length bar, an equation pill, a
 * real-distance bar, a segmented scale, a spectrum of reference scales, and a footer. Render reads
 * State and Data, converts lengths to pixels through ScaleMath at PxPerCm, and publishes the
 * overflow flags and the chosen Segment for the host to read. Each Draw method takes the current y
 * and returns the y just below what it drew, so Render chains them with fixed gaps. Every visible
 * label passes through T. Refresh recomputes Segment and requests a redraw.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace QuabeTec.ScaleCalculator;

/// <summary>实比例尺控件：双比例尺棒 + 比例方程 + 分段比例尺 + 等级光谱。</summary>
public sealed partial class ScaleRuler : Control
{
    /// <summary>
    /// Palette shared by every drawing method, parsed once when the type loads.
    /// </summary>
    private static readonly Color CInk = Color.Parse("#111A2E");
    private static readonly Color CInkDim = Color.Parse("#5B6A86");
    private static readonly Color CInkFaint = Color.Parse("#8A97B1");
    private static readonly Color CLine = Color.Parse("#E3E8F3");
    private static readonly Color CLineStrong = Color.Parse("#D2DAEA");
    private static readonly Color CAccent = Color.Parse("#2F6BFF");
    private static readonly Color CAccentSoft = Color.Parse("#EAF1FF");
    private static readonly Color CAccentDark = Color.Parse("#1F4FD0");
    private static readonly Color CSuccess = Color.Parse("#1F9D6B");
    private static readonly Color CWarn = Color.Parse("#D98613");
    private static readonly Color CDanger = Color.Parse("#D64545");
    private static readonly Color CSurfaceAlt = Color.Parse("#F7F9FE");
    private static readonly Color CSurface = Color.Parse("#FFFFFF");
    // 跨平台 CJK 字体（显式声明，避免 fontconfig 偶发回退报错）
    static readonly Typeface Font = new("Noto Sans CJK SC, Microsoft YaHei, Arial");

    /// <summary>
    /// Plain properties, so assigning them does not redraw; call Refresh afterwards.
    /// </summary>
    public ScaleState State { get; set; } = new();
    public ScaleData Data { get; set; } = new();
    /// <summary>比例尺版面的明细标签也要随语言切换，由窗口注入。</summary>
    public Func<string, string> T { get; set; } = k => k;
    /// <summary>
    /// Pixels per centimetre; tick spacing, bar fill lengths and segment sizing all scale with it.
    /// </summary>
    public double PxPerCm = 46;
    /// <summary>
    /// Overwritten by each Render with the real bar width, so 520 only holds before the first full
    /// render.
    /// </summary>
    public double MaxBarWidth = 520;

    /// <summary>
    /// Both flags and Segment are set during Render and keep their last values when Render returns
    /// early.
    /// </summary>
    public bool MapOverflow { get; private set; }
    public bool RealOverflow { get; private set; }
    public SegmentScale Segment { get; private set; } = new() { MetersPerDiv = 1000, DivPx = 46 };

    public void Refresh()
    {
        // Uses the same arguments as Render, so Segment matches the next draw unless
        // DrawSegmentScale narrows it.
        Segment = ScaleMath.PickSegment(State.N, PxPerCm, 62);
        InvalidateVisual();
    }

    // ---- 绘制基础 ----
    static void Text(DrawingContext dc, string s, double x, double y, double size, Color color,
        FontWeight? weight = null, TextAlignment align = TextAlignment.Left)
    {
        // x is an anchor: Center shifts left by half the text width and Right by the full width,
        // so a 40 px text centred at x=100 starts at 80.
        var ft = MakeText(s, size, color, weight);
        ft.TextAlignment = align;
        dc.DrawText(ft, new Point(align == TextAlignment.Center ? x - ft.Width / 2
            : align == TextAlignment.Right ? x - ft.Width : x, y));
    }

    static void RoundRect(DrawingContext dc, Rect r, double radius, IBrush fill, IPen? pen = null)
        => dc.DrawRectangle(fill, pen, new RoundedRect(r, radius));

    static void Dot(DrawingContext dc, double x, double y, double r, IBrush fill)
        => dc.DrawEllipse(fill, null, new Point(x, y), r, r);

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        double w = Bounds.Width, h = Bounds.Height;
        // Too small to lay out; nothing is drawn and the flags are not updated.
        if (w < 40 || h < 40) return;
        dc.FillRectangle(new SolidColorBrush(CSurface), new Rect(0, 0, w, h));

        double left = 34, right = 30;
        // Example: w=300 gives 300−34−30 = 236 px; the bar never drops below 60 px.
        double barW = Math.Max(60, w - left - right);
        MaxBarWidth = barW;

        double mapPx = ScaleMath.CmToPx(State.MapCm, PxPerCm);
        double realPx = ScaleMath.RealToMapPx(State.RealCm, State.N, PxPerCm);
        // Half-pixel tolerance keeps a bar that fits exactly from being flagged through rounding.
        MapOverflow = mapPx > barW + 0.5;
        RealOverflow = realPx > barW + 0.5;
        Segment = ScaleMath.PickSegment(State.N, PxPerCm, 62);

        // Fixed gaps are added between sections; each Draw method returns its own bottom edge.
        double y = 16;
        Text(dc, T("ruler.title"), left, y, 13, CInk, FontWeight.SemiBold);
        Text(dc, ScaleMath.Digital(State.N), w - right, y + 1, 14, CAccentDark, FontWeight.SemiBold,
            TextAlignment.Right);
        y += 30;

        y = DrawMapBar(dc, left, y, barW, mapPx);
        y += 22;
        DrawEquation(dc, left, y, barW);
        y += 30;
        y = DrawRealBar(dc, left, y, barW, realPx);
        y += 24;
        y = DrawSegmentScale(dc, left, y, barW);
        y += 24;
        y = DrawSpectrum(dc, left, y, barW);
        y += 34;
        DrawFooter(dc, left, y, barW);
    }

    double DrawMapBar(DrawingContext dc, double x, double y, double barW, double mapPx)
    {
        Text(dc, T("ruler.mapBar"), x, y, 11.5, CInkDim, FontWeight.SemiBold);
        Text(dc, ScaleMath.Num(State.MapCm) + " " + T("unit.cm"), x + barW, y, 12.5, CAccent,
            FontWeight.SemiBold, TextAlignment.Right);
        y += 20;
        const double h = 34;
        var outline = new Rect(x, y, barW, h);
        RoundRect(dc, outline, 9, new SolidColorBrush(CSurfaceAlt), new Pen(new SolidColorBrush(CLine)));

        // One tick per centimetre, capped at 30. Example: barW 236, PxPerCm 46 gives maxCm 6, but
        // the break stops at i=6, so ticks 1–5 are drawn with labels at 2 and 4.
        int maxCm = Math.Min(30, (int)(barW / PxPerCm) + 1);
        for (int i = 1; i <= maxCm; i++)
        {
            double cx = x + i * PxPerCm;
            // Skips a tick that would sit on the rounded right border.
            if (cx > x + barW - 2) break;
            dc.DrawLine(new Pen(new SolidColorBrush(CLineStrong)), new Point(cx, y + h - 7), new Point(cx, y + h));
            if (i % 2 == 0)
                Text(dc, i.ToString(CultureInfo.InvariantCulture), cx, y + h + 2, 9.5, CInkFaint,
                    null, TextAlignment.Center);
        }

        // The fill is clamped to the bar and skipped below half a pixel; it is inset by 1 px so
        // the outline stays visible.
        double fillW = Math.Min(mapPx, barW);
        if (fillW > 0.5)
        {
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(CAccentSoft, 0),
                    new GradientStop(CAccent, 1),
                },
            };
            RoundRect(dc, new Rect(x + 1, y + 1, fillW - 2, h - 2), 8, grad,
                new Pen(new SolidColorBrush(MapOverflow ? CDanger : CAccentDark), 1.5));
        }

        double endX = x + Math.Min(mapPx, barW);
        Dot(dc, x + 2, y + h / 2, 4, new SolidColorBrush(CSurface));
        // The end marker and its label appear only when the length fits; otherwise a red » at the
        // right edge shows the value runs past the bar.
        if (!MapOverflow)
        {
            Dot(dc, endX - 2, y + h / 2, 5, new SolidColorBrush(CSurface));
            Dot(dc, endX - 2, y + h / 2, 3, new SolidColorBrush(CAccentDark));
            // Value label sits above the bar, right-aligned to the fill's end.
            Text(dc, ScaleMath.Num(State.MapCm) + " " + T("unit.cm"), endX - 4, y - 16, 11, CAccentDark,
                FontWeight.SemiBold, TextAlignment.Right);
        }
        else
        {
            Text(dc, "»", x + barW - 14, y + h / 2 - 9, 16, CDanger, FontWeight.Bold);
        }

        return y + h;
    }

    void DrawEquation(DrawingContext dc, double x, double y, double barW)
    {
        double cx = x + barW / 2;
        // The dashed line is drawn first so the opaque pill hides its middle.
        dc.DrawLine(new Pen(new SolidColorBrush(CLineStrong), 1, DashStyle.Dash),
            new Point(x, y + 10), new Point(x + barW, y + 10));
        string eq = T("ruler.equals");
        var ft = MakeText(eq, 11, CInkDim, FontWeight.SemiBold);
        // Pill width follows the translated text plus 11 px padding per side.
        double pillW = ft.Width + 22;
        RoundRect(dc, new Rect(cx - pillW / 2, y, pillW, 21), 10,
            new SolidColorBrush(CSurface), new Pen(new SolidColorBrush(CLine)));
        Text(dc, eq, cx, y + 4, 11, CInkDim, FontWeight.SemiBold, TextAlignment.Center);
    }

    double DrawRealBar(DrawingContext dc, double x, double y, double barW, double realPx)
    {
        // HumanReal returns a display number and a unit key; the key is translated through T.
        var (shown, unit) = ScaleMath.HumanReal(State.RealCm);
        Text(dc, T("ruler.realBar"), x, y, 11.5, CInkDim, FontWeight.SemiBold);
        Text(dc, ScaleMath.Num(shown) + " " + T(unit), x + barW, y, 12.5, CSuccess, FontWeight.SemiBold,
            TextAlignment.Right);
        y += 20;

        const double h = 30;
        RoundRect(dc, new Rect(x, y, barW, h), 9, new SolidColorBrush(CSurfaceAlt),
            new Pen(new SolidColorBrush(CLine)));

        double fillW = Math.Min(realPx, barW);
        if (fillW > 0.5)
        {
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#DFF5EA"), 0),
                    new GradientStop(CSuccess, 1),
                },
            };
            RoundRect(dc, new Rect(x + 1, y + 1, fillW - 2, h - 2), 8, grad,
                new Pen(new SolidColorBrush(RealOverflow ? CDanger : CSuccess), 1.5));
        }

        // Five dashed dividers split the bar into sixths, independent of the fill length.
        for (int i = 1; i < 6; i++)
        {
            double gx = x + barW * i / 6.0;
            dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#80FFFFFF")), 1, DashStyle.Dash),
                new Point(gx, y + 5), new Point(gx, y + h - 5));
        }

        if (!RealOverflow)
            Dot(dc, x + fillW - 2, y + h / 2, 4, new SolidColorBrush(CSurface));
        else
            Text(dc, "»", x + barW - 14, y + h / 2 - 9, 16, CDanger, FontWeight.Bold);

        // Caption is centred over the bar, on top of the fill.
        Text(dc, T("ruler.sameWidth"), x + barW / 2, y + h / 2 - 7, 10.5, CInkDim,
            null, TextAlignment.Center);

        return y + h;
    }

    double DrawSegmentScale(DrawingContext dc, double x, double y, double barW)
    {
        Text(dc, T("ruler.segment"), x, y, 11.5, CInkDim, FontWeight.SemiBold);
        Text(dc, T("ruler.segmentHint"), x + barW, y + 1, 10, CInkFaint, null, TextAlignment.Right);
        y += 20;

        var seg = Segment;
        double total = seg.DivPx * seg.DivCount;
        // If the chosen segment is wider than the bar, it is re-picked with a third of the usual
        // target and stored, so the host sees the narrower one.
        if (total > barW)
        {
            seg = ScaleMath.PickSegment(State.N, PxPerCm, 62 / 3.0);
            Segment = seg;
            total = seg.DivPx * seg.DivCount;
        }

        // Centres the scale. Example: DivPx 46 × 4 divisions = 184 px in a 236 px bar gives a 26
        // px offset.
        double sx = x + Math.Max(0, (barW - total) / 2);
        const double rowY = 13;
        for (int i = 0; i < seg.DivCount; i++)
        {
            var rect = new Rect(sx + i * seg.DivPx, y, seg.DivPx, rowY);
            // Cells alternate filled and white, starting filled, each outlined in ink.
            dc.FillRectangle(new SolidColorBrush(i % 2 == 0 ? CInk : CSurface), rect);
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(CInk)), rect);
            // Labels sit at each cell's left edge: 0, then the cumulative distance; the far end of
            // the last cell gets no label.
            Text(dc, i == 0 ? "0" : ScaleMath.SegmentLabel(seg.MetersPerDiv * i),
                sx + i * seg.DivPx, y + rowY + 3, 9.5, CInkDim, null, TextAlignment.Center);
        }
        // Caption under the row gives the length of one division.
        Text(dc, ScaleMath.SegmentLabel(seg.MetersPerDiv), sx + total / 2, y + rowY + 17, 10, CInkDim,
            FontWeight.SemiBold, TextAlignment.Center);
        return y + rowY + 32;
    }

    /// <summary>等级光谱：标出各参考比例尺，并在光谱上标记当前比例尺的位置。</summary>
    double DrawSpectrum(DrawingContext dc, double x, double y, double barW)
    {
        Text(dc, T("ruler.spectrum"), x, y, 11.5, CInkDim, FontWeight.SemiBold);
        y += 20;

        double barY = y + 6;
        const double barH = 8;

        var grad = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(CAccent, 0),
                new GradientStop(Color.Parse("#5B8DEF"), 0.4),
                new GradientStop(Color.Parse("#8FB4F5"), 0.7),
                new GradientStop(Color.Parse("#C9DAF8"), 1),
            },
        };
        RoundRect(dc, new Rect(x, barY, barW, barH), 4, grad);

        foreach (var item in Data.Spectrum)
        {
            double pos = ScaleMath.SpectrumPosition(item.N);
            double tx = x + barW * pos;
            // Reference ticks are drawn in the surface colour so they cut through the gradient.
            dc.DrawLine(new Pen(new SolidColorBrush(CSurface), 1.5),
                new Point(tx, barY), new Point(tx, barY + barH));
            Text(dc, T(item.LabelKey), tx, barY + barH + 3, 9.5, CInkFaint, null, TextAlignment.Center);
        }

        // The current marker is drawn after the reference ticks so it stays on top.
        double current = ScaleMath.SpectrumPosition(State.N);
        double markerX = x + barW * current;
        dc.DrawLine(new Pen(new SolidColorBrush(CInk), 2),
            new Point(markerX, barY - 7), new Point(markerX, barY + barH + 5));
        Dot(dc, markerX, barY - 9, 5, new SolidColorBrush(CAccent));
        Dot(dc, markerX, barY - 9, 2.5, new SolidColorBrush(CSurface));

        // End captions at the left and right edges.
        Text(dc, T("ruler.scopeUp"), x, barY + barH + 20, 10, CInkFaint);
        Text(dc, T("ruler.detailDown"), x + barW, barY + barH + 20, 10, CInkFaint, null, TextAlignment.Right);

        // Reserves room below the bar for both label rows.
        return barY + barH + 36;
    }

    void DrawFooter(DrawingContext dc, double x, double y, double barW)
    {
        if (MapOverflow || RealOverflow)
        {
            // 换算超范围会让比例失真 ⇒ 错误级横幅（红）
            string msg = T(MapOverflow ? "ruler.overflowMap" : "ruler.overflowReal");
            var rect = new Rect(x, y, barW, 30);
            RoundRect(dc, rect, 8, new SolidColorBrush(Color.Parse("#FDECEC")),
                new Pen(new SolidColorBrush(Color.Parse("#F5C2C2"))));
            Text(dc, "⚠  " + msg, x + 12, y + 7, 11, CDanger, FontWeight.SemiBold);
            return;
        }
        // With no overflow, a plain hint takes the banner's place.
        Text(dc, T("ruler.hint"), x, y + 4, 10.5, CInkFaint);
    }
}
