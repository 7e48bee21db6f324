using System.Globalization;
using Avalonia.Media;

namespace QuabeTec.ScaleCalculator;

public sealed partial class ScaleRuler
{
    /// <summary>以标尺字体排一段文字：Text() 绘制、DrawEquation() 量宽都用它。</summary>
    static FormattedText MakeText(string text, double size, Color color, FontWeight? weight)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Font.FontFamily, FontStyle.Normal, weight ?? FontWeight.Normal),
            size, new SolidColorBrush(color));
}
