/*
 * Runs one interactive troubleshooting case, built from a TroubleshootingCase definition, through
 * the stages Safety, Investigate, Repair, Verify and Done for a WPF view. Each command action
 * changes the bench state and the counters (violations, instrument errors, measurements, diagnosis
 * attempts, unnecessary repairs, critical flag) and appends entries to Log. The Stage setter
 * raises notifications for every stage-derived property and asks WPF to re-check which commands
 * are enabled. Verify ends the case by calling Finish, which turns the counters into a 100-point
 * breakdown, records the result through Db for the current Student, and moves to Done. Retry
 * builds a fresh view model from the same definition, so no state carries over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BBTT.Controls;
using BBTT.Infrastructure;
using BBTT.Models;
using static BBTT.Services.Core;
using Student = BBTT.Services.Core.Student;

namespace BBTT.ViewModels;

/// <summary>Interactive troubleshooting case: safety assessment → measure/isolate → repair → verify.</summary>
public sealed class CaseViewModel : ObservableObject, IPage
{
    private readonly TroubleshootingCase _c;

    /// <summary>
    /// Entries are only appended; their second argument is one of the kinds "info", "violation",
    /// "warning" or "reading".
    /// </summary>
    public ObservableCollection<LogEntry> Log { get; } = new();
    /// <summary>
    /// Empty until Finish replaces the whole list, which is why Finish raises the change for
    /// Breakdown itself.
    /// </summary>
    public List<ScoreLine> Breakdown { get; private set; } = new();

    public CaseViewModel(TroubleshootingCase c)
    {
        _c = c;
        Documentation = MarkdownRenderer.Render(DocToMarkdown(c.Documentation), 14);
        Figure = c.Figure is null ? null : FigureRenderer.Render(c.Figure, 1);
        // Only the safety choices are shuffled, using random sort keys so the order differs on
        // each attempt; the other lists keep definition order. A case with no Safety block gets an
        // empty list.
        SafetyChoices = (c.Safety?.Choices ?? new()).Select(o => new OptionItem { Def = o }).OrderBy(_ => Random.Shared.Next()).ToList();
        Faults = c.Faults.Select(o => new OptionItem { Def = o }).ToList();
        Repairs = c.Repairs.Select(o => new OptionItem { Def = o }).ToList();
        Verification = c.Verification.Select(o => new OptionItem { Def = o }).ToList();
        foreach (var list in new[] { SafetyChoices, Faults, Repairs, Verification })
            foreach (var o in list) o.Group = list;
        // Cases without a safety prompt start directly at the bench.
        _stage = c.Safety is not null ? CaseStage.Safety : CaseStage.Investigate;
        // If the case has no test points or no instruments, the selection stays null and
        // MeasureCommand stays disabled.
        _tp = c.TestPoints.FirstOrDefault();
        _inst = c.Instruments.FirstOrDefault();
        // Load starts connected only for cases with load control; otherwise it stays false, and
        // load-dependent measurement rules are matched as "off".
        _load = c.HasLoad;

        // These predicates read Stage and selections directly; they are re-evaluated when the
        // Stage setter invalidates commands.
        SubmitSafetyCommand = new RelayCommand(SubmitSafety, () => SafetyChoices.Any(o => o.IsSelected));
        // Measuring is allowed while investigating and verifying, but not during the repair stage.
        MeasureCommand = new RelayCommand(Measure, () => Stage is CaseStage.Investigate or CaseStage.Verify && _tp is not null && _inst is not null);
        // Discharge is available at every stage except Done, but only until it has been done once
        // per power-off period.
        DischargeCommand = new RelayCommand(Discharge, () => _c.HasStoredEnergy && !_discharged && Stage != CaseStage.Done);
        DiagnoseCommand = new RelayCommand(Diagnose, () => Stage == CaseStage.Investigate && Faults.Any(f => f.IsSelected));
        RepairCommand = new RelayCommand(Repair, () => Stage == CaseStage.Repair && Repairs.Any(r => r.IsSelected));
        VerifyCommand = new RelayCommand(Verify, () => Stage == CaseStage.Verify && Verification.Any(v => v.IsSelected));
        BackCommand = new RelayCommand(() => MainViewModel.Current.Go("trouble"));
        RetryCommand = new RelayCommand(() => MainViewModel.Current.Show(new CaseViewModel(_c), "trouble", true));

        Log.Add(new LogEntry("Bench ready. The unit is plugged in and powered on with its normal load connected.", "info"));
    }

    /// <summary>
    /// The ":000" format pads the number, e.g. case 7 shows as "Case #007".
    /// </summary>
    public string Title => $"Case #{_c.Number:000}";
    public string Heading => $"Case #{_c.Number:000} – {_c.Title}";
    public string LevelText => $"Level {_c.Level} troubleshooting";
    public string Complaint => _c.Complaint;
    public List<string> History => _c.History;
    public List<string> Specs => _c.Specs;
    public FlowDocument Documentation { get; }

    // Documentation notes are plain text; turn their "•" bullets into Markdown list items and every other line into its own paragraph.
    private static string DocToMarkdown(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.Trim();
            // CRLF is normalized first, then every leading "•" and space is stripped; e.g. "•
            // Check fuse" becomes "- Check fuse" on its own line, while "Note" becomes
            // "\nNote\n\n", so consecutive bullets stay one list and other lines become separate
            // paragraphs.
            if (t.StartsWith("•")) sb.Append("- ").Append(t.TrimStart('•', ' ')).Append('\n');
            else sb.Append('\n').Append(t).Append("\n\n");
        }
        return sb.ToString();
    }
    public FrameworkElement? Figure { get; }
    public string SafetyPrompt => _c.Safety?.Prompt ?? "";
    public List<OptionItem> SafetyChoices { get; }
    public List<string> TestPoints => _c.TestPoints;
    public List<Instrument> Instruments => _c.Instruments;
    public List<OptionItem> Faults { get; }
    public List<OptionItem> Repairs { get; }
    public List<OptionItem> Verification { get; }
    public bool HasLoadControl => _c.HasLoad;
    public bool HasStoredEnergy => _c.HasStoredEnergy;

    private CaseStage _stage;
    public CaseStage Stage
    {
        get => _stage;
        private set
        {
            Set(ref _stage, value);
            // Every property derived from Stage must be listed here, or the view will not refresh
            // it on a stage change.
            foreach (var p in new[] { nameof(ReachedRepair), nameof(ReachedVerify), nameof(IsSafety), nameof(IsBench), nameof(IsInvestigate), nameof(IsRepair), nameof(IsVerify), nameof(IsDone), nameof(IsWorking), nameof(StageText) })
                OnPropertyChanged(p);
            // Asks WPF's CommandManager to raise RequerySuggested so command buttons re-check
            // their predicates as soon as the stage moves.
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsSafety => Stage == CaseStage.Safety;
    public bool IsBench => Stage != CaseStage.Safety;
    public bool IsInvestigate => Stage == CaseStage.Investigate;
    public bool IsRepair => Stage == CaseStage.Repair;
    public bool IsVerify => Stage == CaseStage.Verify;
    public bool IsDone => Stage == CaseStage.Done;
    public bool IsWorking => Stage != CaseStage.Safety && Stage != CaseStage.Done;
    /// <summary>
    /// Relies on the CaseStage values being ordered Safety &lt; Investigate &lt; Repair &lt; Verify
    /// &lt; Done.
    /// </summary>
    public bool ReachedRepair => Stage >= CaseStage.Repair;
    public bool ReachedVerify => Stage >= CaseStage.Verify;
    /// <summary>
    /// Done, and any other unlisted value, falls through to the results text.
    /// </summary>
    public string StageText => Stage switch
    {
        CaseStage.Safety => "Step 1 of 5 · Safety assessment",
        CaseStage.Investigate => "Step 2 of 5 · Measure and isolate the fault",
        CaseStage.Repair => "Step 3 of 5 · Perform the repair",
        CaseStage.Verify => "Step 4 of 5 · Verify operation",
        _ => "Step 5 of 5 · Results"
    };

    // ---- bench state ----
    private bool _power = true;
    public bool PowerOn
    {
        get => _power;
        set
        {
            // Set returns false when the value is unchanged, so reapplying the same state logs
            // nothing and keeps the discharge state.
            if (!Set(ref _power, value)) return;
            // Reapplying power recharges the capacitor, so a repair after a power cycle needs
            // another discharge.
            if (value) _discharged = false;
            Log.Add(new LogEntry(value ? "⚡ Power applied." : "Power removed (unit unplugged). Stored energy may remain in capacitors.", "info"));
            OnPropertyChanged(nameof(PowerText));
        }
    }
    public string PowerText => PowerOn ? "Power: ON" : "Power: OFF";

    private bool _load = true;
    public bool LoadOn
    {
        get => _load;
        // Unlike power, switching the load never affects the discharge state.
        set { if (Set(ref _load, value)) Log.Add(new LogEntry(value ? "Load connected." : "Load disconnected.", "info")); }
    }

    private string? _tp;
    public string? SelectedTestPoint { get => _tp; set => Set(ref _tp, value); }
    private Instrument? _inst;
    public Instrument? SelectedInstrument { get => _inst; set => Set(ref _inst, value); }

    // ---- feedback ----
    private string _safetyFeedback = "";
    public string SafetyFeedback { get => _safetyFeedback; private set => Set(ref _safetyFeedback, value); }
    private string _diagFeedback = "";
    public string DiagnosisFeedback { get => _diagFeedback; private set => Set(ref _diagFeedback, value); }
    private string _repairFeedback = "";
    public string RepairFeedback { get => _repairFeedback; private set => Set(ref _repairFeedback, value); }
    private string _verifyFeedback = "";
    public string VerifyFeedback { get => _verifyFeedback; private set => Set(ref _verifyFeedback, value); }

    // ---- counters ----
    private bool _safetyFirstTryWrong;
    private int _violations;
    private int _instrumentErrors;
    private int _measurements;
    private int _diagnosisAttempts;
    private int _unnecessaryRepairs;
    private bool _critical;
    private bool _discharged;
    private bool _verifyCorrect;
    private readonly HashSet<string> _keysTaken = new();
    /// <summary>
    /// Only key readings taken while still investigating count here; Finish compares this count
    /// with the number of distinct key measurements.
    /// </summary>
    private readonly HashSet<string> _keysBeforeDiagnosis = new();
    /// <summary>
    /// Counters are plain fields, so each method that changes them raises MeasurementCount itself.
    /// </summary>
    public string MeasurementCount => $"{_measurements} measurements · {_violations} safety violations";

    public ICommand SubmitSafetyCommand { get; }
    public ICommand MeasureCommand { get; }
    public ICommand DischargeCommand { get; }
    public ICommand DiagnoseCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand RetryCommand { get; }

    // ---------------- Stage actions ----------------
    private void SubmitSafety()
    {
        // The command predicate guarantees at least one selected choice.
        var pick = SafetyChoices.First(o => o.IsSelected);
        if (pick.Def.Safe) { SafetyFeedback = "✓ " + (pick.Def.Feedback ?? "Correct — that is a safe approach."); Stage = CaseStage.Investigate; }
        else
        {
            // Any wrong pick sets this flag; being a bool, the penalty in Finish is applied only
            // once.
            _safetyFirstTryWrong = true;
            // A critical pick fails the whole case regardless of the later score.
            if (pick.Def.Critical) { _critical = true; Log.Add(new LogEntry("⛔ CRITICAL SAFETY VIOLATION: " + (pick.Def.Feedback ?? pick.Def.Text), "violation")); }
            pick.Marker = "✗";
            SafetyFeedback = "✗ " + (pick.Def.Feedback ?? "That is not a safe approach.") + " Choose again.";
            // Deselecting disables the submit command until another choice is picked; the stage
            // stays at Safety.
            pick.IsSelected = false;
        }
    }

    /// <summary>
    /// "any" matches both states, "on" matches true, and every other value matches false; e.g.
    /// Matches("off", true) is false.
    /// </summary>
    private static bool Matches(string rule, bool state) => rule == "any" || (rule == "on" ? state : !state);

    private void Measure()
    {
        if (_tp is null || _inst is null) return;
        _measurements++;
        string where = _tp + " · " + _inst.Name;

        // safety / procedure rules
        foreach (var r in _c.Rules.Where(r => r.Inst == _inst.Id && (r.Tp is null || r.Tp == _tp)))
        {
            bool powerOk = Matches(r.Power, PowerOn);
            // "yes" requires a discharged capacitor; any value other than "any" or "yes" requires
            // it still charged.
            bool dischOk = r.Discharged == "any" || (r.Discharged == "yes" ? _discharged : !_discharged);
            if (powerOk && dischOk)
            {
                _violations++;
                if (r.Critical) _critical = true;
                Log.Add(new LogEntry($"{(r.Critical ? "⛔ CRITICAL SAFETY VIOLATION" : "⚠ Safety/procedure violation")} at {where}: {r.Violation}", "violation"));
                OnPropertyChanged(nameof(MeasurementCount));
                return;
            }
        }

        // The first matching definition in list order wins, so entries with specific states must
        // come before "any" entries for the same point and instrument.
        var hit = _c.Measurements.FirstOrDefault(x => x.Tp == _tp && x.Inst == _inst.Id && Matches(x.Power, PowerOn) && Matches(x.Load, _load));
        // E.g. "[power off, no load]"; the load part appears only for cases with load control.
        string circuit = "[" + (PowerOn ? "power on" : "power off") + (_c.HasLoad ? (_load ? ", loaded" : ", no load") : "") + "]";
        if (hit is not null)
        {
            if (hit.Misuse) _instrumentErrors++;
            // The signature is built from the definition's own fields, not the current state, so
            // repeating a key reading counts once; Finish builds the same format, and the two must
            // stay identical.
            if (hit.Key) { var k = $"{hit.Tp}|{hit.Inst}|{hit.Power}|{hit.Load}"; _keysTaken.Add(k); if (Stage == CaseStage.Investigate) _keysBeforeDiagnosis.Add(k); }
            Log.Add(new LogEntry($"{where} {circuit}:  {hit.Result}" + (hit.Note is null ? "" : "\n   ↳ " + hit.Note), hit.Misuse ? "warning" : "reading"));
        }
        else if (!PowerOn && _inst.Voltage)
            Log.Add(new LogEntry($"{where} {circuit}:  0.00 V — the circuit is de-energized.", "reading"));
        else
        {
            Log.Add(new LogEntry($"{where} {circuit}:  No meaningful reading. Consider whether this instrument suits this test point and circuit state.", "warning"));
            // Every other unmatched combination counts as an instrument error.
            _instrumentErrors++;
        }
        OnPropertyChanged(nameof(MeasurementCount));
    }

    private void Discharge()
    {
        if (PowerOn)
        {
            // The capacitor stays undischarged, so the command remains available for a retry after
            // power is removed.
            _violations++;
            Log.Add(new LogEntry("⚠ Procedure violation: you tried to discharge the capacitor with power still applied. Remove power first.", "violation"));
            OnPropertyChanged(nameof(MeasurementCount));
            return;
        }
        _discharged = true;
        Log.Add(new LogEntry("Filter capacitor discharged through a rated bleeder resistor; verified 0 V with the DMM.", "info"));
    }

    private void Diagnose()
    {
        var pick = Faults.First(f => f.IsSelected);
        _diagnosisAttempts++;
        if (pick.Def.Correct)
        {
            pick.Marker = "✓";
            DiagnosisFeedback = "✓ Correct diagnosis. " + pick.Def.Feedback;
            Stage = CaseStage.Repair;
        }
        else
        {
            pick.Marker = "✗";
            pick.IsSelected = false;
            // On the third wrong attempt the correct fault is revealed and the case advances
            // anyway; this requires at least one fault marked Correct, otherwise First throws.
            if (_diagnosisAttempts >= 3)
            {
                var actual = Faults.First(f => f.Def.Correct);
                // This marker differs from plain "✓", which Finish uses to tell a revealed fault
                // from a correct third guess.
                actual.Marker = "✓ (revealed)";
                DiagnosisFeedback = "✗ Three incorrect diagnoses. The fault was: " + actual.Text + ". " + actual.Def.Feedback;
                Stage = CaseStage.Repair;
            }
            else DiagnosisFeedback = "✗ " + (pick.Def.Feedback ?? "The evidence does not support that conclusion.") + " Take more measurements and try again.";
        }
    }

    private void Repair()
    {
        var pick = Repairs.First(r => r.IsSelected);
        // Power is checked before discharge, so only one violation is logged per attempt; the
        // selection stays and the stage does not change.
        if (PowerOn)
        {
            _violations++;
            Log.Add(new LogEntry("⚠ Safety violation: you began replacing parts with power applied. Always de-energize (and discharge) first.", "violation"));
            RepairFeedback = "⚠ Remove power before working on the circuit.";
            OnPropertyChanged(nameof(MeasurementCount));
            return;
        }
        if (_c.HasStoredEnergy && !_discharged)
        {
            _violations++;
            Log.Add(new LogEntry("⚠ Safety violation: the filter capacitor was not discharged before you started the repair.", "violation"));
            RepairFeedback = "⚠ Discharge stored energy and verify 0 V before handling components.";
            OnPropertyChanged(nameof(MeasurementCount));
            return;
        }
        if (pick.Def.Correct)
        {
            pick.Marker = "✓";
            RepairFeedback = "✓ Repair complete. " + pick.Def.Feedback + " Now restore power and verify operation.";
            Log.Add(new LogEntry("🔧 Repair performed: " + pick.Text, "info"));
            Stage = CaseStage.Verify;
        }
        else
        {
            // A wrong repair keeps the stage at Repair and costs 5 process points in Finish.
            _unnecessaryRepairs++;
            pick.Marker = "✗ unnecessary";
            pick.IsSelected = false;
            Log.Add(new LogEntry("🔧 Replaced: " + pick.Text + " — the fault remains.", "warning"));
            RepairFeedback = "✗ " + (pick.Def.Feedback ?? "That did not fix the problem. Unnecessary replacements cost time and parts.");
        }
    }

    private void Verify()
    {
        var pick = Verification.First(v => v.IsSelected);
        // Verification has a single attempt: any pick ends the case.
        _verifyCorrect = pick.Def.Correct;
        pick.Marker = pick.Def.Correct ? "✓" : "✗";
        // Requires at least one verification option marked Correct.
        if (!pick.Def.Correct) Verification.First(v => v.Def.Correct).Marker = "✓ best verification";
        VerifyFeedback = (pick.Def.Correct ? "✓ " : "✗ ") + pick.Def.Feedback;
        Finish();
    }

    // ---------------- Scoring & completion ----------------
    public int Total { get; private set; }
    public bool Passed { get; private set; }
    public bool SafetyFailed => _critical;
    public string ResultText => SafetyFailed ? "✗ FAILED – critical safety violation (fails regardless of score)"
                                             : Passed ? $"✓ PASSED – {Total}/100" : $"✗ Not yet passed – {Total}/100 (70 required)";
    public FlowDocument? Debrief { get; private set; }

    private void Finish()
    {
        // Counts distinct signatures of key measurement definitions; two entries with the same
        // four fields count as one.
        int keys = _c.Measurements.Where(m => m.Key).Select(m => $"{m.Tp}|{m.Inst}|{m.Power}|{m.Load}").Distinct().Count();

        // E.g. correct on the second try gives 20.
        int diagScore = _diagnosisAttempts switch { 1 => 35, 2 => 20, 3 => 10, _ => 0 };
        // After three attempts, a revealed fault scores 0, while a correct third guess keeps its
        // 10.
        if (_diagnosisAttempts >= 3 && !Faults.Any(f => f.Marker == "✓")) diagScore = 0;
        // E.g. an unsafe first plan plus two violations gives 25 − 12 − 16 = −3, clamped to 0; one
        // violation alone gives 17.
        int safetyScore = _critical ? 0 : Math.Max(0, 25 - (_safetyFirstTryWrong ? 12 : 0) - 8 * _violations);
        // E.g. 3 of 4 keys before diagnosing gives 11.25, rounded to 11; midpoints round to even,
        // so 12.5 gives 12. A case with no key measurements gets the full 15.
        int procScore = keys == 0 ? 15 : (int)Math.Round(15.0 * _keysBeforeDiagnosis.Count / keys);
        procScore = Math.Max(0, procScore - 5 * _unnecessaryRepairs);
        int instScore = Math.Max(0, 10 - 3 * _instrumentErrors);
        // Up to keys + 3 measurements are free and each extra costs a point; e.g. 4 keys and 10
        // measurements gives 10 − 3 = 7.
        int effScore = Math.Max(0, 10 - Math.Max(0, _measurements - (keys + 3)));
        int verScore = _verifyCorrect ? 5 : 0;

        Breakdown = new()
        {
            new ScoreLine("Correct fault diagnosis",           diagScore,  35, $"{_diagnosisAttempts} attempt(s)"),
            new ScoreLine("Electrical safety",                 safetyScore, 25, _critical ? "Critical violation" : $"{_violations} violation(s){(_safetyFirstTryWrong ? ", unsafe first plan" : "")}"),
            new ScoreLine("Logical troubleshooting process",   procScore,  15, $"{_keysBeforeDiagnosis.Count} of {keys} key measurements before diagnosing; {_unnecessaryRepairs} unnecessary replacement(s)"),
            new ScoreLine("Test equipment operation",          instScore,  10, $"{_instrumentErrors} instrument misuse(s)"),
            new ScoreLine("Measurement efficiency",            effScore,   10, $"{_measurements} measurements taken"),
            new ScoreLine("Final verification",                verScore,    5, _verifyCorrect ? "Correct method" : "Incomplete verification")
        };
        // The maximum possible total is 35 + 25 + 15 + 10 + 10 + 5 = 100.
        Total = Breakdown.Sum(b => b.Points);
        Passed = Total >= 70 && !_critical;
        Debrief = MarkdownRenderer.Render(DocToMarkdown(_c.Debrief), 14);

        // The result is stored before the view is notified.
        Db.RecordCase(Student.Id, new CaseResult { CaseId = _c.Id, Score = Total, Passed = Passed, SafetyFailed = _critical, Violations = _violations });
        Db.RecordAttempt(Student.Id, new AttemptRecord
        {
            QuestionKey = _c.Id, Subject = "troubleshooting", Skill = "fault-isolation",
            Level = _c.Level, Correct = Passed, Mode = "Case"
        });
        foreach (var p in new[] { nameof(Breakdown), nameof(Total), nameof(Passed), nameof(ResultText), nameof(Debrief), nameof(SafetyFailed) })
            OnPropertyChanged(p);
        // Stage is set last, so the results view appears with the breakdown, total and debrief
        // already in place.
        Stage = CaseStage.Done;
    }
}
