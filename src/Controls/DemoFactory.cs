/*
 * Holds the metadata for each demo and turns a key into a new demo control. Every key listed in
 * All has a matching case in Create, and any other key yields null, so callers must check the
 * result.
 */
using System.Windows;
using System.Windows.Controls;

namespace BBTT.Controls;

/// <summary>
/// Key selects the control in DemoFactory.Create, and the other three strings are display text.
/// </summary>
public sealed record DemoInfo(string Key, string Title, string Description, string Module);

public static class DemoFactory
{
    public static readonly DemoInfo[] All =
    [
        new("ohms-law", "Ohm's Law & Current Flow", "Adjust voltage and resistance and watch current and lamp brightness change. Toggle electron flow vs. conventional current.", "Module 1 / 3"),
        new("voltage-divider", "Interactive Voltage Divider", "Change the supply, R1, R2 and add a load to see loading effects on Vout.", "Module 3"),
        new("waveform", "AC Waveform Trainer", "Change waveform, amplitude, frequency and offset; read peak, peak-to-peak, RMS and period.", "Module 4"),
        new("rc-charging", "RC Charging & Discharging", "See how R and C set the time constant τ and the 63% / 5τ rules.", "Module 4"),
        new("logic-gates", "Logic Gate Trainer", "Toggle inputs on any gate and follow the live truth table.", "Module 10"),
        new("power-supply", "Linear Power Supply Signal Tracing", "Probe each stage of a linear supply and see how filter capacitance and load affect ripple and regulation.", "Module 8"),
    ];

    /// <summary>
    /// Returns a fresh instance on each call. An unknown key returns null rather than throwing.
    /// </summary>
    public static FrameworkElement? Create(string key) => key switch
    {
        "ohms-law" => new OhmsLawDemo(),
        "voltage-divider" => new VoltageDividerDemo(),
        "waveform" => new WaveformDemo(),
        "rc-charging" => new RcChargingDemo(),
        "logic-gates" => new LogicGateDemo(),
        "power-supply" => new PowerSupplyDemo(),
        _ => null,
    };
}
