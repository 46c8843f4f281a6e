/*
 * Plots a normalized RC charge or discharge curve over 0 to 5 time constants and reports τ = R·C,
 * 5τ, the voltage after 1τ and the initial current. R and C come from logarithmic sliders, and the
 * checkbox switches between charge and discharge and calls Update. The curve is drawn in units of
 * τ, so its shape never changes; only the readouts and labels scale with R and C.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using BBTT.Models;
using BBTT.Services;

namespace BBTT.Controls;

public sealed class RcChargingDemo : DemoBase
{
    private readonly Slider _r, _c, _v;
    private readonly CheckBox _discharge;

    public RcChargingDemo() : base("RC Charging & Discharging")
    {
        _v = AddSlider("Source voltage", 1, 24, 10, v => $"{v:0.0} V", 0.5);
        _r = AddLogSlider("Resistance (R)", 100, 1e6, 10_000, "Ω");
        _c = AddLogSlider("Capacitance (C)", 1e-9, 1e-3, 100e-6, "F");
        _discharge = new CheckBox
        {
            Content = "Show discharge instead of charge",
            Margin = new Thickness(0, 12, 0, 0)
        };
        _discharge.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _discharge.Checked += (_, _) => Update();
        _discharge.Unchecked += (_, _) => Update();
        Controls.Children.Add(_discharge);
        Note("After 1τ the capacitor reaches 63.2 % of the change; after 5τ it is considered fully charged (99.3 %).");
    }

    protected override void Update()
    {
        // Example with the defaults of 10 V, 10 kΩ and 100 µF: τ = 1 s, 5τ = 5 s, the 1τ charge
        // voltage is 6.32 V and the initial current is 1 mA.
        double V = _v.Value, R = LogVal(_r), C = LogVal(_c);
        double tau = R * C;
        bool dis = _discharge.IsChecked == true;

        Readout("Time constant τ = RC", Eng.Format(tau, "s", 4), true);
        Readout("Full charge ≈ 5τ", Eng.Format(5 * tau, "s", 4), false);
        Readout(dis ? "Voltage after 1τ (36.8 %)" : "Voltage after 1τ (63.2 %)", Eng.Format(dis ? V * 0.368 : V * 0.632, "V", 4), false);
        Readout("Initial current V/R", Eng.Format(V / R, "A", 4), false);

        var cv = new Canvas { Width = 440, Height = 280 };
        // Canvas y grows downward: baseY is the 0 V line and baseY - plotH is the source voltage.
        // plotW spans 5τ, so each τ is 74 px wide.
        const double left = 50, baseY = 240, plotW = 370, plotH = 200;
        FigureRenderer.Ln(cv, left, baseY, left + plotW, baseY, 1.5, "TextMutedBrush");
        FigureRenderer.Ln(cv, left, baseY, left, baseY - plotH - 10, 1.5, "TextMutedBrush");
        // time axis ticks
        for (int k = 1; k <= 5; k++)
        {
            double x = left + plotW * k / 5;
            FigureRenderer.Ln(cv, x, baseY, x, baseY - plotH, .6, "BorderBrush");
            FigureRenderer.Txt(cv, x - 8, baseY + 6, $"{k}τ", 11, "TextMutedBrush");
        }
        FigureRenderer.Txt(cv, 4, baseY - plotH - 8, Eng.Format(V, "V", 3), 11, "TextMutedBrush");
        FigureRenderer.Txt(cv, 20, baseY - 8, "0", 11, "TextMutedBrush");

        var curve = new Polyline { StrokeThickness = 2.5 };
        curve.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        for (int i = 0; i <= 200; i++)
        {
            // t runs from 0 to 5 τ in 200 steps. f is the fraction of V reached: e^-t for
            // discharge and 1-e^-t for charge.
            double t = 5.0 * i / 200;
            double f = dis ? Math.Exp(-t) : 1 - Math.Exp(-t);
            curve.Points.Add(new Point(left + plotW * t / 5, baseY - plotH * f));
        }
        cv.Children.Add(curve);

        // 1τ marker
        double y1 = baseY - plotH * (dis ? 0.368 : 0.632);
        FigureRenderer.Ln(cv, left, y1, left + plotW / 5, y1, 1, "WarningBrush");
        FigureRenderer.Dot(cv, left + plotW / 5, y1, "WarningBrush", 4);
        FigureRenderer.Txt(cv, left + plotW / 5 + 8, y1 - 18, dis ? "36.8 %" : "63.2 %", 12, "WarningBrush", true);
        // The caption converts the normalized axis back to real time, for example "1τ = 1 s" with
        // the default values.
        FigureRenderer.Txt(cv, left + plotW - 60, baseY + 22, "1τ = " + Eng.Format(tau, "s", 3), 11, "TextMutedBrush");

        Drawing.Content = Fit(cv, 520);
    }
}
