/*
 * Shows the training modules with each lesson's completion and bookmark state, lets the user
 * filter them by text, and opens lessons or practice quizzes. The constructor reads completed
 * lessons and bookmarks once and wraps every module and lesson in ModuleItem and LessonItem, so
 * their states are a snapshot. AllModules keeps the full list in content order, while Modules is
 * the visible subset that the Filter setter rebuilds from it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Models;
using static BBTT.Services.Core;
using Student = BBTT.Services.Core.Student;

namespace BBTT.ViewModels;

public sealed class LessonItem
{
    public required Lesson Lesson { get; init; }
    public bool Done { get; init; }
    public bool Bookmarked { get; init; }
    public string Title => Lesson.Title;
    public string Status => Done ? "✓" : "";
    public string LevelText => $"Level {Lesson.Level}" + (Lesson.Demo != null ? "  ·  Interactive" : "");
    public string Summary => Lesson.Summary;
}

/// <summary>
/// Module progress is derived from its LessonItem list, e.g. 3 of 4 done gives Progress 75 and "3
/// of 4 lessons".
/// </summary>
public sealed class ModuleItem
{
    public required TrainingModule Module { get; init; }
    public required List<LessonItem> Lessons { get; init; }
    public string Number => Module.Number.ToString();
    public string Title => Module.Title;
    public string Summary => Module.Summary;
    public string Track => Module.Track;
    public bool Required => Module.Required;
    public int Done => Lessons.Count(l => l.Done);
    /// <summary>
    /// A module with no lessons reports 0 instead of dividing by zero.
    /// </summary>
    public double Progress => Lessons.Count == 0 ? 0 : 100.0 * Done / Lessons.Count;
    public string ProgressText => $"{Done} of {Lessons.Count} lessons";
    public string Topics => string.Join(" · ", Module.Topics);
}

public sealed class LearningCenterViewModel : ObservableObject, IPage
{
    public string Title => "Learning Center";

    private ModuleItem? _selected;
    private string _filter = "";

    public LearningCenterViewModel(string? selectModuleId = null)
    {
        long sid = Student.Id;
        var done = Db.GetCompletedLessons(sid);
        // Turned into a set so each lesson's bookmark lookup is a hash check.
        var marks = Db.GetBookmarks(sid).ToHashSet();
        AllModules = Content.Modules.Select(m => new ModuleItem
        {
            Module = m,
            Lessons = m.Lessons.Select(l => new LessonItem { Lesson = l, Done = done.Contains(l.Id), Bookmarked = marks.Contains(l.Id) }).ToList()
        }).ToList();
        Modules = new ObservableCollection<ModuleItem>(AllModules);
        // Picks the requested module if the id matches, otherwise the first module below 100%
        // (which includes an empty module, at 0), otherwise the first module; with no modules
        // Selected stays null.
        Selected = AllModules.FirstOrDefault(m => m.Module.Id == selectModuleId)
                   ?? AllModules.FirstOrDefault(m => m.Progress < 100) ?? AllModules.FirstOrDefault();

        // The parameter is ignored unless it is a LessonItem.
        OpenLessonCommand = new RelayCommand(p => { if (p is LessonItem l) MainViewModel.Current.Show(new LessonViewModel(l.Lesson), "learn", true); });
        PracticeCommand = new RelayCommand(() => { if (Selected != null) MainViewModel.Current.Show(new QuizViewModel(ExamMode.Practice, Selected.Module.Subject), "test", true); });
        ContinueCommand = new RelayCommand(() => {
            // Resumes at the first unfinished lesson; if all are done it reopens the first, and if
            // the module has none nothing happens.
            var next = Selected?.Lessons.FirstOrDefault(l => !l.Done) ?? Selected?.Lessons.FirstOrDefault();
            if (next != null) MainViewModel.Current.Show(new LessonViewModel(next.Lesson), "learn", true);
        });
    }

    public List<ModuleItem> AllModules { get; }
    public ObservableCollection<ModuleItem> Modules { get; }
    public ModuleItem? Selected { get => _selected; set => Set(ref _selected, value); }
    public string Filter
    {
        get => _filter;
        set
        {
            // Set returns false when the text is unchanged, so the list is not rebuilt needlessly.
            if (!Set(ref _filter, value)) return;
            Modules.Clear();
            // Blank or whitespace text shows all modules; otherwise a module stays if its title,
            // joined topics or any lesson title contains the text, ignoring case. Selected is left
            // as it is.
            foreach (var m in AllModules.Where(m =>
                string.IsNullOrWhiteSpace(value) || m.Title.Contains(value, StringComparison.OrdinalIgnoreCase)
                || m.Topics.Contains(value, StringComparison.OrdinalIgnoreCase)
                || m.Lessons.Any(l => l.Title.Contains(value, StringComparison.OrdinalIgnoreCase))))
                Modules.Add(m);
        }
    }

    public ICommand OpenLessonCommand { get; }
    public ICommand PracticeCommand { get; }
    public ICommand ContinueCommand { get; }
}
