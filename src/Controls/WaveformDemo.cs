/*
 * Computes and reads out peak, peak-to-peak, RMS, period and frequency for the selected waveform
 * shape, amplitude, frequency and DC offset. It then picks 1-2-5 time and voltage scales from a
 * fixed table and passes the scaled values to FigureRenderer.Scope, whose result is fitted into
 * the drawing area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BBTT.Models;
using BBTT.Services;

namespace BBTT.Controls;

public sealed class WaveformDemo : DemoBase
{
    private readonly ComboBox _shape = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly Slider _peak, _freq, _offset;
    /// <summary>
    /// 1, 2 and 5 times each power of ten from 10^-7 to 10^3: 33 ascending values from 1e-7 to
    /// 5000.
    /// </summary>
    private static readonly double[] Seq125 = BuildSeq();

    private static double[] BuildSeq()
    {
        var list = new List<double>();
        for (int e = -7; e <= 3; e++)
            foreach (int s in new[] { 1, 2, 5 })
                list.Add(s * Math.Pow(10, e));
        return list.ToArray();
    }

    public WaveformDemo() : base("AC Waveform Trainer")
    {
        var lab = new TextBlock { Text = "Waveform", FontWeight = FontWeights.SemiBold };
        lab.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Controls.Children.Add(lab);
        foreach (var s in new[] { "Sine", "Square", "Triangle", "Sawtooth" }) _shape.Items.Add(s);
        _shape.SelectedIndex = 0;
        // Guarded by Ready, like slider changes, so no Update runs before the control is loaded.
        _shape.SelectionChanged += (_, _) => { if (Ready) Update(); };
        Controls.Children.Add(_shape);

        _peak = AddSlider("Peak amplitude", 0.5, 20, 10, v => $"{v:0.0} V", 0.5);
        _freq = AddLogSlider("Frequency", 1, 100000, 60, "Hz");
        _offset = AddSlider("DC offset", -10, 10, 0, v => $"{v:0.0} V", 0.5);
    }

    protected override void Update()
    {
        // Lower-cased so the item text matches the switch cases; a missing selection falls back to
        // sine.
        string shape = _shape.SelectedItem?.ToString()?.ToLowerInvariant() ?? "sine";
        double pk = _peak.Value, f = LogVal(_freq), off = _offset.Value;
        // Triangle and sawtooth both take the default case, pk/√3, while a square wave's RMS
        // equals its peak.
        double rms = shape switch { "square" => pk, "sine" => pk / Math.Sqrt(2), _ => pk / Math.Sqrt(3) };
        // Combines the AC and DC parts as √(AC² + DC²): a 10 V sine with a 5 V offset gives √(50 +
        // 25) ≈ 8.66 V.
        double trueRms = Math.Sqrt(rms * rms + off * off);
        Readout("Peak (Vp)", Eng.Format(pk, "V"));
        Readout("Peak-to-peak (Vpp)", Eng.Format(2 * pk, "V"), true);
        Readout("RMS (AC component)", Eng.Format(rms, "V"), true);
        Readout("RMS (AC + DC, true RMS)", Eng.Format(trueRms, "V"));
        Readout("Period (T = 1/f)", Eng.Format(1 / f, "s"));
        Readout("Cycles per second", Eng.Format(f, "Hz"));

        // A 1-2-5 x 10^n time base that shows roughly two periods, and one that shows amplitude well.
        double tDiv = Seq125.First(t => 10 * t >= 2 / f);
        // Takes the smallest value for which 3.8 divisions hold the peak plus the offset's size:
        // 10 V with no offset needs at least 2.63, so 5 V is chosen.
        double vDiv = Seq125.First(v => v * 3.8 >= pk + Math.Abs(off));
        // Amplitude and offset are passed in divisions, and 10 × tDiv × f is the number of periods
        // across ten divisions: 3 for 60 Hz at 5 ms.
        var fig = FigureRenderer.Scope(shape, 10 * tDiv * f, pk / vDiv,
            [Eng.Format(tDiv, "s") + "/div", Eng.Format(vDiv, "V") + "/div"], off / vDiv, 0.5);
        Drawing.Content = Fit(fig);
    }
}
