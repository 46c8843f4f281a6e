/*
 * View models for the training app's pages: lesson reader, demo lab, search results, test centre
 * and the main shell, plus small item types for quiz and review lists. MainViewModel sets a static
 * Current in its constructor, and every other page navigates by calling Current.Show with a new
 * page and a nav key, so the shell must exist before any of those commands run. Show disposes the
 * outgoing page when it is IDisposable. Progress, notes and bookmarks are read and written through
 * Core.Db using the current student's id. Core.ExamLock disables navigation and closes or blocks
 * the toolbox window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BBTT.Controls;
using BBTT.Infrastructure;
using BBTT.Models;
using BBTT.Services;
using BBTT.Views;

namespace BBTT.ViewModels;

/// <summary>
/// Lesson page built once per lesson: the body is rendered to a FlowDocument, any demo is appended
/// to it, stored state is loaded, and neighbours are found from the module's lesson list.
/// </summary>
public sealed class LessonViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Captured once at construction, so this page keeps writing under the student id it was built
    /// with.
    /// </summary>
    private readonly long _sid = Core.Student.Id;
    public string Title => Module.Title;
    public Lesson Lesson { get; }
    public TrainingModule Module { get; }
    public System.Windows.Documents.FlowDocument Document { get; }
    public FrameworkElement? Demo { get; }
    public bool HasDemo => Demo != null;
    public Lesson? Prev { get; }
    public Lesson? Next { get; }
    public string Position { get; }
    public string Breadcrumb => Module.Display + "  ›  " + Position;
    /// <summary>
    /// Clamping keeps the LevelNames index in range; a lesson at level 7 shows "Level 7" with the
    /// name stored at index 5.
    /// </summary>
    public string LevelText => $"Level {Lesson.Level} – {Competency.LevelNames[Math.Clamp(Lesson.Level, 1, 5)]}";

    private bool _bookmarked;
    public bool IsBookmarked
    {
        get => _bookmarked;
        // The database is written only when Set reports a change, so assigning the same value does
        // not repeat the write.
        set { if (Set(ref _bookmarked, value)) Core.Db.SetBookmark(_sid, Lesson.Id, value); }
    }
    private bool _complete;
    public bool IsComplete
    {
        get => _complete;
        private set => Set(ref _complete, value);
    }
    private string _note;
    public string Note
    {
        get => _note;
        // Each accepted edit is saved at once; SaveNoteCommand saves the current text again on
        // request.
        set { if (Set(ref _note, value)) Core.Db.SaveNote(_sid, Lesson.Id, value); }
    }

    public ICommand CompleteCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PrevCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand PracticeCommand { get; }
    public ICommand SaveNoteCommand { get; }

    public LessonViewModel(Lesson lesson)
    {
        Lesson = lesson;
        Module = Core.Content.ModuleById(lesson.ModuleId)!;
        Document = MarkdownRenderer.Render(lesson.Body, 15);
        Demo = DemoFactory.Create(lesson.Demo);
        if (Demo != null)
        {
            var header = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Interactive demonstration"))
            {
                FontSize = 20, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 18, 0, 8)
            };
            // A resource reference rather than a fixed brush, so the heading follows later changes
            // to AccentBrush.
            header.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "AccentBrush");
            Document.Blocks.Add(header);
            // The demo control lives inside the document after its heading, so it scrolls with the
            // lesson text.
            Document.Blocks.Add(new System.Windows.Documents.BlockUIContainer(Demo));
        }
        // Backing fields are set directly so loading state does not run the setters, which would
        // write the same values back to the database.
        _bookmarked = Core.Db.IsBookmarked(_sid, lesson.Id);
        _complete = Core.Db.GetCompletedLessons(_sid).Contains(lesson.Id);
        _note = Core.Db.GetNote(_sid, lesson.Id);
        // Example: index 2 in a five-lesson module gives Prev at 1, Next at 3 and "Lesson 3 of 5".
        // A lesson not in the list gives index -1, no Prev, the first lesson as Next when there
        // are at least two, and "Lesson 0 of N".
        int index = Module.Lessons.IndexOf(lesson);
        Prev = index > 0 ? Module.Lessons[index - 1] : null;
        Next = index < Module.Lessons.Count - 1 ? Module.Lessons[index + 1] : null;
        Position = $"Lesson {index + 1} of {Module.Lessons.Count}";

        // Completing the last lesson returns to this module's learning centre; otherwise it moves
        // straight on to the next lesson.
        CompleteCommand = new RelayCommand(() =>
        {
            Core.Db.MarkLessonComplete(_sid, Lesson.Id);
            IsComplete = true;
            if (Next != null) MainViewModel.Current.Show(new LessonViewModel(Next), "learn");
            else MainViewModel.Current.Show(new LearningCenterViewModel(Module.Id), "learn");
        });
        // The canExecute checks disable Next and Previous at the ends of the module.
        NextCommand = new RelayCommand(() => { if (Next != null) MainViewModel.Current.Show(new LessonViewModel(Next), "learn"); }, () => Next != null);
        PrevCommand = new RelayCommand(() => { if (Prev != null) MainViewModel.Current.Show(new LessonViewModel(Prev), "learn"); }, () => Prev != null);
        BackCommand = new RelayCommand(() => MainViewModel.Current.Show(new LearningCenterViewModel(Module.Id), "learn"));
        // Practice mode uses the lesson module's subject.
        PracticeCommand = new RelayCommand(() => MainViewModel.Current.Show(new QuizViewModel(ExamMode.Practice, Module.Subject), "test"));
        SaveNoteCommand = new RelayCommand(() => Core.Db.SaveNote(_sid, Lesson.Id, Note));
    }
}

/// <summary>
/// Selecting a demo builds a fresh control from DemoFactory each time; the constructor selects the
/// first entry, so DemoFactory.All must not be empty or indexing it throws.
/// </summary>
public sealed class LabViewModel : ObservableObject, IPage
{
    public string Title => "Virtual Electronics Lab";
    public DemoInfo[] Demos => DemoFactory.All;
    private DemoInfo? _selected;
    public DemoInfo? Selected
    {
        get => _selected;
        // A null selection passes a null key to DemoFactory.Create.
        set { if (Set(ref _selected, value)) Demo = DemoFactory.Create(value?.Key); }
    }
    private FrameworkElement? _demo;
    public FrameworkElement? Demo
    {
        get => _demo;
        private set => Set(ref _demo, value);
    }
    public LabViewModel()
    {
        Selected = Demos[0];
    }
}

/// <summary>
/// Open is a closure that performs the navigation for its result.
/// </summary>
public sealed class SearchResult
{
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Snippet { get; init; } = "";
    public required Action Open { get; init; }
}

public sealed class SearchViewModel : ObservableObject, IPage
{
    public string Title => "Search";
    public List<SearchResult> Results { get; } = new();
    public string Query { get; }
    public string Summary => Results.Count == 0 ? $"No results for “{Query}”." : $"{Results.Count} results for “{Query}”";
    /// <summary>
    /// Parameters that are not SearchResult objects are ignored.
    /// </summary>
    public ICommand OpenCommand { get; } = new RelayCommand(p => (p as SearchResult)?.Open.Invoke());

    /// <summary>
    /// Lessons, reference entries and troubleshooting cases are scanned in that order; only items
    /// with a positive Score are kept.
    /// </summary>
    public SearchViewModel(string query)
    {
        // An empty query matches everything (Contains and IndexOf both succeed), so SearchCommand
        // refuses blank text before getting here.
        Query = query.Trim();
        foreach (var l in Core.Content.AllLessons)
            if (Score(l.Title, l.Body, out var snip) > 0)
                Results.Add(new SearchResult
                {
                    Kind = "Lesson · " + Core.Content.ModuleById(l.ModuleId)?.Title, Title = l.Title, Snippet = snip,
                    Open = () => MainViewModel.Current.Show(new LessonViewModel(l), "learn")
                });
        foreach (var r in Core.Content.Reference)
            if (Score(r.Title, r.Body, out var snip) > 0)
                Results.Add(new SearchResult
                {
                    Kind = "Reference · " + r.Category, Title = r.Title, Snippet = snip,
                    Open = () => { var tool = new ToolboxViewModel { Tab = 1 }; tool.SelectedEntry = r; MainViewModel.Current.Show(tool, "toolbox"); }
                });
        foreach (var c in Core.Content.Cases)
            if (Score(c.Title, c.Complaint, out var snip) > 0)
                Results.Add(new SearchResult
                {
                    Kind = "Troubleshooting case", Title = c.Title, Snippet = snip,
                    Open = () => MainViewModel.Current.Show(new TroubleshootingViewModel(), "trouble")
                });
        // Results whose title contains the query sort ahead of the rest; List.Sort is not stable,
        // so order inside each group may change.
        Results.Sort((a, b) => (b.Title.Contains(Query, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .CompareTo(a.Title.Contains(Query, StringComparison.OrdinalIgnoreCase) ? 1 : 0));
    }

    /// <summary>
    /// Title match scores 10 and body match 1, so title only gives 10, body only 1, both 11. The
    /// snippet is a window starting 60 characters before the body match, up to 180 long. Example: a
    /// match at 100 in a 500-character body gives start 40, length 180 and a leading ellipsis; a
    /// match at 20 starts at 0 with no leading ellipsis. A trailing ellipsis is always added.
    /// </summary>
    private int Score(string title, string body, out string snippet)
    {
        snippet = "";
        int score = 0;
        if (title.Contains(Query, StringComparison.OrdinalIgnoreCase)) score += 10;
        int at = body.IndexOf(Query, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            score += 1;
            int start = Math.Max(0, at - 60), len = Math.Min(body.Length - start, 180);
            snippet = (start > 0 ? "…" : "") + body.Substring(start, len).Replace("\n", " ").Replace("**", "").Replace("#", "") + "…";
        }
        else if (score > 0)
            snippet = body.Length > 160 ? body[..160].Replace("\n", " ").Replace("#", "") + "…" : body;
        return score;
    }
}

/// <summary>
/// Application shell holding the current page, the active nav key, search text and toolbox window.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    public static MainViewModel Current { get; private set; } = null!;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
    private object _page = null!;
    private ToolboxWindow? _toolbox;

    public MainViewModel()
    {
        Current = this;
        GoCommand = new RelayCommand(p => Go(p as string ?? "home"));
        SearchCommand = new RelayCommand(() => { if (!string.IsNullOrWhiteSpace(SearchText)) Show(new SearchViewModel(SearchText), "", false); });
        OpenToolboxCommand = new RelayCommand(OpenToolbox, () => !Core.ExamLock);
        // Raising NavEnabled and requerying commands re-evaluates OpenToolboxCommand's lock check
        // when the lock changes.
        Core.ExamLockChanged += () => { OnPropertyChanged(nameof(NavEnabled)); CommandManager.InvalidateRequerySuggested(); };
        // Every 30-second tick credits 30 seconds only while the main window is active, so
        // training time is counted in 30-second steps and inactive ticks add nothing.
        _clock.Tick += (_, _) => { if (Application.Current.MainWindow?.IsActive ?? false) Core.Db.AddTrainingSeconds(Core.Student.Id, 30); };
        _clock.Start();
        Go("home");
    }

    /// <summary>
    /// PageTitle depends on CurrentPage, so its change is raised here too.
    /// </summary>
    public object CurrentPage { get => _page; private set { Set(ref _page, value); OnPropertyChanged(nameof(PageTitle)); } }
    public string PageTitle => (CurrentPage as IPage)?.Title ?? "";
    public string StudentName => Core.Student.Name;
    public bool NavEnabled => !Core.ExamLock;

    private string _searchText = "";
    public string SearchText { get => _searchText; set => Set(ref _searchText, value); }

    private string _activeNav = "home";
    /// <summary>
    /// Writing ActiveNav navigates rather than storing; Show sets the backing field. Equal or empty
    /// values are ignored, so a binding echoing the current key does not reload the page.
    /// </summary>
    public string ActiveNav { get => _activeNav; set { if (value != _activeNav && !string.IsNullOrEmpty(value)) Go(value); } }

    public ICommand GoCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand OpenToolboxCommand { get; }

    /// <summary>
    /// Unknown keys, "home" and "" all open HomeViewModel, and "" is recorded as "home".
    /// </summary>
    public void Go(string key)
    {
        object page = key switch
        {
            "learn" => new LearningCenterViewModel(null),
            "test" => new TestCenterViewModel(),
            "lab" => new LabViewModel(),
            "trouble" => new TroubleshootingViewModel(),
            "toolbox" => new ToolboxViewModel(),
            "training" => new MyTrainingViewModel(),
            "settings" => new SettingsViewModel(),
            _ => new HomeViewModel()
        };
        Show(page, key == "" ? "home" : key);
    }

    /// <summary>
    /// With updateNav false and an empty nav key the highlighted nav item is left as it was, as
    /// search does.
    /// </summary>
    public void Show(object page, string nav, bool updateNav = true)
    {
        (CurrentPage as IDisposable)?.Dispose();
        CurrentPage = page;
        if (updateNav || nav != "")
        {
            _activeNav = nav;
            OnPropertyChanged(nameof(ActiveNav));
        }
    }

    public void RefreshStudent() => OnPropertyChanged(nameof(StudentName));

    /// <summary>
    /// A closed window is no longer loaded, so a new one is created; an open one is brought forward
    /// instead.
    /// </summary>
    private void OpenToolbox()
    {
        if (_toolbox == null || !_toolbox.IsLoaded)
        {
            _toolbox = new ToolboxWindow { Owner = Application.Current.MainWindow };
            // The window closes when the lock engages; closing removes its handler.
            Action onLock = () => { if (Core.ExamLock) _toolbox?.Close(); };
            Core.ExamLockChanged += onLock;
            _toolbox.Closed += (_, _) => Core.ExamLockChanged -= onLock;
            _toolbox.Show();
        }
        else _toolbox.Activate();
    }
}

public sealed record ModeInfo(ExamMode Mode, string Name, string Description, string Icon);

/// <summary>
/// ToString returns Name so controls showing the record as text display the subject name.
/// </summary>
public sealed record SubjectOption(string Key, string Name)
{
    public override string ToString() => Name;
}

public sealed class TestCenterViewModel : ObservableObject, IPage
{
    public string Title => "Test Your Skills";
    public ModeInfo[] Modes => AllModes;
    public static readonly ModeInfo[] AllModes =
    {
        new(ExamMode.Practice, "Practice", "Unlimited adaptive questions with immediate explanations. Difficulty rises as you show competency.", "\uE8F1"),
        new(ExamMode.Study, "Study mode", "Like practice, plus hints, formulas and the toolbox while you work.", "\uE82D"),
        new(ExamMode.Challenge, "Challenge", "20 randomized questions at your level. No hints; results at the end.", "\uE945"),
        new(ExamMode.Timed, "Timed examination", "25 questions in 30 minutes. Toolbox and hints are disabled.", "\uE916"),
        new(ExamMode.Competency, "Competency examination", "30 questions spanning all five levels of one subject. 80% earns a competency certificate.", "\uE8D7"),
        new(ExamMode.Final, "Final examination", "40 questions across every subject, 60 minutes. 80% earns the Electronics Fundamentals certificate.", "\uE7C1"),
        new(ExamMode.Placement, "Placement examination", "20 practical questions, from the basics up to working-technician level, that set your starting level in every subject.", "\uE8B7"),
    };

    public List<SubjectOption> Subjects { get; }
    private SubjectOption? _subject;
    public SubjectOption? Subject { get => _subject; set => Set(ref _subject, value); }
    public List<Competency.WeakSkill> Weak { get; }
    public string Stats { get; }
    public bool HasWeak => Weak.Count > 0;
    public string WeakText => string.Join(", ", Weak.Select(w => $"{w.Name} ({w.Accuracy:0}%)"));
    public ICommand StartCommand { get; }
    public ICommand TargetedCommand { get; }

    public TestCenterViewModel()
    {
        Subjects = new List<SubjectOption> { new("mixed", "All subjects (mixed)") };
        // Only modules with authored questions or a question generator are offered, between
        // "mixed" first and "troubleshooting" last.
        Subjects.AddRange(Core.Content.Modules.Where(m => m.Questions.Count > 0 || Core.Questions.GeneratorSubjects.Contains(m.Subject))
                                              .Select(m => new SubjectOption(m.Subject, m.Display)));
        Subjects.Add(new SubjectOption("troubleshooting", "Troubleshooting & fault isolation"));
        _subject = Subjects[0];
        // The first five entries returned by WeakSkills.
        Weak = Core.Competency.WeakSkills(Core.Student.Id).Take(5).ToList();
        StartCommand = new RelayCommand(p =>
        {
            if (p is not ExamMode mode) return;
            // Final and Placement always run mixed, whatever subject is selected.
            string subject = mode is ExamMode.Final or ExamMode.Placement ? "mixed" : Subject!.Key;
            // A competency exam needs one subject; "mixed" is refused with a message, while
            // "troubleshooting" is accepted.
            if (mode == ExamMode.Competency && subject == "mixed")
            {
                MessageBox.Show("Choose a specific subject for a competency examination.", "Competency examination", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MainViewModel.Current.Show(new QuizViewModel(mode, subject), "test");
        });
        TargetedCommand = new RelayCommand(() =>
        {
            if (Weak.Count == 0) return;
            // The targeted quiz covers the skills of the listed weak areas.
            MainViewModel.Current.Show(new QuizViewModel(ExamMode.Targeted, "mixed", Weak.Select(w => w.Skill).ToList()), "test");
        });
        Stats = $"{Core.Questions.FixedQuestionCount} authored questions · {Core.Questions.GeneratorCount} randomized problem generators";
    }
}

public sealed class ChoiceItem : ObservableObject
{
    public required string Text { get; init; }
    public int Index { get; init; }
    /// <summary>
    /// One-based label: Index 0 shows "1.".
    /// </summary>
    public string Shortcut => $"{Index + 1}.";
    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    private string _marker = "";
    public string Marker { get => _marker; set => Set(ref _marker, value); }
}

public sealed class SequenceItem
{
    public required string Text { get; init; }
}

/// <summary>
/// One row of a matching question; Selected and Marker raise change notifications so the view
/// updates as they are set.
/// </summary>
public sealed class MatchRow : ObservableObject
{
    public required string Left { get; init; }
    public required string Correct { get; init; }
    public required List<string> Options { get; init; }
    private string? _selected;
    public string? Selected { get => _selected; set => Set(ref _selected, value); }
    private string _marker = "";
    public string Marker { get => _marker; set => Set(ref _marker, value); }
}

public sealed class ReviewItem
{
    public int Number { get; init; }
    public string Prompt { get; init; } = "";
    public string YourAnswer { get; init; } = "";
    public string CorrectAnswer { get; init; } = "";
    public string Explanation { get; init; } = "";
    public bool Correct { get; init; }
    /// <summary>
    /// Derived from Correct for display.
    /// </summary>
    public string Mark => Correct ? "✓ Correct" : "✗ Incorrect";
}
