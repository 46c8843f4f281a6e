/*
 * Builds the home dashboard once, in the constructor, from the current student's records:
 * greeting, overall competency, module and lesson counts, training time, a recommended lesson with
 * its reason, and flags for the safety module and new students. Every displayed value is a
 * get-only snapshot with no change notification, so the page shows fresh numbers only when a new
 * instance is created. Its commands hand navigation to MainViewModel.Current, which must already
 * be set.
 */
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Models;
using static BBTT.Services.Core;
using Student = BBTT.Services.Core.Student;

namespace BBTT.ViewModels;

/// <summary>The dashboard: progress stats and a recommended next lesson.</summary>
public sealed class HomeViewModel : ObservableObject, IPage
{
    public string Title => "Home";

    public HomeViewModel()
    {
        long sid = Student.Id;
        var done = Db.GetCompletedLessons(sid);

        // Takes the text before the first space as the first name.
        var first = Student.Name.Split(' ')[0];
        Greeting = "Welcome back, " + first;
        // "Welcome" without "back" only when there is neither a recorded attempt nor a completed
        // lesson; limit 1 is enough because only emptiness is tested.
        if (Db.GetAttempts(sid, limit: 1).Count == 0 && done.Count == 0) Greeting = "Welcome, " + first;

        Overall = Competency.Overall(sid);

        // A module counts as finished only if it has at least one lesson and all are completed, so
        // an empty module never counts but still adds to the total.
        int modulesDone = Content.Modules.Count(m => m.Lessons.Count > 0 && m.Lessons.All(l => done.Contains(l.Id)));
        ModulesText = $"{modulesDone} / {Content.Modules.Count}";
        // Only completed ids that still resolve to a lesson are counted.
        LessonsText = $"{done.Count(id => Content.LessonById(id) != null)} / {Content.AllLessons.Count()}";
        long seconds = Db.GetTrainingSeconds(sid);
        // Under an hour shows whole minutes by integer division (1800 s gives "30 min", 59 s gives
        // "0 min"); from an hour on it shows one decimal, e.g. 5400 s gives "1.5 h".
        TrainingTime = seconds < 3600 ? $"{seconds / 60} min" : $"{seconds / 3600.0:0.#} h";

        Recommended = Competency.RecommendedLesson(sid);
        RecommendedModule = Recommended != null ? Content.ModuleById(Recommended.ModuleId)?.Display ?? "" : "";

        // The reason cites only the first weak skill returned; with none it falls back to the
        // sequence wording.
        var weak = Competency.WeakSkills(sid).FirstOrDefault();
        RecommendReason = weak != null
            ? $"Suggested because your recent accuracy on {weak.Name.ToLower()} is {weak.Accuracy:0}%."
            : "Next lesson in the training sequence.";

        SafetyDone = Competency.SafetyModuleComplete(sid);
        IsNewStudent = done.Count == 0 && Db.GetExams(sid).Count == 0;

        GoCommand = MainViewModel.Current.GoCommand;
        OpenRecommendedCommand = new RelayCommand(() => { if (Recommended != null) MainViewModel.Current.Show(new LessonViewModel(Recommended), "learn", true); });
        PlacementCommand = new RelayCommand(() => MainViewModel.Current.Show(new QuizViewModel(ExamMode.Placement, "mixed"), "test", true));
    }
    public string Greeting { get; }
    public double Overall { get; }
    public string OverallText => $"{Overall:0}%";
    public string ModulesText { get; }
    public string LessonsText { get; }
    public string TrainingTime { get; }
    public Lesson? Recommended { get; }
    public string RecommendedTitle => Recommended?.Title ?? "All lessons complete — keep practicing!";
    public string RecommendedModule { get; }
    public string RecommendReason { get; }
    public bool SafetyDone { get; }
    public bool IsNewStudent { get; }

    public ICommand GoCommand { get; }
    public ICommand OpenRecommendedCommand { get; }
    public ICommand PlacementCommand { get; }
}
