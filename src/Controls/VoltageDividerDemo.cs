/*
 * Computes a voltage divider's output, with an optional load resistor in parallel with R2. Each
 * Update writes the readouts, enables the load slider only when the load is connected, and
 * rebuilds both the series figure and the formula text from scratch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BBTT.Models;
using BBTT.Services;

namespace BBTT.Controls;

public sealed class VoltageDividerDemo : DemoBase
{
    private readonly Slider _vin, _r1, _r2, _rl;
    private readonly CheckBox _load;

    public VoltageDividerDemo() : base("Interactive Voltage Divider")
    {
        _vin = AddSlider("Supply voltage (Vin)", 0, 30, 12, v => $"{v:0.0} V", 0.5);
        _r1 = AddLogSlider("R1", 100, 100000, 1000, "Ω");
        _r2 = AddLogSlider("R2", 100, 100000, 2000, "Ω");
        _load = new CheckBox { Content = "Connect a load (RL) across R2", Margin = new Thickness(0, 12, 0, 0) };
        _load.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _load.Checked += (_, _) => Update();
        _load.Unchecked += (_, _) => Update();
        Controls.Children.Add(_load);
        // Added after the checkbox so the RL slider appears beneath it.
        _rl = AddLogSlider("Load resistance (RL)", 100, 1000000, 10000, "Ω");
    }

    protected override void Update()
    {
        double vin = _vin.Value, r1 = LogVal(_r1), r2 = LogVal(_r2), rl = LogVal(_rl);
        bool loaded = _load.IsChecked == true;
        // The lower leg becomes R2 ∥ RL when loaded: 2000 Ω with 10 kΩ gives about 1667 Ω, so 12 V
        // yields about 7.5 V instead of the unloaded 8 V.
        double bottom = loaded ? r2 * rl / (r2 + rl) : r2;
        double ic = vin / (r1 + bottom);
        double vout = ic * bottom;
        Readout("Output voltage (Vout)", Eng.Format(vout, "V"), true);
        // Always uses the unloaded formula for comparison, so it equals Vout whenever no load is
        // connected.
        Readout("Unloaded Vout", Eng.Format(vin * r2 / (r1 + r2), "V"));
        Readout("Circuit current", Eng.Format(ic, "A"));
        Readout("Drop across R1", Eng.Format(ic * r1, "V"));
        Readout("Total power", Eng.Format(vin * ic, "W"));

        _rl.IsEnabled = loaded;

        // Connections: [R1, then the bottom branch (R2 only, or R2 and RL in parallel)].
        var values = loaded ? new[] { r1, bottom } : new[] { r1, r2 };
        // When loaded, the second value is the combined parallel resistance, so the figure shows
        // two resistors in either case.
        var fig = QuestionEngine.SeriesFigure(vin, values, 1, "Vout", 1);
        var panel = new StackPanel();
        panel.Children.Add(FigureRenderer.Render(fig, 1.0));
        panel.Children.Add(new TextBlock
        {
            Text = loaded
                ? "Vout = Vin × (R2 ∥ RL) / (R1 + R2 ∥ RL)   (R2 shown as R2 ∥ RL)"
                : "Vout = Vin × R2 / (R1 + R2)",
            FontFamily = new FontFamily("Cambria Math"), FontSize = 16,
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        ((TextBlock)panel.Children[1]).SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        // The whole panel is replaced on each Update rather than being changed in place.
        Drawing.Content = panel;
    }
}
