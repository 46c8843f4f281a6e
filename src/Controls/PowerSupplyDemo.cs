/*
 * Simulates probing a linear 12 V supply built from a transformer, a bridge rectifier, a filter
 * capacitor and a 7812 regulator. The capacitance and load sliders drive Update. Update estimates
 * peak-to-peak ripple, checks the filter valley against 12 V plus a 2 V dropout, and writes
 * readouts. It then builds a scope trace function for the chosen probe point and draws it above a
 * block diagram. Filter supplies the capacitor waveform used by the last two probe points.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BBTT.Models;
using BBTT.Services;

namespace BBTT.Controls;

public sealed class PowerSupplyDemo : DemoBase
{
    /// <summary>
    /// Each entry's index is also the case number in Update's switch, so the order must match the
    /// TP labels there and in the block diagram.
    /// </summary>
    private static readonly string[] Stages =
    {
        "TP0 – AC input (120 V RMS)",
        "TP1 – Transformer secondary",
        "TP2 – Bridge rectifier output",
        "TP3 – Filter capacitor",
        "TP4 – 7812 regulator output"
    };
    private readonly Slider _cap, _load;
    private readonly ComboBox _stage = new() { Margin = new Thickness(0, 4, 0, 4) };

    public PowerSupplyDemo() : base("Linear Power Supply Signal Tracing")
    {
        var lbl = new TextBlock { Text = "Probe location", FontWeight = FontWeights.SemiBold };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Controls.Children.Add(lbl);
        foreach (var s in Stages) _stage.Items.Add(s);
        // Index 3 (the filter capacitor) is selected before the handler is attached, so this
        // default does not call Update.
        _stage.SelectedIndex = 3;
        _stage.SelectionChanged += (_, _) => { if (Ready) Update(); };
        Controls.Children.Add(_stage);

        _cap = AddLogSlider("Filter capacitance (C1)", 100e-6, 0.01, 2200e-6, "F");
        _load = AddSlider("Load current", 0.05, 1.5, 0.5, v => $"{v:0.00} A", 0.05);
        Note("Try reducing C1 (a degraded electrolytic) at high load: the " +
             "ripple valleys fall below the regulator's dropout point and " +
             "the 12 V output starts to dip.");
    }

    protected override void Update()
    {
        // The peak is the 15 V RMS secondary times √2, about 21.21 V. The 1.4 V accounts for two
        // bridge diode drops, and the 2 V is the regulator's required headroom.
        double vpk = 15 * Math.Sqrt(2), diode = 1.4, dropout = 2.0;
        double vRect = vpk - diode;
        double C = LogVal(_cap), I = _load.Value;
        // The ripple is I/(f·C) with f = 120 Hz for full-wave rectification. It is clamped to
        // vRect so the valley never drops below 0 V. Example: 0.5 A with 2200 µF gives 0.5/0.264 ≈
        // 1.89 V, so the valley is ≈ 17.92 V.
        double ripple = Math.Min(vRect, I / (120 * C));
        double vFilt = vRect - ripple;
        // The output dips when the valley falls under 14 V. Example: 100 µF at 1.5 A computes 125
        // V of ripple, which is clamped to 19.81 V, leaving a 0 V valley, so the output dips.
        bool dips = vFilt < 12 + dropout;
        int stage = _stage.SelectedIndex;

        Readout("Filter ripple (p-p)", Eng.Format(ripple, "V", 4), true);
        Readout("Filter valley voltage", Eng.Format(vFilt, "V", 4), false);
        Readout("Regulator headroom", dips ? "⚠ Below 2 V dropout" : "✓ OK (≥ 2 V)", false);
        Readout("Output", dips ? "Dips under load" : "12.0 V regulated", false);

        // Waveform at the probe point, in screen divisions.
        double tdiv = 5.0; // ms per division
        double vdiv;
        // fn maps a horizontal position x in divisions to a height in divisions; the time in
        // seconds is x·tdiv·1e-3.
        Func<double, double> fn;
        string title = Stages[stage];
        switch (stage)
        {
            case 0: // AC mains
                vdiv = 50;
                // A 170 V peak corresponds to 120 V RMS (120·√2 ≈ 169.7); at 50 V/div the peak
                // sits about 3.4 divisions above the center.
                fn = x => 170 * Math.Sin(2 * Math.PI * 60 * x * tdiv * 1e-3) / vdiv;
                break;
            case 1: // transformer secondary
                vdiv = 5;
                fn = x => vpk * Math.Sin(2 * Math.PI * 60 * x * tdiv * 1e-3) / vdiv;
                break;
            case 2: // bridge output
                vdiv = 5;
                fn = x =>
                {
                    double t = x * tdiv * 1e-3;
                    // DC stages are shifted down 2 div, matching the ground marker in the scope
                    // label. Below two diode drops the bridge conducts nothing, so the output
                    // rests at 0 V.
                    return Math.Max(0, Math.Abs(vpk * Math.Sin(2 * Math.PI * 60 * t)) - diode) / vdiv - 2;
                };
                break;
            case 3: // filter cap
                vdiv = 5;
                fn = x => Filter(x * tdiv * 1e-3, vRect, ripple) / vdiv - 2;
                break;
            default: // regulator
                vdiv = 5;
                // The regulator output is modeled as the filter voltage minus the 2 V dropout,
                // capped at 12 V, so any valley below 14 V shows as a dip in the trace.
                fn = x => Math.Min(12, Filter(x * tdiv * 1e-3, vRect, ripple) - 2) / vdiv - 2;
                break;
        }

        var panel = new StackPanel();
        var head = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        panel.Children.Add(head);
        panel.Children.Add(Fit(FigureRenderer.ScopeFn(fn,
            new[]
            {
                $"{tdiv} ms/div",
                $"{vdiv:0} V/div · DC" + (stage >= 2 ? " · ⏚ 2 div below center" : "")
            },
            stage >= 2 ? "⏚" : null), 480));
        panel.Children.Add(FigureRenderer.Render(new Figure
        {
            Kind = "blocks",
            Labels = new[]
            {
                "120 V AC", "TP0", "T1 15 V", "TP1", "BR1 Bridge",
                "TP2", "C1 Filter", "TP3", "U1 7812", "TP4", "Load"
            }
        }, 0.6));
        Drawing.Content = panel;
    }

    /// <summary>
    /// phase counts half-cycles of 60 Hz, at 120 per second. decay is the fraction of a half-cycle
    /// since the last peak at phase 0.5, wrapped into [0,1) even for negative phase. The envelope
    /// falls linearly by ripple per half-cycle, and taking the max with the rectified sine models
    /// the capacitor recharging. Example: at phase 1.25, decay = 0.75.
    /// </summary>
    private static double Filter(double t, double vpk, double ripple)
    {
        double phase = t * 120;
        double rect = Math.Abs(Math.Sin(Math.PI * phase)) * vpk;
        double decay = ((phase - 0.5) % 1 + 1) % 1;
        double env = vpk - ripple * decay;
        return Math.Max(rect, env);
    }
}
