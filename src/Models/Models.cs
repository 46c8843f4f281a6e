using System.Text.Json;

namespace BBTT.Models;

/// <summary>A profile row.</summary>
public sealed class Student
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class TrainingModule
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public string Subject { get; set; } = "";
    public string Title { get; set; } = "";
    public string Display => $"Module {Number} · {Title}";
    public string Summary { get; set; } = "";
    public string Track { get; set; } = "";
    public bool Required { get; set; }
    public List<string> Topics { get; set; } = new();
    public List<Lesson> Lessons { get; set; } = new();
    public List<QuestionDef> Questions { get; set; } = new();
}

public sealed class Lesson
{
    public string Id { get; set; } = "";
    public string ModuleId { get; set; } = "";
    public string Title { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Summary { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Demo { get; set; }
}

/// <summary>An authored question as the content files hold it; QuestionEngine.FromDef turns it into a Question.</summary>
public sealed class QuestionDef
{
    public string Id { get; set; } = "";
    /// <summary>mc, tf, numeric, sequence or match.</summary>
    public string Type { get; set; } = "mc";
    public string? Skill { get; set; }
    public int Level { get; set; } = 1;
    public string Prompt { get; set; } = "";
    public string? Explanation { get; set; }
    public string? Hint { get; set; }
    public string? Formula { get; set; }
    public Figure? Figure { get; set; }
    public List<string>? Choices { get; set; }
    /// <summary>The choice index (mc), true or false (tf), or the number (numeric).</summary>
    public JsonElement Answer { get; set; }
    public double? Value { get; set; }
    public string? Unit { get; set; }
    public string? DisplayUnit { get; set; }
    public double? Tolerance { get; set; }
    /// <summary>The correct order of a sequence question.</summary>
    public List<string>? Items { get; set; }
    /// <summary>[left, right] pairs of a match question.</summary>
    public List<List<string>>? Pairs { get; set; }
    /// <summary>May be drawn for the placement examination.</summary>
    public bool Placement { get; set; }
}

public sealed class Question
{
    public string Key { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Skill { get; set; } = "";
    public int Level { get; set; } = 1;
    public QuestionType Type { get; set; }
    public string Prompt { get; set; } = "";
    public string Explanation { get; set; } = "";
    public string? Hint { get; set; }
    public string? Formula { get; set; }
    public Figure? Figure { get; set; }
    public List<string> Choices { get; set; } = new();
    public int CorrectIndex { get; set; }
    public double NumericAnswer { get; set; }
    public string BaseUnit { get; set; } = "";
    public string DisplayUnit { get; set; } = "";
    public double Tolerance { get; set; }
    public List<string> SequenceCorrect { get; set; } = new();
    public List<(string Left, string Right)> Pairs { get; set; } = new();
    public bool Generated { get; set; }
}

/// <summary>A drawing described by data; FigureRenderer draws it by Kind.</summary>
public sealed class Figure
{
    public string Kind { get; set; } = "";
    public string? Name { get; set; }
    public string? Text { get; set; }
    public string[] Labels { get; set; } = Array.Empty<string>();
    public double[] Values { get; set; } = Array.Empty<double>();
    public int Index { get; set; }
}

public sealed class ReferenceEntry
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

// ---------- troubleshooting cases ----------

public sealed class TroubleshootingCase
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Complaint { get; set; } = "";
    public List<string> History { get; set; } = new();
    public List<string> Specs { get; set; } = new();
    /// <summary>Plain text; lines starting with "•" are bullets.</summary>
    public string Documentation { get; set; } = "";
    public Figure? Figure { get; set; }
    /// <summary>Null when the case has no safety step.</summary>
    public SafetyStep? Safety { get; set; }
    public List<CaseOption> Faults { get; set; } = new();
    public List<CaseOption> Repairs { get; set; } = new();
    public List<CaseOption> Verification { get; set; } = new();
    public List<string> TestPoints { get; set; } = new();
    public List<Instrument> Instruments { get; set; } = new();
    public bool HasLoad { get; set; }
    public bool HasStoredEnergy { get; set; }
    public List<CaseRule> Rules { get; set; } = new();
    public List<CaseMeasurement> Measurements { get; set; } = new();
    public string Debrief { get; set; } = "";
}

public sealed class SafetyStep
{
    public string Prompt { get; set; } = "";
    public List<CaseOption> Choices { get; set; } = new();
}

/// <summary>One option of a case stage: a safety plan, a fault, a repair or a verification.</summary>
public sealed class CaseOption
{
    public string Text { get; set; } = "";
    public bool Safe { get; set; }
    public bool Critical { get; set; }
    public bool Correct { get; set; }
    public string? Feedback { get; set; }
}

public sealed class Instrument
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Reads voltage, so a de-energized circuit reads 0 V on it.</summary>
    public bool Voltage { get; set; }
}

/// <summary>A measurement that breaks a safety or procedure rule. Power: on, off or any; Discharged: yes, no or any.</summary>
public sealed class CaseRule
{
    public string Inst { get; set; } = "";
    /// <summary>Null for every test point.</summary>
    public string? Tp { get; set; }
    public string Power { get; set; } = "any";
    public string Discharged { get; set; } = "any";
    public bool Critical { get; set; }
    public string Violation { get; set; } = "";
}

/// <summary>What an instrument reads at a test point. Power and Load: on, off or any.</summary>
public sealed class CaseMeasurement
{
    public string Tp { get; set; } = "";
    public string Inst { get; set; } = "";
    public string Power { get; set; } = "any";
    public string Load { get; set; } = "any";
    public string Result { get; set; } = "";
    public string? Note { get; set; }
    /// <summary>A reading that isolates the fault.</summary>
    public bool Key { get; set; }
    /// <summary>A reading taken with the wrong instrument or method.</summary>
    public bool Misuse { get; set; }
}

// ---------- records kept in the database ----------

public sealed class AttemptRecord
{
    public string QuestionKey { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Skill { get; set; } = "";
    public int Level { get; set; }
    public bool Correct { get; set; }
    public string Mode { get; set; } = "";
    public DateTime Utc { get; set; }
}

public sealed class ExamRecord
{
    public string Mode { get; set; } = "";
    public string Subject { get; set; } = "";
    public int Score { get; set; }
    public int Total { get; set; }
    public int DurationSeconds { get; set; }
    public bool Passed { get; set; }
    public DateTime Utc { get; set; }
    public double Percent => Total == 0 ? 0 : 100.0 * Score / Total;
}

public sealed class CaseResult
{
    public string CaseId { get; set; } = "";
    public int Score { get; set; }
    public bool Passed { get; set; }
    public bool SafetyFailed { get; set; }
    public int Violations { get; set; }
    public DateTime Utc { get; set; }
}

public sealed class CertificateRecord
{
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public int Percent { get; set; }
    public DateTime Utc { get; set; }
}
