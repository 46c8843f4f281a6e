/*
 * Turns a Figure record into a WPF drawing made of lines, paths, text and shapes on a fixed-size
 * Canvas, then wraps it in a Viewbox so it scales as one piece. Render picks a builder by the
 * figure's Kind. Each builder lays out coordinates for its own canvas size and draws through the
 * small Ln/Pth/Txt/Dot helpers. Those helpers bind their brushes by resource key rather than by
 * value, so themed colours follow the current resource dictionary. Scope, ScopeFn, Wave, Gate,
 * ColorBands, Blocks and Symbol are public and can be called without a Figure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using BBTT.Models;
using BBTT.Services;
using Point = System.Windows.Point;

namespace BBTT.Controls;

/// <summary>Renders a Figure into a scalable WPF visual.</summary>
public static class FigureRenderer
{
    /// <summary>
    /// Takes the drawing size from the canvas the builder chose and multiplies the width cap by
    /// scale, so scale 2 lets a 400-wide series diagram grow to 1000 units wide.
    /// </summary>
    public static FrameworkElement Render(Figure f, double scale = 1.0)
    {
        // For "scope", the first value is read as cycles across the screen and the second as
        // amplitude in divisions, but only when positive; zero, negative or missing values fall
        // back to 2 and 3. Any Kind not listed here gets a text placeholder instead of throwing.
        Canvas canvas = f.Kind switch
        {
            "series" => Series(f),
            "parallel" => Parallel(f),
            "scope" => Scope(f.Name ?? "sine", f.Values.ElementAtOrDefault(0) is > 0 and var a ? a : 2, f.Values.ElementAtOrDefault(1) is > 0 and var v ? v : 3, f.Labels),
            "gate" => Gate(f.Name ?? "AND", f.Values),
            "colorbands" => ColorBands(f.Labels),
            "symbol" => Symbol(f.Name ?? "resistor", f.Text == "caption"),
            "blocks" => Blocks(f.Labels),
            _ => Unknown(f.Kind)
        };
        // scale uniformly, capped by the canvas width so a small figure is not blown up disproportionately.
        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, MaxWidth = canvas.Width * 1.25 * scale, HorizontalAlignment = HorizontalAlignment.Left };
    }

    // ---- drawing helpers ----
    internal static Line Ln(Canvas c, double x1, double y1, double x2, double y2, double thick = 2, string brush = "TextBrush")
    {
        // Round caps let lines that meet end to end join without visible notches.
        var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // SetResourceReference looks the brush key up dynamically, so the stroke changes when the
        // theme resource changes.
        l.SetResourceReference(Shape.StrokeProperty, brush);
        c.Children.Add(l);
        return l;
    }
    internal static Path Pth(Canvas c, string data, string stroke = "TextBrush", string? fill = null, double thick = 2)
    {
        // Geometry.Parse reads WPF path mini-language ("M", "L", "A", "Q", "Z"); a malformed
        // string throws here.
        var p = new Path { Data = Geometry.Parse(data), StrokeThickness = thick, StrokeLineJoin = PenLineJoin.Round };
        p.SetResourceReference(Shape.StrokeProperty, stroke);
        // With a null fill the shape stays unfilled, so only the outline is drawn.
        if (fill != null) p.SetResourceReference(Shape.FillProperty, fill);
        c.Children.Add(p);
        return p;
    }
    internal static TextBlock Txt(Canvas c, double x, double y, string text, double size = 13, string brush = "TextBrush", bool bold = false, TextAlignment align = TextAlignment.Left)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextAlignment = align };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // For centred or right-aligned text the block gets a fixed width of 160 and is shifted, so
        // x becomes the centre (shift 80) or the right edge (shift 160). Example: Center at x=100
        // draws the block from 20 to 180.
        if (align != TextAlignment.Left) { t.Width = 160; x -= align == TextAlignment.Center ? 80 : 160; }
        Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
        c.Children.Add(t);
        return t;
    }
    internal static void Dot(Canvas c, double x, double y, string brush = "TextBrush", double r = 4)
    {
        // Width and height are the diameter, and the offsets below centre the circle on (x, y).
        var e = new Ellipse { Width = r * 2, Height = r * 2 }; e.SetResourceReference(Shape.FillProperty, brush);
        Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r); c.Children.Add(e);
    }

    /// <summary>Zig-zag resistor (vertical).</summary>
    internal static void ResistorV(Canvas c, double x, double y1, double y2)
    {
        // The zig-zag body is always 44 units tall around the midpoint, whatever the gap; leads
        // fill the rest. Example: y1=30, y2=120 gives mid 75, body 53..97.
        double mid = (y1 + y2) / 2, h = 22, top = mid - h, bot = mid + h;
        Ln(c, x, y1, x, top); Ln(c, x, bot, x, y2);
        var pts = new List<string> { $"M{x},{top}" };
        // Six vertices alternate 9 units right and left of the wire, each placed in the middle of
        // its sixth of the body. For the 53..97 body the step is 44/6≈7.33, so the first vertex is
        // at (x+9, 56.67).
        int n = 6; for (int i = 0; i < n; i++) pts.Add($"L{x + (i % 2 == 0 ? 9 : -9)},{top + ((bot - top) / n) * i + ((bot - top) / n) / 2.0}");
        pts.Add($"L{x},{bot}");
        Pth(c, string.Join(" ", pts));
    }
    /// <summary>Zig-zag resistor (horizontal).</summary>
    internal static void ResistorH(Canvas c, double x1, double x2, double y)
    {
        // Same layout as ResistorV turned sideways: a fixed 48-unit body centred between x1 and
        // x2, with straight leads outside it.
        double mid = (x1 + x2) / 2, w = 24, l = mid - w, r = mid + w;
        Ln(c, x1, y, l, y); Ln(c, r, y, x2, y);
        var pts = new List<string> { $"M{l},{y}" };
        // Vertices alternate 9 units above and below the wire, each centred in one sixth of the
        // body width.
        int n = 6; for (int i = 0; i < n; i++) pts.Add($"L{l + ((r - l) / n) * i + ((r - l) / n) / 2.0},{y + (i % 2 == 0 ? -9 : 9)}");
        pts.Add($"L{r},{y}");
        Pth(c, string.Join(" ", pts));
    }
    internal static void BatteryV(Canvas c, double x, double y1, double y2, string label)
    {
        // The two plates sit 6 units either side of the midpoint. The wider thin plate is above
        // and the narrow thick one below, which puts the "+" mark at the top terminal.
        double mid = (y1 + y2) / 2;
        Ln(c, x, y1, x, mid - 6); Ln(c, x, mid + 6, x, y2);
        Ln(c, x - 18, mid - 6, x + 18, mid - 6, 2.5); Ln(c, x - 10, mid + 6, x + 10, mid + 6, 5);
        // The label is right-aligned so it ends at x-22, left of the plates, whatever its length.
        Txt(c, x + 14, mid - 30, "+", 15, bold: true); Txt(c, x - 22, mid - 10, label, 13, bold: true, align: TextAlignment.Right);
    }
    internal static void Ground(Canvas c, double x, double y)
    {
        // Three bars shrink from 28 to 18 to 8 units wide, each 6 units lower than the one before.
        Ln(c, x, y, x, y + 10); Ln(c, x - 14, y + 10, x + 14, y + 10, 2); Ln(c, x - 9, y + 16, x + 9, y + 16, 2); Ln(c, x - 4, y + 22, x + 4, y + 22, 2);
    }
    /// <summary>
    /// Formatting of the number is left to Eng.Format, with the ohm sign as unit.
    /// </summary>
    private static string Rv(double v) => Eng.Format(v, "Ω");

    private static Canvas Series(Figure f)
    {
        // Values[0] is the source voltage, and every later value is one resistor in the chain.
        // ElementAtOrDefault yields 0 when Values is empty.
        double vin = f.Values.ElementAtOrDefault(0);
        double[] rs = f.Values.Skip(1).ToArray();
        // At least one spacing is kept so an empty resistor list still gives a non-zero battery
        // span and canvas height.
        int n = Math.Max(1, rs.Length);
        // Height grows 90 units per resistor. Example: three resistors give botY = 30 + 270 = 300
        // and a canvas 345 high.
        double top = 30, spacing = 90, botY = top + n * spacing;
        // The 45 units below the bottom rail leave room for the ground symbol.
        var cv = new Canvas { Width = 400, Height = botY + 45 };
        double x0 = 90, xr = 250;
        BatteryV(cv, x0, top, botY, Eng.Format(vin, "V"));
        Ln(cv, x0, top, xr, top); Ln(cv, x0, botY, xr, botY);
        for (int i = 0; i < rs.Length; i++)
        {
            // Resistor i fills the band from top+i*90 to top+(i+1)*90 on the right column, so
            // consecutive resistors meet end to end and form the series chain.
            double y1 = top + i * spacing, y2 = y1 + spacing;
            ResistorV(cv, xr, y1, y2);
            Txt(cv, xr - 18, (y1 + y2) / 2 - 18, $"R{i + 1}", 13, bold: true, align: TextAlignment.Right);
            Txt(cv, xr - 18, (y1 + y2) / 2, Rv(rs[i]), 12, "TextMutedBrush", align: TextAlignment.Right);
        }
        // measurement test points on the right bus
        var idxs = f.Labels.Length > 0 ? Enumerable.Range(1, f.Labels.Length).ToArray() : (f.Index > 0 ? new[] { f.Index } : Array.Empty<int>());
        foreach (int t in idxs)
        {
            // Test point t sits at the junction below resistor t, because t counts from 1.
            // Example: t=2 with top 30 is drawn at y=210.
            double y = top + t * spacing, tx = xr + 40;
            Dot(cv, xr, y, "TextBrush", 4); Ln(cv, xr, y, tx, y, 1.5, "AccentBrush");
            Dot(cv, tx + 4, y, "AccentBrush", 5);
            // With labels the name comes from Labels[t-1]. The single-index form uses Text, or
            // "TP" plus the index when Text is null.
            string lab = f.Labels.Length > 0 ? f.Labels[t - 1] : (f.Text ?? $"TP{t}");
            Txt(cv, tx + 14, y - 10, lab, 14, "AccentBrush", bold: true);
        }
        Dot(cv, x0, botY); Ground(cv, x0, botY);
        return cv;
    }

    private static Canvas Parallel(Figure f)
    {
        // Values follow the same layout as Series: the source voltage first, then one resistance
        // per branch.
        double vin = f.Values.ElementAtOrDefault(0);
        double[] rs = f.Values.Skip(1).ToArray();
        // Each branch adds 110 units of width; the rails run from the battery at x=90 to the last
        // branch.
        double w = 170 + rs.Length * 110, top = 30, botY = 190;
        var cv = new Canvas { Width = w, Height = 240 };
        BatteryV(cv, 90, top, botY, Eng.Format(vin, "V"));
        double xr = 190 + (rs.Length - 1) * 110;
        Ln(cv, 90, top, xr, top); Ln(cv, 90, botY, xr, botY);
        for (int i = 0; i < rs.Length; i++)
        {
            // Every branch spans the full height between the rails, with junction dots where it
            // meets them.
            double x = 190 + i * 110;
            ResistorV(cv, x, top, botY);
            Dot(cv, x, top); Dot(cv, x, botY);
            Txt(cv, x + 16, (top + botY) / 2 - 18, $"R{i + 1}", 13, bold: true);
            Txt(cv, x + 16, (top + botY) / 2, Rv(rs[i]), 12, "TextMutedBrush");
        }
        Ground(cv, 90, botY);
        return cv;
    }

    /// <summary>An oscilloscope: a grid, a periodic waveform (x=0..10 divisions, value in divisions),
    /// a ground marker and bottom labels. <paramref name="offsetDivs"/> shifts the trace vertically.</summary>
    public static Canvas Scope(string shape, double cyclesAcross, double ampDivs, string[] labels, double offsetDivs = 0, double duty = 0.5)
    {
        return ScopeFn(xDiv =>
        {
            // Converts the horizontal position into a phase fraction from 0 up to (not including)
            // 1. Example: cyclesAcross 2 at xDiv 7.5 gives 1.5, which wraps to 0.5.
            double p = xDiv / 10.0 * cyclesAcross; p -= Math.Floor(p);
            // Wave yields values from -1 to 1, scaled here to divisions and shifted by the offset.
            return Wave(shape, p, duty) * ampDivs + offsetDivs;
        }, labels);
    }

    /// <summary>
    /// Draws a screen of 10×8 divisions, 40 units each, and plots fn sampled across x from 0 to 10
    /// divisions. fn returns the height in divisions, with 0 at the vertical centre.
    /// </summary>
    public static Canvas ScopeFn(Func<double, double> fn, string[] labels, string? groundLabel = null)
    {
        var cv = new Canvas { Width = 420, Height = 366 };
        // The screen is 400×320, placed 10 units from the left to leave a margin for the ground
        // marker.
        var crt = new Rectangle { Width = 400, Height = 320, Fill = new SolidColorBrush(Color.FromRgb(11, 26, 20)), RadiusX = 4, RadiusY = 4 };
        Canvas.SetLeft(crt, 10); Canvas.SetTop(crt, 0); cv.Children.Add(crt);
        var grid = new SolidColorBrush(Color.FromArgb(70, 160, 220, 180));
        for (int g = 0; g <= 10; g++) cv.Children.Add(new Line { X1 = 10 + g * 40, Y1 = 0, X2 = 10 + g * 40, Y2 = 320, Stroke = grid, StrokeThickness = g == 5 ? 1.5 : 0.7 });
        for (int g = 0; g <= 8; g++) cv.Children.Add(new Line { X1 = 10, Y1 = g * 40, X2 = 410, Y2 = g * 40, Stroke = grid, StrokeThickness = g == 4 ? 1.5 : 0.7 });
        // The marker defaults to "▶" and sits at y=160, the zero level, in the left margin.
        var gv = new TextBlock { Text = groundLabel ?? "▶", Foreground = new SolidColorBrush(Color.FromRgb(0xF5, 0xC5, 0x42)), FontSize = 11 };
        Canvas.SetLeft(gv, 0); Canvas.SetTop(gv, 160 - 8); cv.Children.Add(gv);
        var poly = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(108, 245, 154)), StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round };
        const int N = 800;
        // The curve uses 801 samples, so sharp edges such as square-wave steps look nearly
        // vertical.
        for (int i = 0; i <= N; i++)
        {
            // Values are clamped to ±4.2 divisions so a large trace runs only just past the
            // 4-division screen edge and never leaves the canvas.
            double xDiv = 10.0 * i / N, div = Math.Clamp(fn(xDiv), -4.2, 4.2);
            // Screen y grows downward, so positive divisions are subtracted from the centre line
            // at 160.
            poly.Points.Add(new Point(10 + xDiv * 40, 160 - div * 40));
        }
        cv.Children.Add(poly);
        // The first label goes bottom-left and the second is right-aligned to end at x=408. Any
        // further labels are ignored.
        if (labels.Length > 0) Txt(cv, 12, 330, labels[0], 13, bold: true);
        if (labels.Length > 1) Txt(cv, 408, 330, labels[1], 13, bold: true, align: TextAlignment.Right);
        return cv;
    }

    /// <summary>Normalised periodic waveform, frac 0..1.</summary>
    public static double Wave(string shape, double frac, double duty = 0.5) => shape switch
    {
        "square" => frac < duty ? 1 : -1,
        "triangle" => frac < 0.25 ? frac * 4 : frac < 0.75 ? 2 - frac * 4 : frac * 4 - 4,
        "sawtooth" => frac * 2 - 1,
        "pulse" => frac < duty ? 1 : 0,
        "rectified" => Math.Abs(Math.Sin(2 * Math.PI * frac)),
        "halfwave" => Math.Max(0, Math.Sin(2 * Math.PI * frac)),
        _ => Math.Sin(2 * Math.PI * frac)
    };

    public static Canvas Gate(string g, double[] inputs, int? output = null)
    {
        // Only the first two inputs get names (A and B). A present value is shown rounded to a
        // whole number, as in "A = 1". A missing one shows the bare letter.
        string Lbl(int i) => inputs.Length > i ? $"{(i == 0 ? "A" : "B")} = {inputs[i]:0}" : (i == 0 ? "A" : "B");
        var cv = new Canvas { Width = 280, Height = 120 };
        // The name is upper-cased, so matching ignores case, and the upper-case form is also the
        // caption.
        g = g.ToUpperInvariant();
        bool single = g is "NOT" or "BUFFER";
        // The inverting gates get an output bubble. NOT counts as both single-input and inverting.
        bool invert = g is "NAND" or "NOR" or "XNOR" or "NOT";
        if (single)
        {
            Ln(cv, 20, 60, 90, 60); Txt(cv, 10, 36, Lbl(0), 13, bold: true);
            Pth(cv, "M90,30 L145,60 L90,90 Z", fill: "SurfaceBrush");
        }
        else
        {
            Ln(cv, 20, 42, 96, 42); Ln(cv, 20, 78, 96, 78);
            Txt(cv, 10, 18, Lbl(0), 13, bold: true); Txt(cv, 10, 82, Lbl(1), 13, bold: true);
            // AND and NAND draw a D shape. Every other two-input name, including unrecognised
            // ones, falls to the curved OR-style body.
            if (g == "AND" || g == "NAND") Pth(cv, "M90,30 H118 A30,30 0 0 1 118,90 H90 Z", fill: "SurfaceBrush");
            else
            {
                Pth(cv, "M86,30 Q106,60 86,90 Q128,90 150,60 Q128,30 86,30 Z", fill: "SurfaceBrush");
                // XOR and XNOR add a second curve 8 units behind the body's input side.
                if (g == "XOR" || g == "XNOR") Pth(cv, "M78,30 Q98,60 78,90");
            }
        }
        // outX is where the body's output tip ends for each outline. A bubble is 10 wide, so after
        // it the output wire starts 10 units further right.
        double outX = single ? 145 : (g == "AND" || g == "NAND" ? 148 : 150);
        if (invert) { var b = new Ellipse { Width = 10, Height = 10, StrokeThickness = 2 }; b.SetResourceReference(Shape.StrokeProperty, "TextBrush"); b.SetResourceReference(Shape.FillProperty, "SurfaceBrush"); Canvas.SetLeft(b, outX); Canvas.SetTop(b, 55); cv.Children.Add(b); outX += 10; }
        Ln(cv, outX, 60, 230, 60);
        Txt(cv, 100, 98, g, 12, "TextMutedBrush", true);
        if (output != null)
        {
            // Only an output of exactly 1 counts as on; any other value is shown as "0".
            var on = output == 1;
            Dot(cv, 244, 60, on ? "SuccessBrush" : "TextMutedBrush", 10);
            Txt(cv, 236, 74, on ? "1" : "0", 14, bold: true);
        }
        else Txt(cv, 236, 50, "Y", 14, bold: true);
        return cv;
    }

    public static Canvas ColorBands(string[] bands)
    {
        var cv = new Canvas { Width = 320, Height = 100 };
        // The lead wire is drawn first so the body and bands cover its middle.
        Ln(cv, 10, 50, 310, 50, 3, "TextMutedBrush");
        var body = new Rectangle { Width = 180, Height = 52, RadiusX = 18, RadiusY = 18, Fill = new SolidColorBrush(Color.FromRgb(232, 211, 168)), Stroke = new SolidColorBrush(Color.FromRgb(154, 134, 92)), StrokeThickness = 1.5 };
        Canvas.SetLeft(body, 70); Canvas.SetTop(body, 24); cv.Children.Add(body);
        int n = bands.Length;
        for (int i = 0; i < n; i++)
        {
            // Bands are 24 units apart from x=92. When there are four or more, the last one moves
            // to x=222 near the right end, apart from the rest. Example: four bands land at 92,
            // 116, 140 and 222.
            double x = (i == n - 1 && n >= 4) ? 222 : 92 + i * 24;
            // Colour names are matched without regard to case, and an unknown name shows as
            // magenta.
            var col = BandColors.TryGetValue(bands[i], out var c) ? c : Colors.Magenta;
            var r = new Rectangle { Width = 12, Height = 52, Fill = new SolidColorBrush(col), Stroke = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), StrokeThickness = 0.8 };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, 24); cv.Children.Add(r);
        }
        return cv;
    }

    public static Canvas Blocks(string[] items)
    {
        // sequential boxes; a "TP<n>" item is a test point on the wire into the NEXT box - drawn as a dot
        // on the connecting wire with its label below.
        int boxes = items.Count(i => !i.StartsWith("TP", StringComparison.OrdinalIgnoreCase));
        double w = 20 + boxes * 118 + Math.Max(0, boxes - 1) * 46 + 10;
        var cv = new Canvas { Width = w, Height = 120 };
        // pending holds the latest test point seen since the last box. firstBox suppresses the
        // connecting wire before the first box.
        double x = 10; string? pending = null; bool firstBox = true;
        foreach (var it in items)
        {
            // A test point is held until the next box is drawn; of several in a row only the last
            // is kept.
            if (it.StartsWith("TP", StringComparison.OrdinalIgnoreCase)) { pending = it; continue; }
            if (!firstBox)
            {
                // The wire fills the 46-unit gap before this box; mx is the middle of that gap,
                // where a held test point is marked.
                double x1 = x - 46, mx = x1 + 23; double y = 57;
                Ln(cv, x1, y, x - 6, y); Pth(cv, $"M{x - 12},{y - 6} L{x - 2},{y} L{x - 12},{y + 6} Z", "TextBrush", "TextBrush", 1);
                if (pending != null) { Dot(cv, mx - 4, y, "AccentBrush", 5); Txt(cv, mx - 4, y + 10, pending, 12, "AccentBrush", true, TextAlignment.Center); }
            }
            // Cleared for every box, so a test point before the first box, or after the last, is
            // never drawn.
            pending = null;
            var box = new Rectangle { Width = 118, Height = 54, RadiusX = 6, RadiusY = 6, StrokeThickness = 2 };
            box.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            box.SetResourceReference(Shape.FillProperty, "SurfaceAltBrush");
            Canvas.SetLeft(box, x); Canvas.SetTop(box, 30); cv.Children.Add(box);
            var t = new TextBlock { Text = it, Width = 110, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Canvas.SetLeft(t, x + 4); Canvas.SetTop(t, 40); cv.Children.Add(t);
            // Moves x past this box and the following gap, ready for the next box.
            x += 118 + 46;
            firstBox = false;
        }
        return cv;
    }

    /// <summary>
    /// Keys match without regard to case, and both "grey" and "gray" are accepted. "none" uses the
    /// same RGB as the resistor body fill in ColorBands, so such a band blends into the body.
    /// </summary>
    public static readonly Dictionary<string, Color> BandColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = Colors.Black, ["brown"] = Color.FromRgb(123, 69, 30), ["red"] = Color.FromRgb(208, 31, 31),
        ["orange"] = Color.FromRgb(242, 140, 28), ["yellow"] = Color.FromRgb(245, 213, 15), ["green"] = Color.FromRgb(30, 158, 58),
        ["blue"] = Color.FromRgb(31, 95, 214), ["violet"] = Color.FromRgb(138, 63, 201), ["grey"] = Color.FromRgb(140, 140, 140),
        ["gray"] = Color.FromRgb(140, 140, 140), ["white"] = Colors.White, ["gold"] = Color.FromRgb(200, 160, 60), ["silver"] = Color.FromRgb(192, 192, 200),
        ["none"] = Color.FromRgb(232, 211, 168),
    };

    public static Canvas Symbol(string name, bool caption)
    {
        // A caption adds 20 units of height for the name line underneath.
        var cv = new Canvas { Width = 200, Height = caption ? 110 : 90 };
        // Names are lower-cased, so symbol lookup ignores case.
        string key = name.ToLowerInvariant();
        switch (key)
        {
            case "resistor":
                ResistorH(cv, 10, 190, 45); break;
            case "potentiometer":
                ResistorH(cv, 10, 190, 45);
                Ln(cv, 100, 80, 100, 60); Pth(cv, "M94,64 L100,54 L106,64 Z", "TextBrush", "TextBrush", 1);
                break;
            case "capacitor":
                Ln(cv, 10, 45, 94, 45); Ln(cv, 106, 45, 190, 45);
                Ln(cv, 94, 22, 94, 68, 3); Ln(cv, 106, 22, 106, 68, 3);
                break;
            case "electrolytic": case "polarized-capacitor":
                Ln(cv, 10, 45, 94, 45); Ln(cv, 108, 45, 190, 45);
                Ln(cv, 94, 22, 94, 68, 3);
                Pth(cv, "M114,22 Q102,45 114,68", "TextBrush", null, 3);
                Txt(cv, 76, 12, "+", 15, bold: true);
                break;
            case "inductor":
                Ln(cv, 10, 45, 60, 45); Ln(cv, 140, 45, 190, 45);
                Pth(cv, "M60,45 A10,10 0 0 1 80,45 A10,10 0 0 1 100,45 A10,10 0 0 1 120,45 A10,10 0 0 1 140,45");
                break;
            case "schottky": case "diode": case "zener": case "led":
                Ln(cv, 10, 45, 80, 45); Ln(cv, 115, 45, 190, 45);
                // LED triangles are filled with the surface brush so they look hollow; other diode
                // kinds are filled solid.
                Pth(cv, "M80,25 L80,65 L115,45 Z", "TextBrush", key == "led" ? "SurfaceBrush" : "TextBrush");
                // The cathode bar separates the diode kinds: zener gets bent ends, schottky gets
                // hooked ends, and the others get a plain bar.
                if (key == "zener") Pth(cv, "M108,22 L115,25 L115,65 L122,68");
                else if (key == "schottky") Pth(cv, "M108,30 L108,25 L115,25 L115,65 L122,65 L122,60");
                else Ln(cv, 115, 25, 115, 65, 2.5);
                if (key == "led") { Ln(cv, 100, 22, 116, 6, 1.6); Pth(cv, "M110,6 L117,5 L115,12", "TextBrush", null, 1.6); Ln(cv, 112, 28, 128, 12, 1.6); Pth(cv, "M122,12 L129,11 L127,18", "TextBrush", null, 1.6); }
                Txt(cv, 60, 52, "A", 11, "TextMutedBrush"); Txt(cv, 124, 52, "K", 11, "TextMutedBrush");
                break;
            case "battery":
                Ln(cv, 10, 45, 85, 45); Ln(cv, 115, 45, 190, 45);
                Ln(cv, 85, 20, 85, 70, 2.5); Ln(cv, 95, 32, 95, 58, 5);
                Ln(cv, 105, 20, 105, 70, 2.5); Ln(cv, 115, 32, 115, 58, 5);
                Txt(cv, 70, 6, "+", 15, bold: true);
                break;
            case "fuse":
                Ln(cv, 10, 45, 65, 45); Ln(cv, 135, 45, 190, 45);
                var fr = new Rectangle { Width = 70, Height = 22, StrokeThickness = 2 }; fr.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                Canvas.SetLeft(fr, 65); Canvas.SetTop(fr, 34); cv.Children.Add(fr);
                Ln(cv, 65, 45, 135, 45, 1.5);
                break;
            case "ground":
                Ln(cv, 100, 8, 100, 40); Ln(cv, 78, 40, 122, 40, 2); Ln(cv, 86, 50, 114, 50, 2); Ln(cv, 94, 60, 106, 60, 2);
                break;
            case "chassis-ground":
                Ln(cv, 100, 8, 100, 40); Ln(cv, 78, 40, 122, 40, 2);
                Ln(cv, 82, 40, 74, 56, 2); Ln(cv, 100, 40, 92, 56, 2); Ln(cv, 118, 40, 110, 56, 2);
                break;
            case "switch":
                Ln(cv, 10, 45, 70, 45); Ln(cv, 130, 45, 190, 45);
                Dot(cv, 70, 45); Dot(cv, 130, 45);
                Ln(cv, 70, 45, 126, 22, 2);
                break;
            case "lamp":
                Ln(cv, 10, 45, 76, 45); Ln(cv, 124, 45, 190, 45);
                var le = new Ellipse { Width = 48, Height = 48, StrokeThickness = 2 }; le.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                Canvas.SetLeft(le, 76); Canvas.SetTop(le, 21); cv.Children.Add(le);
                Ln(cv, 83, 28, 117, 62); Ln(cv, 117, 28, 83, 62);
                break;
            case "ac-source":
                Ln(cv, 10, 45, 76, 45); Ln(cv, 124, 45, 190, 45);
                var ce = new Ellipse { Width = 48, Height = 48, StrokeThickness = 2 }; ce.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                Canvas.SetLeft(ce, 76); Canvas.SetTop(ce, 21); cv.Children.Add(ce);
                Pth(cv, "M84,45 Q92,28 100,45 Q108,62 116,45");
                break;
            case "npn": case "pnp":
                var circ = new Ellipse { Width = 70, Height = 70, StrokeThickness = 2 }; circ.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                Canvas.SetLeft(circ, 75); Canvas.SetTop(circ, 10); cv.Children.Add(circ);
                Ln(cv, 20, 45, 95, 45); Ln(cv, 95, 24, 95, 66, 3);
                Ln(cv, 95, 34, 125, 14, 2); Ln(cv, 125, 14, 125, 2, 2);
                Ln(cv, 95, 56, 125, 76); Ln(cv, 125, 76, 125, 88, 2);
                // The arrowhead shape and position tell npn from pnp.
                if (key == "npn") Pth(cv, "M112,72 L125,76 L118,64 Z", "TextBrush", "TextBrush", 1);
                else Pth(cv, "M106,58 L95,56 L101,66 Z", "TextBrush", "TextBrush", 1);
                Txt(cv, 22, 26, "B", 11, "TextMutedBrush"); Txt(cv, 132, 0, "C", 11, "TextMutedBrush"); Txt(cv, 132, 74, "E", 11, "TextMutedBrush");
                break;
            case "nmos":
                Ln(cv, 30, 62, 88, 62); Ln(cv, 88, 24, 88, 62, 2.5);
                Ln(cv, 96, 20, 96, 32, 3); Ln(cv, 96, 39, 96, 51, 3); Ln(cv, 96, 58, 96, 70, 3);
                Ln(cv, 96, 26, 130, 26, 2); Ln(cv, 130, 26, 130, 6);
                Ln(cv, 96, 64, 130, 64); Ln(cv, 130, 64, 130, 86);
                Ln(cv, 96, 45, 130, 45); Ln(cv, 130, 45, 130, 64);
                Pth(cv, "M98,45 L108,40 L108,50 Z", "TextBrush", "TextBrush", 1);
                Txt(cv, 26, 64, "G", 11, "TextMutedBrush"); Txt(cv, 136, 0, "D", 11, "TextMutedBrush"); Txt(cv, 136, 72, "S", 11, "TextMutedBrush");
                break;
            case "op-amp":
                Pth(cv, "M70,10 L70,80 L140,45 Z", fill: "SurfaceBrush");
                Ln(cv, 20, 28, 70, 28); Ln(cv, 20, 62, 70, 62); Ln(cv, 140, 45, 190, 45);
                Txt(cv, 76, 18, "−", 14, bold: true); Txt(cv, 76, 52, "+", 14, bold: true);
                break;
            case "transformer":
                Pth(cv, "M70,10 A10,10 0 0 1 70,30 A10,10 0 0 1 70,50 A10,10 0 0 1 70,70");
                Pth(cv, "M130,10 A10,10 0 0 0 130,30 A10,10 0 0 0 130,50 A10,10 0 0 0 130,70");
                Ln(cv, 95, 8, 95, 72, 2); Ln(cv, 105, 8, 105, 72, 2);
                Ln(cv, 20, 10, 70, 10); Ln(cv, 20, 70, 70, 70);
                Ln(cv, 130, 10, 180, 10); Ln(cv, 130, 70, 180, 70);
                break;
            case "relay":
                var rr = new Rectangle { Width = 50, Height = 30, StrokeThickness = 2 }; rr.SetResourceReference(Shape.StrokeProperty, "TextBrush");
                Canvas.SetLeft(rr, 30); Canvas.SetTop(rr, 30); cv.Children.Add(rr);
                Ln(cv, 30, 30, 80, 60, 1.5);
                Ln(cv, 55, 10, 55, 30); Ln(cv, 55, 60, 55, 80);
                Ln(cv, 110, 60, 110, 80); Dot(cv, 110, 60); Ln(cv, 110, 60, 150, 36); Dot(cv, 150, 30); Ln(cv, 150, 30, 150, 10);
                Ln(cv, 80, 45, 125, 45, 1.2, "TextMutedBrush");
                break;
            default:
                // An unrecognised name is simply printed on the canvas.
                Txt(cv, 10, 30, name, 14); break;
        }
        // The caption text comes from Competency.Pretty applied to the name as passed in, centred
        // at x=100.
        if (caption) Txt(cv, 100, 90, Services.Competency.Pretty(name), 12, "TextMutedBrush", align: TextAlignment.Center);
        return cv;
    }

    private static Canvas Unknown(string kind)
    {
        var cv = new Canvas { Width = 200, Height = 40 };
        // Shows the unrecognised Kind in brackets, so a bad figure stays visible instead of
        // breaking the layout.
        Txt(cv, 0, 10, "[figure: " + kind + "]", 12, "TextMutedBrush");
        return cv;
    }
}
