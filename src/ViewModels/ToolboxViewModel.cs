/*
 * Drives the electronics toolbox page: a grouped list of calculators whose selection becomes
 * editable input wrappers, and a searchable reference library. Each CalcInputVm calls Recalc when
 * its text or choice changes, so outputs are recomputed live from raw strings keyed by input key.
 * Listed input errors are caught and shown through Error. The reference side filters its
 * collection view by search text and renders the selected entry through MarkdownRenderer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using BBTT.Infrastructure;
using BBTT.Models;
using BBTT.Services;
using static BBTT.Services.Core;

namespace BBTT.ViewModels;

/// <summary>
/// Wraps one calculator input; whether it is a dropdown or a text entry depends only on Choices
/// being null.
/// </summary>
public sealed class CalcInputVm : ObservableObject
{
    public CalcInput Def { get; }
    public string Label => Def.Label;
    public string Unit => Def.Unit ?? "";
    public bool IsChoice => Def.Choices is not null;
    public bool IsEntry => Def.Choices is null;
    public string[]? Choices => Def.Choices;

    private string _text;
    /// <summary>
    /// The callback fires only when Set returns true, so assigning the same value does not
    /// recompute.
    /// </summary>
    public string Text { get => _text; set { if (Set(ref _text, value)) _changed(); } }
    private int _choice;
    public int ChoiceIndex { get => _choice; set { if (Set(ref _choice, value)) _changed(); } }

    private readonly Action _changed;
    public CalcInputVm(CalcInput def, Action changed)
    {
        Def = def; _changed = changed;
        // Choice inputs start with empty text and use Default as their index instead.
        _text = def.Choices is null ? def.Default : "";
        // A Default that does not parse as an integer selects the first choice.
        _choice = def.Choices is not null && int.TryParse(def.Default, out int c) ? c : 0;
    }
    /// <summary>
    /// Choice inputs report their index as text, so the third choice gives "2".
    /// </summary>
    public string Raw => IsChoice ? ChoiceIndex.ToString() : Text;
}

public sealed class ToolboxViewModel : ObservableObject, IPage
{
    public string Title => "Electronics Toolbox";

    private Calculator? _calc;
    private string _error = "";

    public ObservableCollection<CalcInputVm> Inputs { get; } = new();
    public ObservableCollection<CalcOutput> Outputs { get; } = new();

    public ToolboxViewModel()
    {
        // The default view is shared for the same collection, so groupings are cleared first to
        // avoid adding a duplicate each time the page is built.
        var view = CollectionViewSource.GetDefaultView(Calculators.All);
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        CalculatorView = view;
        // Assigning Selected builds Inputs and runs the first Recalc, and requires Calculators.All
        // to be non-empty.
        Selected = Calculators.All[0];

        // Wrapping Reference in a new collection gives this page its own default view, so the
        // Search filter affects it alone.
        Entries = new ObservableCollection<ReferenceEntry>(Content.Reference);
        var rv = CollectionViewSource.GetDefaultView(Entries);
        rv.GroupDescriptions.Clear();
        rv.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        EntryView = rv;
        SelectedEntry = Entries.FirstOrDefault();
    }

    public ICollectionView CalculatorView { get; }
    public string CalculatorCount => $"{Calculators.All.Count} calculators";

    public Calculator? Selected
    {
        get => _calc;
        set
        {
            // Unchanged or null selections return early, so setting null leaves the previous
            // inputs and outputs in place.
            if (!Set(ref _calc, value) || value is null) return;
            Inputs.Clear();
            foreach (var i in value.Inputs) Inputs.Add(new CalcInputVm(i, Recalc));
            // HasHelp and HasFormula derive from Selected and need explicit notification.
            OnPropertyChanged(nameof(HasHelp)); OnPropertyChanged(nameof(HasFormula));
            Recalc();
        }
    }
    public bool HasHelp => !string.IsNullOrEmpty(Selected?.Help);
    public bool HasFormula => !string.IsNullOrEmpty(Selected?.Formula);
    public string Error { get => _error; private set { Set(ref _error, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => Error.Length > 0;

    private void Recalc()
    {
        if (Selected is null) return;
        // Outputs are cleared before computing, so a failed calculation leaves the list empty.
        Outputs.Clear();
        try
        {
            // Duplicate input keys would make ToDictionary throw ArgumentException, which the
            // handler reports as a generic input problem.
            var raw = Inputs.ToDictionary(i => i.Def.Key, i => i.Raw);
            var results = Selected.Compute(new CalcContext(raw));
            foreach (var r in results) Outputs.Add(r);
            Error = "";
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or DivideByZeroException or IndexOutOfRangeException)
        {
            // Only FormatException messages are shown as is; other listed exceptions get a generic
            // message, and unlisted ones propagate.
            Error = ex is FormatException ? ex.Message : "Check the input values.";
        }
    }

    // ---------- Reference library ----------
    private int _tab;
    public int Tab { get => _tab; set => Set(ref _tab, value); }

    public ObservableCollection<ReferenceEntry> Entries { get; }
    public ICollectionView EntryView { get; }
    private string _search = "";
    public string Search
    {
        get => _search;
        // A blank or whitespace search removes the filter; otherwise entries match
        // case-insensitively on title, body or category.
        set { if (!Set(ref _search, value)) return; EntryView.Filter = string.IsNullOrWhiteSpace(value) ? null : o => o is ReferenceEntry r && (r.Title.Contains(value, StringComparison.OrdinalIgnoreCase) || r.Body.Contains(value, StringComparison.OrdinalIgnoreCase) || r.Category.Contains(value, StringComparison.OrdinalIgnoreCase)); }
    }
    private ReferenceEntry? _entry;
    private System.Windows.Documents.FlowDocument? _entryDoc;
    public ReferenceEntry? SelectedEntry
    {
        get => _entry;
        // The title is prepended as a top-level markdown heading, and a null selection clears the
        // document.
        set { if (!Set(ref _entry, value)) return; EntryDocument = value is null ? null : Controls.MarkdownRenderer.Render("# " + value.Title + "\n\n" + value.Body, 15); }
    }
    public System.Windows.Documents.FlowDocument? EntryDocument { get => _entryDoc; private set => Set(ref _entryDoc, value); }
}
