/*
 * Builds an interactive logic-gate trainer: a combo box picks one of seven gates and two toggle
 * buttons set inputs A and B. Every gate change or button click calls Update, which reads the
 * controls, evaluates the gate with Eval, writes the output readout, and replaces the drawing with
 * a gate figure and a truth table. The table row that matches the live inputs is highlighted.
 * Update does nothing while Ready is false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BBTT.Models;

namespace BBTT.Controls;

public sealed class LogicGateDemo : DemoBase
{
    private readonly ComboBox _gate;
    /// <summary>
    /// The inputs are stored as the buttons' checked state, and Update rewrites each button's
    /// Content so its label shows the current 0 or 1.
    /// </summary>
    private readonly ToggleButton _a, _b;

    public LogicGateDemo() : base("Logic Gate Trainer")
    {
        _gate = new ComboBox { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var g in new[] { "AND", "OR", "NOT", "NAND", "NOR", "XOR", "XNOR" })
            _gate.Items.Add(g);
        // The index is set before the handler below is attached, so choosing the initial gate does
        // not call Update.
        _gate.SelectedIndex = 0;
        _gate.SelectionChanged += (_, _) => Update();
        var label = new TextBlock { Text = "Gate", FontWeight = FontWeights.SemiBold };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Controls.Children.Add(label);
        Controls.Children.Add(_gate);

        _a = new ToggleButton { Content = "Input A: 0", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 6, 12, 6) };
        _b = new ToggleButton { Content = "Input B: 0", Padding = new Thickness(12, 6, 12, 6) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.Children.Add(_a);
        btns.Children.Add(_b);
        Controls.Children.Add(btns);
        _a.Click += (_, _) => Update();
        _b.Click += (_, _) => Update();
    }

    /// <summary>
    /// Inputs are only 0 or 1, so the bitwise operators act as boolean ones and inversion is 1
    /// minus the value; NOT ignores b, and an unknown name yields 0. Example: NAND with a=1, b=1
    /// gives 1-(1&amp;1)=0.
    /// </summary>
    private static int Eval(string g, int a, int b) => g switch
    {
        "AND" => a & b, "OR" => a | b, "NOT" => 1 - a,
        "NAND" => 1 - (a & b), "NOR" => 1 - (a | b),
        "XOR" => a ^ b, "XNOR" => 1 - (a ^ b), _ => 0
    };

    protected override void Update()
    {
        if (!Ready) return;
        string g = _gate.SelectedItem as string ?? "AND";
        int a = _a.IsChecked == true ? 1 : 0;
        int b = _b.IsChecked == true ? 1 : 0;
        bool not = g == "NOT";
        _a.Content = $"Input A: {a}";
        _b.Content = $"Input B: {b}";
        // NOT reads only A, so B is disabled. B's checked state is kept and still shown, but it
        // does not affect Y.
        _b.IsEnabled = !not;

        int Y = Eval(g, a, b);
        Readout("Output Y", Y == 1 ? "1 (HIGH)" : "0 (LOW)", true);

        var panel = new StackPanel();
        panel.Children.Add(Fit(FigureRenderer.Gate(g, not ? new double[] { a } : new double[] { a, b }, Y), 380));

        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        string[] headers = not ? new[] { "A", "Y" } : new[] { "A", "B", "Y" };
        foreach (var _ in headers) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        // The rows are (A, B) pairs in binary counting order; for NOT the second element is an
        // unused 0.
        var rows = not ? new[] { (0, 0), (1, 0) }
                       : new[] { (0, 0), (0, 1), (1, 0), (1, 1) };
        // Using <= adds one extra row, which holds the headers at grid row 0, so data row r goes
        // into grid row r+1.
        for (int i = 0; i <= rows.Length; i++) grid.RowDefinitions.Add(new RowDefinition());
        for (int i = 0; i < headers.Length; i++) Cell(grid, 0, i, headers[i], true, false);
        for (int r = 0; r < rows.Length; r++)
        {
            var (x, y) = rows[r];
            // For NOT only A is compared. Example: AND with A=1, B=0 highlights the third row
            // (1,0).
            bool current = x == a && (not || y == b);
            var vals = not ? new[] { x, Eval(g, x, 0) }
                          : new[] { x, y, Eval(g, x, y) };
            for (int c = 0; c < vals.Length; c++)
                Cell(grid, r + 1, c, vals[c] + (current && c == vals.Length - 1 ? "  ◀" : ""), false, current);
        }
        panel.Children.Add(grid);
        Drawing.Content = panel;
    }

    /// <summary>
    /// Each cell draws only its right and bottom border, so neighbouring cells share single lines.
    /// Highlighted cells use AccentSoftBrush and headers use SurfaceAltBrush; if both flags were
    /// set, highlight would win.
    /// </summary>
    private static void Cell(Grid g, int r, int c, string text, bool header, bool highlight)
    {
        var b = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(10, 5, 10, 5)
        };
        b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        if (header || highlight)
            b.SetResourceReference(Border.BackgroundProperty, highlight ? "AccentSoftBrush" : "SurfaceAltBrush");
        var tb = new TextBlock { Text = text, FontWeight = header || highlight ? FontWeights.SemiBold : FontWeights.Normal, FontSize = 15 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        b.Child = tb;
        Grid.SetRow(b, r);
        Grid.SetColumn(b, c);
        g.Children.Add(b);
    }
}
