/*
 * Draws a fixed loop circuit on a canvas, with a battery on the left, a resistor on the right and
 * a lamp in the bottom wire. Update computes current and power from the voltage and the log-scale
 * resistance, then sets the lamp glow from the current. A 33 ms timer, running only while the
 * control is loaded, moves 16 dots around the loop at a speed set by the current; the checkbox
 * reverses their direction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BBTT.Services;

namespace BBTT.Controls;

public sealed class OhmsLawDemo : DemoBase
{
    private readonly Slider _v, _r;
    private readonly CheckBox _electron;
    private readonly Ellipse _glow;
    private readonly Canvas _canvas = new() { Width = 380, Height = 250 };
    private readonly List<Ellipse> _dots = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private double _offset, _current;

    /// <summary>
    /// Left, top, right and bottom edges of the loop: 260 px wide and 170 px tall, the same sizes
    /// PointAt walks.
    /// </summary>
    private const double L = 60, T = 40, Rt = 320, B = 210;

    public OhmsLawDemo() : base("Ohm's Law & Current Flow")
    {
        _v = AddSlider("Supply voltage", 0, 24, 12, v => $"{v:0.0} V", 0.5);
        _r = AddLogSlider("Resistance", 10, 100000, 1000, "Ω");
        _electron = new CheckBox { Content = "Show electron flow (− to +)", Margin = new Thickness(0, 10, 0, 0) };
        _electron.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _electron.Checked += (_, _) => Update(); _electron.Unchecked += (_, _) => Update();
        Controls.Children.Add(_electron);

        FigureRenderer.BatteryV(_canvas, L, T, B, "V");
        FigureRenderer.Ln(_canvas, L, T, Rt, T);
        // The bottom wire stops at 170 and restarts at 230 to leave a gap for the lamp and its
        // glow.
        FigureRenderer.Ln(_canvas, L, B, 170, B);
        FigureRenderer.Ln(_canvas, 230, B, Rt, B);
        FigureRenderer.ResistorV(_canvas, Rt, T, B);
        FigureRenderer.Txt(_canvas, Rt + 16, 110, "R", 14, "TextBrush", true);

        _glow = new Ellipse { Width = 60, Height = 60 };
        // The 60 px glow and the 40 px lamp share the centre (200, 210), which lies on the bottom
        // wire at B.
        Canvas.SetLeft(_glow, 170); Canvas.SetTop(_glow, 180);
        _canvas.Children.Add(_glow);
        var lamp = new Ellipse { Width = 40, Height = 40, StrokeThickness = 2 };
        lamp.SetResourceReference(Shape.StrokeProperty, "TextBrush");
        Canvas.SetLeft(lamp, 180); Canvas.SetTop(lamp, 190);
        _canvas.Children.Add(lamp);
        // These two diagonals draw the cross inside the lamp circle.
        FigureRenderer.Ln(_canvas, 186, 196, 214, 224);
        FigureRenderer.Ln(_canvas, 214, 196, 186, 224);
        FigureRenderer.Txt(_canvas, 180, B + 22, "Lamp", 11, "TextMutedBrush", false);

        // Dots are created once here, and Animate positions and shows them on every tick.
        for (int i = 0; i < 16; i++)
        {
            var d = new Ellipse { Width = 8, Height = 8 };
            d.SetResourceReference(Shape.FillProperty, "AccentBrush");
            _dots.Add(d); _canvas.Children.Add(d);
        }
        Drawing.Content = Fit(_canvas, 460);
        _timer.Tick += (_, _) => Animate();
        // The timer only runs while the control is in the visual tree.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();

        Note("Current is set by the circuit: I = V ÷ R. Double the voltage and the current doubles; double the resistance and it halves.");
    }

    protected override void Update()
    {
        // The resistance is at least 10 Ω, so the current stays finite; 12 V across 1000 Ω gives
        // 12 mA and 0.144 W.
        double v = _v.Value, r = LogVal(_r);
        _current = v / r;
        double power = v * _current;
        Readout("Current (I = V/R)", Eng.Format(_current, "A"), true);
        Readout("Power (P = V × I)", Eng.Format(power, "W"));
        Readout("Resistance", Eng.Format(r, "Ω", 3));
        // Log-scaled brightness: 12 mA gives log10(13)/2.4 ≈ 0.46, or about 118 alpha. Full
        // brightness comes at about 0.25 A, and 0 V gives 0.
        double intensity = Math.Clamp(Math.Log10(1 + _current * 1000) / 2.4, 0, 1);
        _glow.Fill = new RadialGradientBrush(Color.FromArgb((byte)(intensity * 255), 255, 214, 90), Color.FromArgb(0, 255, 214, 90));
    }

    private void Animate()
    {
        // 520 + 340 = 860 px, the perimeter of the loop rectangle.
        const double path = 2 * 260 + 2 * 170; // px length of the loop
        // 12 mA gives 48, and the cap of 160 is reached at 40 mA. The 0.033 factor matches the 33
        // ms tick.
        double speed = Math.Clamp(_current * 4000, 0, 160); // px/sec-ish visually
        // Adding the path length before the modulo keeps the offset non-negative when dots move
        // backward, since C# % keeps the sign of the dividend. A step is at most 5.28 px, far
        // below 860.
        _offset = (_offset + speed * 0.033 * ((_electron.IsChecked == true) ? -1 : 1) + path) % path;
        for (int d = 0; d < _dots.Count; d++)
        {
            // Dots are spread evenly, 860 / 16 = 53.75 px apart.
            var (x, y) = PointAt((_offset + d * path / _dots.Count) % path);
            Canvas.SetLeft(_dots[d], x - 4); Canvas.SetTop(_dots[d], y - 4);
            // Dots hide when the current is at most 0.1 µA, for example at 0 V.
            _dots[d].Visibility = _current > 1e-7 ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// Maps a distance s in [0, 860) clockwise from the top-left corner to a point: along the top
    /// edge, down the right side, back along the bottom and up the left side. For example, s = 300
    /// gives (320, 80).
    /// </summary>
    private static (double x, double y) PointAt(double s)
    {
        const double a = 260, b = 170;
        if (s < a) return (L + s, T);
        s -= a;
        if (s < b) return (Rt, T + s);
        s -= b;
        if (s < a) return (Rt - s, B);
        s -= a;
        return (L, B - s);
    }
}
