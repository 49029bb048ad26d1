/*
 * Draws a care symbol, chosen by a code string, into a square centred in the element's layout box
 * using WPF drawing calls. OnRender works out the square's side and offsets and packs them, with
 * the drawing context and a black round-capped pen, into a Frame. It passes that Frame to small
 * static helpers whose coordinates are fractions of the side. A code is matched first as the bare
 * tub code, then as the tub code followed by temperature digits and optional trailing P marks, and
 * last against a fixed list; any other code draws nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace ChestnyZnakCli;

public sealed class CareSymbolElement(string code) : FrameworkElement
{
    private readonly string _code = code;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The drawing area is the largest square that fits in the element; a zero or negative
        // side, as before layout has run, draws nothing.
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
            return;
        // The square is centred along the longer axis: for a 100 by 60 element the side is 60, ox
        // is 20 and oy is 0.
        var ox = (ActualWidth - side) / 2.0;
        var oy = (ActualHeight - side) / 2.0;
        // Stroke width is 6.5 percent of the side with a floor of 0.4, so a side of 60 gives a 3.9
        // pen.
        var pen = new Pen(Brushes.Black, Math.Max(0.4, side * 0.065))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Frame bundles what every helper needs, so each drawing call passes only fractional
        // coordinates beside it.
        var a = new Frame { dc = dc, pen = pen, ox = ox, oy = oy, s = side };

        // The exact tub code is tested before the prefix test below, so any code reaching that
        // test is longer than 32 characters and reading index 32 stays in range.
        if (_code == "bace0c0ea9ff402c8a27f997c2c323a9")
        {
            WashTub(a);
            return;
        }
        // The character after the tub's code must be a digit; the digits that start there form
        // the temperature label.
        if (_code.StartsWith("bace0c0ea9ff402c8a27f997c2c323a9") && char.IsDigit(_code[32]))
        {
            // Digits are read from index 32 up to the first non-digit, so a suffix of 40PP yields
            // the label 40.
            var temperature = new string(_code.Substring(32).TakeWhile(char.IsDigit).ToArray());
            // PP is tested before P because a code ending in PP also ends in P; 40PP gives two
            // underlines, 40P one, and 40 none.
            var underlines = _code.EndsWith("PP") ? 2 : _code.EndsWith("P") ? 1 : 0;
            // With underlines the tub bottom rises from 0.78 to 0.7 and the label shrinks and
            // moves up, leaving room for the lines Repeats draws from y 0.88.
            WashTub(a, underlines > 0 ? 0.7 : 0.78);
            Text(temperature, 0.5, underlines > 0 ? 0.53 : 0.58, a, underlines > 0 ? 0.26 : 0.3, true);
            Repeats(underlines, a);
            return;
        }

        switch (_code)
        {
            case "a6e5f24e11e349c28240c7f222dad1fc":
                WashTub(a);
                Line(0.4, 0.3, 0.4, 0.52, a);
                Line(0.47, 0.26, 0.47, 0.52, a);
                Line(0.54, 0.27, 0.54, 0.52, a);
                Line(0.61, 0.32, 0.61, 0.54, a);
                Geometry("M0.1 0.55H0.9M0.35 0.55L0.25 0.8H0.75L0.65 0.55", a);
                break;
            case "509225aa593446378ebdef802231c9ae": WashTub(a); Slash(a); break;
            case "e1e11ee2de8140f190f08ac22b9f3125": Geometry("M0.5 0.06L0.95 0.94H0.05Z", a); break;
            case "234a6e8049a341ef98f4ee1107ba4540":
                Geometry("M0.5 0.06L0.95 0.94H0.05Z", a);
                Line(0.36, 0.82, 0.56, 0.46, a);
                Line(0.5, 0.82, 0.68, 0.5, a);
                break;
            case "f4f5633e64f64df29863b86959b566d8": Geometry("M0.5 0.06L0.95 0.94H0.05Z", a); Slash(a); break;
            case "e7e51819114a4bf6b04150049aa2be42": Square(a); Circle(a); break;
            case "5d9743ea9e9c46fbaeb4d9d24e8eb2e3": Square(a); Circle(a); Dot(0.5, 0.5, a); break;
            case "df88cc8c642c40c9b61e82428d59645d": Square(a); Circle(a); Dot(0.4, 0.5, a); Dot(0.6, 0.5, a); break;
            case "1acc3603afc0416da7e58bb939147143": Square(a); Circle(a); Slash(a); break;
            case "f2068d85b81840c2841aaff4e7162a32":
                Square(a);
                Geometry("M0.48 0.14V0.05A0.04 0.04 0 1 1 0.55 0.1M0.06 0.24L0.48 0.14L0.9 0.24L0.62 0.42H0.34Z", a);
                break;
            case "5bbdb06b8a30411f985576a5cdebd09d": Square(a); Line(0.26, 0.5, 0.74, 0.5, a); break;
            case "58fa912f326f4a94bec27a25b0abaa13":
                Square(a);
                Line(0.34, 0.26, 0.34, 0.74, a);
                Line(0.5, 0.26, 0.5, 0.74, a);
                Line(0.66, 0.26, 0.66, 0.74, a);
                break;
            case "c9ec5b515af4455e8a87fd2eda90f74a":
                Square(a);
                Line(0.1, 0.32, 0.32, 0.1, a);
                Line(0.1, 0.5, 0.5, 0.1, a);
                break;
            case "15a38b7f7fb949c48c5da799143f80df": Iron(a); Dot(0.56, 0.6, a); break;
            case "95f648bce6444178b8dc50acf77cf61e": Iron(a); Dot(0.46, 0.6, a); Dot(0.66, 0.6, a); break;
            case "0f0973db63b04097889c82b202b480ef": Iron(a); Dot(0.4, 0.6, a); Dot(0.56, 0.6, a); Dot(0.72, 0.6, a); break;
            case "26f529c81c8e4d5bb53f7ed06b696066":
                Iron(a);
                Line(0.44, 0.88, 0.6, 1.0, a);
                Line(0.6, 0.88, 0.44, 1.0, a);
                Line(0.52, 0.84, 0.52, 1.02, a);
                break;
            case "7a9504ec9c0b405c94f926c829a193bb": Iron(a); Slash(a); break;
            case "eb6f921bdf374f908b6be52f6404ef42": Circle(a); break;
            case "b24ec4a4e16442f686df65f11d96df71": Circle(a); Text("P", 0.5, 0.5, a, 0.42); break;
            case "1e3b23dc333b499097ec252f9bbca08d": Circle(a); Text("F", 0.5, 0.5, a, 0.42); break;
            case "de618e3bb6864823ab61cd56d7166dee": Circle(a); Text("W", 0.5, 0.5, a, 0.42); break;
            case "b9a42f17931c43309a19e0b08867734a": Circle(a); Slash(a); break;
            case "c0552581038f454f9ad442846fb2d3a3": Circle(a); Text("W", 0.5, 0.5, a, 0.42); Slash(a); break;
            // A code matching no case returns without drawing, leaving the element blank.
            default: return;
        }
    }

    /// <summary>
    /// Maps fractional coordinates into the square: with ox 20, oy 0 and side 60, the point (0.5,
    /// 0.5) becomes (50, 30); values above 1, such as the 1.02 used under one Iron case, land below
    /// the square.
    /// </summary>
    private static Point Point(double x, double y, Frame a) =>
        new(a.ox + x * a.s, a.oy + y * a.s);
    private static void Line(double x1, double y1, double x2, double y2, Frame a) =>
        a.dc.DrawLine(a.pen, Point(x1, y1, a), Point(x2, y2, a));
    /// <summary>
    /// Dots are filled with no outline and have a radius of 5.5 percent of the side, independent of
    /// the pen width.
    /// </summary>
    private static void Dot(double x, double y, Frame a) =>
        a.dc.DrawEllipse(Brushes.Black, null, Point(x, y, a), a.s * 0.055, a.s * 0.055);

    /// <summary>
    /// Two diagonals, inset slightly from the corners, cross over whatever shape was drawn before.
    /// </summary>
    private static void Slash(Frame a)
    {
        Line(0.08, 0.1, 0.92, 0.9, a);
        Line(0.92, 0.1, 0.08, 0.9, a);
    }

    private static void Text(string text, double x, double y, Frame a, double size, bool bold = false)
    {
        // The font size is the size fraction times the side, at least 1; the text is then centred
        // on the point by shifting it left by half its width and up by half its height.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Verdana"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(1.0, size * a.s), Brushes.Black, 1.0);
        a.dc.DrawText(formatted, new Point(Point(x, y, a).X - formatted.Width / 2.0, Point(x, y, a).Y - formatted.Height / 2.0));
    }

    private static void Geometry(string data, Frame a, bool fill = false)
    {
        // The path data uses the same 0 to 1 units as Point; the matrix scales both axes by the
        // side and shifts by the offsets, so the path lands in the same square.
        var geometry = System.Windows.Media.Geometry.Parse(data).Clone();
        geometry.Transform = new MatrixTransform(a.s, 0, 0, a.s, a.ox, a.oy);
        a.dc.DrawGeometry(fill ? Brushes.Black : null, a.pen, geometry);
    }

    private static void WashTub(Frame a, double bottom = 0.78)
    {
        // The bottom value is written as an invariant number, so 0.78 stays "0.78" in the path.
        Geometry($"M0.5 0.02V{bottom.ToString(System.Globalization.CultureInfo.InvariantCulture)}C0.25 {bottom.ToString(System.Globalization.CultureInfo.InvariantCulture)} 0.1 0.55 0.1 0.3C0.1 0.2 0.17 0.16 0.25 0.16S0.4 0.2 0.4 0.3V0.55Q0.3 0.68 0.18 0.74", a);
        Geometry("M0.48 0.1H0.6M0.54 0.1V0.28M0.5 0.28H0.58", a);
    }

    private static void Repeats(int count, Frame a)
    {
        for (var index = 0; index < count; index++)
            Line(0.16, 0.88 + index * 0.1, 0.84, 0.88 + index * 0.1, a);
    }

    /// <summary>
    /// The frame is a closed square of side 0.88 around the cell's centre.
    /// </summary>
    private static void Square(Frame a) => Geometry("M0.06 0.06H0.94V0.94H0.06Z", a);
    private static void Iron(Frame a) => Geometry("M0.12 0.38H0.88V0.62A0.26 0.26 0 0 1 0.62 0.88H0.38A0.26 0.26 0 0 1 0.12 0.62Z", a);
    /// <summary>
    /// The circle's radius is 0.4 of the side, so it fits inside the Square frame, which is inset
    /// by 0.06 on each edge.
    /// </summary>
    private static void Circle(Frame a) => a.dc.DrawEllipse(null, a.pen, Point(0.5, 0.5, a), a.s * 0.4, a.s * 0.4);

    /// <summary>
    /// Passed by value to each helper; OnRender sets its fields once and the helpers only read
    /// them.
    /// </summary>
    private struct Frame
    {
        public DrawingContext dc;
        public Pen pen;
        public double ox, oy, s;
    }
}
