/*
 * Runs one quiz session for a WPF view, from choosing the first question to showing the result
 * page. The constructor sets the student's working level and, for exam modes, builds a fixed
 * question list. It then loads the first question. Load resets all per-question bindable state.
 * Submit grades the answer, records it and, in endless modes, readjusts the level. Advance then
 * loads the next question or calls Finish. Finish scores the whole session, applies placement
 * levels and certificates, and hands `_review` to the result page. The `_answered` flag is shared
 * by most commands and decides which of them can run at any moment.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BBTT.Controls;
using BBTT.Infrastructure;
using BBTT.Models;
using BBTT.Services;
using static BBTT.Services.Core;
using static BBTT.Services.QuestionEngine;

namespace BBTT.ViewModels;

/// <summary>
/// Presents questions one at a time, and uses the mode flags below to decide feedback, hints,
/// timing and when the session ends.
/// </summary>
public sealed class QuizViewModel : ObservableObject, IPage, IDisposable
{
    public ExamMode Mode { get; }
    public string Subject { get; }
    public string Title => $"{ModeName} – {Content.SubjectTitle(Subject)}";
    /// <summary>
    /// Falls back to "Targeted practice" for the targeted mode, or to the enum name, when
    /// TestCenterViewModel.AllModes has no matching entry.
    /// </summary>
    public string ModeName => TestCenterViewModel.AllModes.FirstOrDefault(m => m.Mode == Mode)?.Name ?? (Mode == ExamMode.Targeted ? "Targeted practice" : Mode.ToString());

    /// <summary>
    /// When false, answers are graded without showing feedback, and Submit moves straight on to the
    /// next question.
    /// </summary>
    public bool ImmediateFeedback => Mode is ExamMode.Study or ExamMode.Practice or ExamMode.Targeted;
    /// <summary>
    /// Any mode that the constructor's switch gives no fixed set counts as endless, drawing
    /// questions from Questions.Next until the student ends the session.
    /// </summary>
    public bool Endless => _fixedSet == null;
    public bool HintsAllowed => Mode is ExamMode.Study or ExamMode.Practice or ExamMode.Targeted;
    public bool FormulasShown => Mode == ExamMode.Study;
    /// <summary>
    /// Formal modes set ExamLock for the session's lifetime and hide the lesson link after an
    /// answer.
    /// </summary>
    public bool IsFormal => Mode is ExamMode.Timed or ExamMode.Final or ExamMode.Challenge or ExamMode.Competency;

    // ----------------------------- state -------------------------------
    private readonly long _sid = Core.Student.Id;
    /// <summary>
    /// History passed to Questions.Next for each new question, and updated through Remember after
    /// every graded submit.
    /// </summary>
    private readonly List<string> _recent = new();
    /// <summary>
    /// One entry per graded submit; Score and the placement calculation read from this list.
    /// </summary>
    private readonly List<(Question q, bool ok)> _answers = new();
    /// <summary>
    /// Rows for the result page, built in the same order as `_answers`.
    /// </summary>
    private readonly List<ReviewItem> _review = new();
    private readonly List<Question>? _fixedSet;
    private readonly IReadOnlyCollection<string>? _skills;
    /// <summary>
    /// Null means untimed; the timer is only started when a limit exists.
    /// </summary>
    private readonly TimeSpan? _limit;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Serves as both the countdown's start point and the source of the recorded exam duration.
    /// </summary>
    private readonly DateTime _started = DateTime.UtcNow;
    /// <summary>
    /// Zero-based position in the fixed set; in endless mode it simply counts the questions shown.
    /// </summary>
    private int _index;
    private Question _q = null!;
    private bool _answered;
    private bool _showHint;
    private bool _lastCorrect;
    private int _level;
    private string _numeric = "";
    private string _feedback = "";
    private FrameworkElement? _figure;
    private bool _parseError;
    /// <summary>
    /// Guards Finish so it runs once, whether reached by the timer, the End command or the last
    /// question.
    /// </summary>
    private bool _finished;

    public ObservableCollection<ChoiceItem> Choices { get; } = new();
    public ObservableCollection<SequenceItem> Sequence { get; } = new();
    public ObservableCollection<MatchRow> MatchRows { get; } = new();

    // ----------------------------- ctor --------------------------------
    public QuizViewModel(ExamMode mode, string subject, IReadOnlyCollection<string>? skills = null)
    {
        Mode = mode; Subject = subject; _skills = skills;
        // For "mixed", averages the per-module levels and rounds, with a floor of 1. For example,
        // levels 2, 3 and 3 give 2.67, which becomes 3. With no modules, DefaultIfEmpty gives 1.
        _level = subject == "mixed"
            ? Math.Max(1, (int)Math.Round(Content.Modules.Select(m => Db.GetSubjectLevel(_sid, m.Subject)).DefaultIfEmpty(1).Average()))
            : Db.GetSubjectLevel(_sid, subject);

        // Challenge and Timed draw from a window one level either side of the student's level,
        // clamped to 1–5; level 5 gives 4–5. Competency and Final span every level.
        switch (mode)
        {
            case ExamMode.Challenge:
                _fixedSet = Questions.BuildSet(subject, 20, Math.Max(1, _level - 1), Math.Min(5, _level + 1));
                break;
            case ExamMode.Timed:
                _fixedSet = Questions.BuildSet(subject, 25, Math.Max(1, _level - 1), Math.Min(5, _level + 1));
                _limit = TimeSpan.FromMinutes(30);
                break;
            case ExamMode.Competency:
                _fixedSet = Questions.BuildSet(subject, 30, 1, 5); _limit = TimeSpan.FromMinutes(45);
                break;
            case ExamMode.Final:
                _fixedSet = Questions.BuildSet("mixed", 40, 1, 5); _limit = TimeSpan.FromMinutes(60);
                break;
            case ExamMode.Placement:
                _fixedSet = Questions.BuildPlacement();
                break;
        }
        // Placement keeps the engine's order so levels are met in sequence, since Shuffle returns
        // early in that case.
        if (_fixedSet is not null) Shuffle(_fixedSet, keepLevelOrder: mode == ExamMode.Placement);

        // `_q?.` in these predicates is needed because the commands exist before the first Load
        // assigns `_q`.
        SubmitCommand = new RelayCommand(Submit, () => !_answered && HasAnswer);
        // In modes without immediate feedback, Next is enabled before answering, so Advance can
        // move on with nothing recorded for that question.
        NextCommand = new RelayCommand(Advance, () => _answered || !ImmediateFeedback);
        HintCommand = new RelayCommand(() => ShowHint = true, () => HintsAllowed && !string.IsNullOrEmpty(_q?.Hint));
        EndCommand = new RelayCommand(Finish);
        // Takes a 1-based number, so a parameter of "2" selects the second choice. Non-numeric or
        // out-of-range values are ignored, and only one choice stays selected.
        SelectChoiceCommand = new RelayCommand(p =>
        {
            if (_answered || !int.TryParse(p?.ToString(), out int i)) return;
            var c = Choices.ElementAtOrDefault(i - 1);
            if (c is not null) foreach (var x in Choices) x.IsSelected = x == c;
        }, _ => IsChoice && !_answered);
        // One key both submits and continues. It does nothing while the question is unanswered and
        // has no answer yet.
        EnterCommand = new RelayCommand(() =>
        {
            if (!_answered && HasAnswer) Submit();
            else if (_answered) Advance();
        });
        MoveUpCommand = new RelayCommand(p => Move(p as SequenceItem, -1), _ => !_answered);
        MoveDownCommand = new RelayCommand(p => Move(p as SequenceItem, +1), _ => !_answered);
        OpenLessonCommand = new RelayCommand(() =>
        {
            if (Skills.TryGetValue(_q.Skill, out var sk) &&
                Content.LessonById(sk.LessonId) is { } lesson)
                MainViewModel.Current.Show(new LessonViewModel(lesson), "learn");
        }, () => _answered && Skills.ContainsKey(_q?.Skill ?? "") && !IsFormal);

        // Cleared again in Finish, or in Dispose when an exam is abandoned.
        if (IsFormal) ExamLock = true;
        if (_limit is not null)
        {
            // Each tick refreshes the countdown text, and ends the exam once the elapsed time
            // reaches the limit; Finish stops the timer.
            _timer.Tick += (_, _) =>
            {
                OnPropertyChanged(nameof(TimeText));
                if (DateTime.UtcNow - _started >= _limit) Finish();
            };
            _timer.Start();
        }
        Load(_fixedSet?[0] ?? Questions.Next(subject, _level, _recent, skills));
    }

    /// <summary>
    /// Fisher–Yates shuffle, in place: each position swaps with a random index at or below it, so
    /// every ordering is equally likely.
    /// </summary>
    private void Shuffle(List<Question> list, bool keepLevelOrder)
    {
        if (keepLevelOrder) return;
        var rnd = new Random();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    // ----------------------------- bindable state ----------------------
    public Question Q { get => _q; private set => Set(ref _q, value); }
    public FrameworkElement? Figure { get => _figure; private set => Set(ref _figure, value); }
    public bool HasFigure => Figure != null;
    /// <summary>
    /// MultipleChoice and TrueFalse share the Choices list. Any type not matched in HasAnswer or
    /// Submit is also handled through Choices.
    /// </summary>
    public bool IsChoice => Q.Type is QuestionType.MultipleChoice or QuestionType.TrueFalse;
    public bool IsNumeric => Q.Type == QuestionType.Numeric;
    public bool IsSequence => Q.Type == QuestionType.Sequence;
    public bool IsMatch => Q.Type == QuestionType.Match;
    public string UnitLabel => Q.DisplayUnit;

    /// <summary>
    /// Re-queries command state on every keystroke, so Submit becomes enabled as soon as text is
    /// typed.
    /// </summary>
    public string NumericText { get => _numeric;
        set { Set(ref _numeric, value); CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// Raises the three visibility properties that depend on `_answered`, so the buttons swap in
    /// one step.
    /// </summary>
    public bool Answered { get => _answered; private set { Set(ref _answered, value);
        OnPropertyChanged(nameof(ShowFeedback)); OnPropertyChanged(nameof(ShowNextButton)); OnPropertyChanged(nameof(ShowSubmitButton)); } }
    public bool ShowFeedback => _answered && ImmediateFeedback;
    public bool ShowSubmitButton => !_answered;
    public bool ShowNextButton => _answered;
    public string Feedback { get => _feedback; private set => Set(ref _feedback, value); }
    public bool LastCorrect { get => _lastCorrect; private set => Set(ref _lastCorrect, value); }
    public string FeedbackTitle => LastCorrect ? "✓ Correct" : "✗ Not quite";
    public bool ShowHint { get => _showHint; set => Set(ref _showHint, value); }
    public bool ShowFormula => FormulasShown && !string.IsNullOrEmpty(Q.Formula);
    public bool ShowFormulaAfter => _answered && ImmediateFeedback && !string.IsNullOrEmpty(Q.Formula);
    public int Number => _index + 1;
    public string ProgressText => Endless
        ? $"Question {Number}   ·   Score {Score}/{_answers.Count}"
        : $"Question {Number} of {_fixedSet!.Count}";
    /// <summary>
    /// Percentage of the set already passed, e.g. index 5 of 25 gives 20. Endless sessions show 0.
    /// </summary>
    public double ProgressValue => Endless ? 0 : 100.0 * _index / _fixedSet!.Count;
    public int Score => _answers.Count(a => a.ok);
    /// <summary>
    /// Both level indices are clamped to 1–5 before indexing LevelNames; endless sessions also show
    /// the student's current level.
    /// </summary>
    public string LevelText => $"Level {Q.Level} · {BBTT.Services.Competency.LevelNames[Math.Clamp(Q.Level, 1, 5)]}" +
        (Endless ? $"   ·   Your level: {BBTT.Services.Competency.LevelNames[Math.Clamp(_level, 1, 5)]}" : "");
    public string SkillText => Skills.TryGetValue(Q.Skill, out var sk) ? sk.Name : BBTT.Services.Competency.Pretty(Q.Skill);
    public string TimeText
    {
        get
        {
            if (_limit is null) return "";
            var left = _limit.Value - (DateTime.UtcNow - _started);
            // Clamped so the display never goes negative between the limit passing and the tick
            // that calls Finish.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return $"⏱ {left:mm\\:ss} remaining";
        }
    }
    public bool HasTimer => _limit is not null;

    /// <summary>
    /// A sequence always counts as answered because its items are always in some order. A match
    /// needs every row chosen.
    /// </summary>
    private bool HasAnswer => Q.Type switch
    {
        QuestionType.Numeric => !string.IsNullOrWhiteSpace(NumericText),
        QuestionType.Sequence => true,
        QuestionType.Match => MatchRows.All(r => r.Selected is not null),
        _ => Choices.Any(c => c.IsSelected)
    };

    public ICommand SubmitCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand HintCommand { get; }
    public ICommand EndCommand { get; }
    public ICommand SelectChoiceCommand { get; }
    public ICommand EnterCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand OpenLessonCommand { get; }

    /// <summary>
    /// Replaces the question and rebuilds every input collection. Each new item re-queries commands
    /// when it changes, so Submit tracks the selections.
    /// </summary>
    private void Load(Question q)
    {
        Q = q;
        Choices.Clear(); Sequence.Clear(); MatchRows.Clear();
        for (int i = 0; i < q.Choices.Count; i++)
        {
            var c = new ChoiceItem { Text = q.Choices[i], Index = i };
            c.PropertyChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
            Choices.Add(c);
        }
        var rnd = new Random();
        if (q.Type == QuestionType.Sequence)
        {
            // If the shuffle happens to match the correct order and there are at least two items,
            // the first two are swapped. This way a sequence is never shown already solved.
            var shuffled = q.SequenceCorrect.OrderBy(_ => rnd.Next()).ToList();
            if (shuffled.SequenceEqual(q.SequenceCorrect) && shuffled.Count > 1)
                (shuffled[0], shuffled[1]) = (shuffled[1], shuffled[0]);
            foreach (var s in shuffled) Sequence.Add(new SequenceItem { Text = s });
        }
        if (q.Type == QuestionType.Match)
        {
            // Options are the distinct right-hand values in random order, shared by every row. The
            // rows themselves are shuffled separately.
            var opts = q.Pairs.Select(p => p.Right).Distinct().OrderBy(_ => rnd.Next()).ToList();
            foreach (var (left, right) in q.Pairs.OrderBy(_ => rnd.Next()))
            {
                var r = new MatchRow { Left = left, Correct = right, Options = opts };
                r.PropertyChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
                MatchRows.Add(r);
            }
        }
        Figure = q.Figure == null ? null : FigureRenderer.Render(q.Figure);
        // Setting Answered to false also re-shows Submit and hides feedback and Next.
        NumericText = ""; Feedback = ""; ShowHint = false; Answered = false;
        // These computed properties all depend on Q, so they are raised explicitly after the swap.
        foreach (var p in new[] { nameof(IsChoice), nameof(IsNumeric), nameof(IsSequence), nameof(IsMatch),
                     nameof(UnitLabel), nameof(HasFigure), nameof(ProgressText), nameof(ProgressValue),
                     nameof(Number), nameof(LevelText), nameof(SkillText), nameof(ShowFormula), nameof(ShowFormulaAfter) })
            OnPropertyChanged(p);
    }

    private void Move(SequenceItem? item, int delta)
    {
        if (item is null) return;
        // Moves past either end are ignored; for example, moving the top item up leaves the list
        // unchanged.
        int i = Sequence.IndexOf(item), j = i + delta;
        if (j < 0 || j >= Sequence.Count) return;
        Sequence.Move(i, j);
    }

    private void Submit()
    {
        if (_answered) return;
        bool ok; string yourText, correctText;
        switch (Q.Type)
        {
            case QuestionType.Numeric:
            {
                bool parsed = Eng.TryParse(NumericText, Q.BaseUnit, Q.DisplayUnit, out double v);
                ok = parsed && Eng.Matches(v, Q.NumericAnswer, Q.Tolerance);
                // Appends the display unit only when the text parsed and contains no letters. So
                // "5" becomes "5" plus the unit, while "5 mA" stays as typed.
                yourText = NumericText + (parsed && !NumericText.Any(char.IsLetter) && Q.DisplayUnit.Length > 0 ? " " + Q.DisplayUnit : "");
                correctText = string.IsNullOrEmpty(Q.BaseUnit) ? Eng.Sig(Q.NumericAnswer) : Eng.Format(Q.NumericAnswer, Q.BaseUnit);
                // In feedback modes an unreadable number returns before anything is recorded, so
                // the student can correct it and submit again. In other modes it is graded as
                // wrong.
                if (!parsed && ImmediateFeedback)
                {
                    Feedback = "I couldn't read that answer. Enter a number, optionally with a prefix and unit — for example 4.7k, 5 mA or 0.005.";
                    LastCorrect = false; OnPropertyChanged(nameof(FeedbackTitle)); ShowParseError = true;
                    return;
                }
                break;
            }
            case QuestionType.Sequence:
                ok = Sequence.Select(s => s.Text).SequenceEqual(Q.SequenceCorrect);
                yourText = string.Join(" → ", Sequence.Select(s => s.Text));
                correctText = string.Join(" → ", Q.SequenceCorrect);
                break;
            case QuestionType.Match:
                ok = MatchRows.All(m => m.Selected == m.Correct);
                // Every row gets a marker, with wrong rows also showing their correct value.
                foreach (var m in MatchRows) m.Marker = m.Selected == m.Correct ? "✓" : $"✗  → {m.Correct}";
                yourText = string.Join("; ", MatchRows.Select(m => $"{m.Left} = {m.Selected}"));
                correctText = string.Join("; ", Q.Pairs.Select(p => $"{p.Left} = {p.Right}"));
                break;
            default:
            {
                var sel = Choices.FirstOrDefault(c => c.IsSelected);
                // No selection counts as wrong. ElementAtOrDefault gives an empty correct text
                // when CorrectIndex is out of range.
                ok = sel != null && sel.Index == Q.CorrectIndex;
                yourText = sel?.Text ?? "(none)";
                correctText = Q.Choices.ElementAtOrDefault(Q.CorrectIndex) ?? "";
                if (ImmediateFeedback)
                    foreach (var c in Choices)
                        c.Marker = c.Index == Q.CorrectIndex ? "✓ Correct answer" : (c.IsSelected ? "✗ Your answer" : "");
                break;
            }
        }
        ShowParseError = false;
        // The answer, the review row, the attempt record and the recent-question history are all
        // updated before any level change is computed.
        _answers.Add((Q, ok));
        _review.Add(new ReviewItem { Number = Number, Prompt = Q.Prompt, YourAnswer = yourText, CorrectAnswer = correctText, Explanation = Q.Explanation, Correct = ok });
        Db.RecordAttempt(_sid, new AttemptRecord { QuestionKey = Q.Key, Subject = Q.Subject, Skill = Q.Skill, Level = Q.Level, Correct = ok, Mode = Mode.ToString() });
        Remember(_recent, Q, 25);

        // Only endless sessions adapt. Core.Competency.UpdateLevel's result is used directly when
        // the question's subject is the session subject; "mixed" re-averages all modules the same
        // way as the constructor.
        if (Endless)
        {
            int before = _level;
            int now = Core.Competency.UpdateLevel(_sid, Q.Subject);
            _level = Subject == "mixed"
                ? Math.Max(1, (int)Math.Round(Content.Modules.Select(m => Db.GetSubjectLevel(_sid, m.Subject)).DefaultIfEmpty(1).Average()))
                : (Q.Subject == Subject ? now : Db.GetSubjectLevel(_sid, Subject));
            string change = _level > before ? $"\n\n▲ Level up! You are now working at the {BBTT.Services.Competency.LevelNames[_level]} level."
                          : _level < before ? $"\n\n▼ Difficulty eased to {BBTT.Services.Competency.LevelNames[_level]} level so you can rebuild confidence." : "";
            LastCorrect = ok;
            // Wrong answers get the correct answer first, then the explanation, then any
            // level-change notice.
            Feedback = (ok ? "" : $"Correct answer: {correctText}\n\n") + Q.Explanation + change;
        }
        else { LastCorrect = ok; Feedback = ""; }
        OnPropertyChanged(nameof(FeedbackTitle));
        OnPropertyChanged(nameof(ProgressText));
        Answered = true;
        OnPropertyChanged(nameof(ShowFormulaAfter));
        // Silent modes move on immediately, so the student never sees the graded state.
        if (!ImmediateFeedback) Advance();
    }

    public bool ShowParseError { get => _parseError; private set => Set(ref _parseError, value); }

    private void Advance()
    {
        _index++;
        if (_fixedSet is not null)
        {
            // Passing the last question of a fixed set ends the session instead of loading.
            if (_index >= _fixedSet.Count) { Finish(); return; }
            Load(_fixedSet[_index]);
        }
        else
        {
            Load(Questions.Next(Subject, _level, _recent, _skills));
        }
    }

    private void Finish()
    {
        if (_finished) return;
        _finished = true;
        _timer.Stop(); ExamLock = false;
        // Fixed sets score against their full length even if ended early. For example, 16 right
        // after 18 of 25 answered gives 64%, which fails.
        int total = Endless ? _answers.Count : _fixedSet!.Count;
        int score = Score;
        double pct = total == 0 ? 0 : 100.0 * score / total;
        bool passed = pct >= 80;
        string? certificate = null;
        string placementMsg = "";

        if (Mode == ExamMode.Placement)
        {
            // Highest level at which the student answered at least two thirds correctly.
            int placed = 1;
            for (int lvl = 1; lvl <= 5; lvl++)
            {
                var atLevel = _answers.Where(a => a.q.Level == lvl).ToList();
                if (atLevel.Count == 0) continue;
                if (atLevel.Count(a => a.ok) >= Math.Ceiling(atLevel.Count * 2 / 3.0)) placed = lvl; else break;
            }
            // Every module starts at the placed level, and "troubleshooting" starts one level
            // lower, but not below 1.
            foreach (var m in Content.Modules) Db.SetSubjectLevel(_sid, m.Subject, placed);
            Db.SetSubjectLevel(_sid, "troubleshooting", Math.Max(1, placed - 1));
            placementMsg = $"Placement result: {BBTT.Services.Competency.LevelNames[placed]} (level {placed}). " +
                           "Practice questions in every subject will start at this level and adapt as you go.";
            // Placement always reports as passed, whatever the percentage.
            passed = true;
        }

        // A certificate needs at least 80% in a Competency or Final exam, and is stored with the
        // rounded percentage.
        if (Mode == ExamMode.Competency && passed)
        {
            certificate = $"{Content.SubjectTitle(Subject)} Competency";
            Db.AddCertificate(_sid, certificate, Subject, (int)Math.Round(pct));
        }
        if (Mode == ExamMode.Final && passed)
        {
            certificate = "Electronics Fundamentals – Final Examination";
            Db.AddCertificate(_sid, certificate, "mixed", (int)Math.Round(pct));
        }

        // Skipped when the total is zero, e.g. an endless session ended before any answer. Passed
        // is only set for formal modes.
        if (total > 0)
            Db.RecordExam(_sid, new ExamRecord
            {
                Mode = ModeName, Subject = Content.SubjectTitle(Subject), Score = score, Total = total,
                DurationSeconds = (int)(DateTime.UtcNow - _started).TotalSeconds,
                Passed = (IsFormal || Mode == ExamMode.Challenge) && passed
            });

        // Passes this instance and the review rows to the result page, which replaces the quiz.
        MainViewModel.Current.Show(new QuizResultViewModel(this, score, total, passed, certificate, placementMsg, _review), "test");
    }

    public void Dispose()
    {
        // Stopping here also covers a session closed before Finish, where the tick handler would
        // otherwise keep firing.
        _timer.Stop();
        if (!_finished && IsFormal) ExamLock = false; // make sure a cancelled exam never locks the app
    }
}
