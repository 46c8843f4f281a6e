using BBTT.Infrastructure;
using BBTT.Models;

namespace BBTT.ViewModels;

/// <summary>
/// One option of a case stage. Each stage is a pick-one list: selecting an option clears the
/// others of its Group.
/// </summary>
public sealed class OptionItem : ObservableObject
{
    public required CaseOption Def { get; init; }
    public string Text => Def.Text;
    public List<OptionItem> Group { get; set; } = new();

    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value) || !value) return;
            foreach (var o in Group) if (o != this) o.IsSelected = false;
        }
    }
    private string _marker = "";
    public string Marker { get => _marker; set => Set(ref _marker, value); }
}

/// <summary>A bench log line; Kind is info, reading, warning or violation.</summary>
public sealed record LogEntry(string Text, string Kind);

/// <summary>One row of a case's score breakdown.</summary>
public sealed record ScoreLine(string Name, int Points, int Max, string Detail);
