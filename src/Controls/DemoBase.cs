/*
 * Builds a two-column card for an interactive demo: the left column holds a title, a stack of
 * controls and a stack of readouts, and the right column holds the drawing. Subclasses add sliders
 * and other controls in their constructors and implement Update, which recomputes readouts and
 * usually replaces the drawing. Update first runs when the control is loaded. Slider changes call
 * it only after that point, so values set during construction never reach a subclass whose fields
 * are not yet assigned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BBTT.Services;

namespace BBTT.Controls;

public abstract class DemoBase : UserControl
{
    /// <summary>
    /// Stays false until the Loaded event, so slider changes made during construction do not call
    /// Update while subclass fields may still be null.
    /// </summary>
    protected bool Ready;
    protected readonly StackPanel Controls = new() { Margin = new Thickness(0, 0, 20, 0) };
    protected readonly StackPanel Readouts = new() { Margin = new Thickness(0, 12, 20, 0) };
    protected readonly ContentControl Drawing = new() { VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Keeps one value TextBlock per readout key, so each later Readout call rewrites text instead
    /// of adding another row.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _readouts = [];

    protected DemoBase(string title)
    {
        var grid = new Grid();
        // The controls column is a fixed 320 px wide, and the drawing takes all remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var panel = new StackPanel();
        var heading = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        // A resource reference rather than a fixed brush, so the colour follows any later change
        // to the AccentBrush resource.
        heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        panel.Children.Add(heading);
        panel.Children.Add(Controls);
        panel.Children.Add(Readouts);
        grid.Children.Add(panel);

        Grid.SetColumn(Drawing, 1);
        grid.Children.Add(Drawing);

        var border = new Border { Padding = new Thickness(18), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = grid };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Content = border;

        // Loaded can fire again whenever the control is re-added to the visual tree, and each time
        // Update runs again.
        Loaded += (_, _) => { Ready = true; Update(); };
    }

    protected abstract void Update();

    protected Slider AddSlider(string label, double min, double max, double value, Func<double, string> format, double step = 0)
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
        var name = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var readout = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        readout.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // The readout is added before the name because DockPanel docks children in order, and the
        // last child (the name) fills the space that remains.
        DockPanel.SetDock(readout, Dock.Right);
        row.Children.Add(readout);
        row.Children.Add(name);
        // With step 0 or less, snapping is off and the slider moves continuously.
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = step > 0, TickFrequency = step > 0 ? step : 1 };
        AutomationProperties.SetName(slider, label);
        // The value text refreshes on every change, but Update waits for Ready.
        slider.ValueChanged += (_, _) => { readout.Text = format(slider.Value); if (Ready) Update(); };
        // The initializer set Value before this handler was attached, so the initial text has to
        // be written here.
        readout.Text = format(value);
        Controls.Children.Add(row);
        Controls.Children.Add(slider);
        return slider;
    }

    /// <summary>Log-scale slider; its Value is log10 of the actual value (read it with LogVal).</summary>
    protected Slider AddLogSlider(string label, double min, double max, double value, string unit)
    {
        // The slider holds the exponent: min 10, max 100000 and value 1000 become a range of 1 to
        // 5 with a start of 3, and step 0 keeps it continuous.
        return AddSlider(label, Math.Log10(min), Math.Log10(max), Math.Log10(value),
            v => Eng.Format(Nice(Math.Pow(10, v)), unit, 3), 0);
    }

    /// <summary>
    /// Rounds to two significant figures and expects v &gt; 0: for 4567, p = 1000, 45.67 rounds to
    /// 46, and the result is 4.6 × 1000 = 4600.
    /// </summary>
    protected static double Nice(double v)
    {
        double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
        return Math.Round(v / p * 10) / 10 * p;
    }

    /// <summary>
    /// Converts a log slider back to a rounded value: 3.3 gives 10^3.3 ≈ 1995.3, which Nice rounds
    /// to 2000.
    /// </summary>
    protected static double LogVal(Slider s) => Nice(Math.Pow(10, s.Value));

    /// <summary>
    /// Creates a row the first time a key is seen. Emphasize only takes effect then, and later
    /// calls change only the text.
    /// </summary>
    protected void Readout(string key, string value, bool emphasize = false)
    {
        if (!_readouts.TryGetValue(key, out var tb))
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var label = new TextBlock { Text = key };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            tb = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.SemiBold, FontSize = 15 };
            tb.SetResourceReference(TextBlock.ForegroundProperty, emphasize ? "AccentBrush" : "TextBrush");
            DockPanel.SetDock(tb, Dock.Right);
            row.Children.Add(tb);
            row.Children.Add(label);
            Readouts.Children.Add(row);
            _readouts[key] = tb;
        }
        tb.Text = value;
    }

    /// <summary>
    /// Appends a new block on every call. Rows appear in call order, so a note added in a
    /// constructor sits above readout rows that Update creates later.
    /// </summary>
    protected void Note(string text)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontStyle = FontStyles.Italic };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        Readouts.Children.Add(t);
    }

    /// <summary>Scales a drawing to fit the drawing area (max 520 wide).</summary>
    protected static Viewbox Fit(FrameworkElement e, double maxWidth = 520)
    {
        // Uniform stretch keeps the drawing's aspect ratio, and MaxWidth stops it growing wider
        // than the given width.
        return new Viewbox { Child = e, Stretch = Stretch.Uniform, MaxWidth = maxWidth, HorizontalAlignment = HorizontalAlignment.Left };
    }
}
