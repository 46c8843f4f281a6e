namespace BBTT.Services;

/// <summary>One input row of a calculator. Choices, when set, list the selectable options.</summary>
public sealed record CalcInput(string Key, string Label, string Default, string? Unit = null,
                               string[]? choices = null, bool isText = false)
{
    public string[]? Choices { get; } = choices;
    /// <summary>A field typed as free text (a list of values, a code or a number) is the text kind.</summary>
    public bool IsText { get; } = isText;
}

/// <summary>One displayed result row.</summary>
public sealed record CalcOutput(string Label, string Value);

/// <summary>Reads a calculator's inputs by their declared key.</summary>
public sealed class CalcContext
{
    private readonly Dictionary<string, string> _raw;
    /// <summary>
    /// Holds the caller's dictionary itself, so later edits to it show in reads, and key matching
    /// follows its comparer.
    /// </summary>
    public CalcContext(Dictionary<string, string> raw) => _raw = raw;

    /// <summary>The raw text a field holds — the empty string when it has none.</summary>
    public string Str(string k) => _raw.TryGetValue(k, out var v) ? v : "";

    /// <summary>A field read as a number; throws a FormatException when it cannot be read.</summary>
    public double Num(string k) =>
        Eng.TryParseAny(Str(k), out var v) ? v : throw new FormatException($"Enter a valid number for “{k}”.");

    /// <summary>Like Num, but returns the given fallback when the field is blank or invalid.</summary>
    public double NumOr(string k, double fallback) => Eng.TryParseAny(Str(k), out var v) ? v : fallback;

    /// <summary>The selected choice as an integer index — 0 when the field
    /// does not hold one.</summary>
    public int Choice(string k) => int.TryParse(Str(k), out var v) ? v : 0;

    /// <summary>A delimited list of numbers (resistor values in one field).</summary>
    public List<double> List(string k) =>
        Str(k).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
              .Select(s => Eng.TryParseAny(s, out var v) ? v : throw new FormatException($"Could not read “{s}”."))
              .ToList();
}

/// <summary>A calculator: named, grouped by category, with a formula string
/// for display. Compute maps the input values to results.</summary>
public sealed class Calculator
{
    public required string Name { get; init; }
    public required string Category { get; init; }
    public string Help { get; init; }
    public string Formula { get; init; } = "";  // e.g. "V = I × R"
    /// <summary>
    /// Compute reads fields by these keys. A key not present reads as the empty string, so Num
    /// throws, NumOr returns its fallback, Choice gives 0 and List gives an empty list.
    /// </summary>
    public required CalcInput[] Inputs { get; init; }
    /// <summary>
    /// Num and List throw FormatException naming the field or entry. If Compute is written as a
    /// lazy iterator, that exception surfaces only when the results are enumerated, not when
    /// Compute is called.
    /// </summary>
    public required Func<CalcContext, IEnumerable<CalcOutput>> Compute { get; init; }
    public override string ToString() => Name;
}
