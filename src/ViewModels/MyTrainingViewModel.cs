/*
 * Builds a read-only training dashboard for the current student. The constructor queries Db and
 * the Competency service once, derives every summary string and list, and stores them in get-only
 * properties, so nothing refreshes while the page lives. Paired Has flags let the view hide empty
 * sections. Three commands route selections back to MainViewModel: opening a lesson, starting
 * targeted practice on a weak skill, or printing a certificate through CertificatePrinter.
 */
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Models;
using BBTT.Services;
using static BBTT.Services.Core;
using Student = BBTT.Services.Core.Student;

namespace BBTT.ViewModels;

/// <summary>
/// Wraps a Lesson for the bookmark and note lists; Module is looked up on each read and is empty
/// when the module id is not found.
/// </summary>
public sealed class NamedLesson
{
    public required Lesson Lesson { get; init; }
    public string Title => Lesson.Title;
    public string Module => Content.ModuleById(Lesson.ModuleId)?.Display ?? "";
    public string Extra { get; init; } = "";
}

public sealed class MyTrainingViewModel : ObservableObject, IPage
{
    public string Title => "My Training";
    /// <summary>
    /// The student id is captured once at construction and used for every query below.
    /// </summary>
    private readonly long _sid = Student.Id;

    public MyTrainingViewModel()
    {
        var done = Db.GetCompletedLessons(_sid);
        Subjects = Services.Core.Competency.Subjects(_sid);
        Overall = Services.Core.Competency.Overall(_sid);
        // A module counts as complete only if it has at least one lesson and every lesson id is in
        // done, but empty modules still count in the total; three modules with one empty and one
        // fully done gives "1 / 3".
        ModulesText = $"{Content.Modules.Count(m => m.Lessons.Count > 0 && m.Lessons.All(l => done.Contains(l.Id)))} / {Content.Modules.Count}";

        long sec = Db.GetTrainingSeconds(_sid);
        // Integer division drops leftover seconds: 3725 seconds gives "1h 2m".
        TrainingTime = $"{sec / 3600}h {sec % 3600 / 60}m";

        Weak = Services.Core.Competency.WeakSkills(_sid);
        Exams = Db.GetExams(_sid);

        var cases = Db.GetCaseResults(_sid);
        // An unknown case id is shown raw, and Passed is checked before SafetyFailed, so a passed
        // result never shows the safety label.
        CaseResults = cases.Select(c => $"{c.Utc.ToLocalTime():g}  ·  {Content.Cases.FirstOrDefault(x => x.Id == c.CaseId)?.Title ?? c.CaseId}  ·  {c.Score}/100  ·  {(c.Passed ? "✓ Passed" : c.SafetyFailed ? "⛔ Safety failed" : "Not passed")}").ToList();
        SafetyViolations = cases.Sum(c => c.Violations);

        Certificates = Db.GetCertificates(_sid);

        // Detailed skill report
        var attempts = Db.GetAttempts(_sid, null, 100000);
        QuestionsAnswered = attempts.Count;
        // With no attempts a dash is shown instead of dividing by zero; 7 correct of 9 gives 77.8,
        // shown as "78%".
        Accuracy = attempts.Count == 0 ? "—" : $"{100.0 * attempts.Count(a => a.Correct) / attempts.Count:0}%";
        // Formal exams are everything except these three mode strings, matched exactly.
        var formal = Exams.Where(e => e.Mode != "Practice" && e.Mode != "Study mode" && e.Mode != "Targeted practice").ToList();
        AverageExam = formal.Count == 0 ? "—" : $"{formal.Average(e => e.Percent):0}%";
        // Each mode and subject pair contributes only its earliest exam: Final|A at 60 then 90 and
        // Final|B at 80 average to 70%.
        var groups = formal.GroupBy(e => e.Mode + "|" + e.Subject).Select(g => g.OrderBy(e => e.Utc).First().Percent).ToList();
        FirstAttempt = groups.Count == 0 ? "—" : $"{groups.Average():0}%";

        // Bookmarked ids that no longer resolve to a lesson are dropped.
        Bookmarks = Db.GetBookmarks(_sid).Select(id => Content.LessonById(id)).Where(l => l is not null)
            .Select(l => new NamedLesson { Lesson = l! }).ToList();
        Notes = Db.GetNotes(_sid).Select(n => (Lesson: Content.LessonById(n.LessonId), n.Text)).Where(x => x.Lesson is not null)
            .Select(x => new NamedLesson { Lesson = x.Lesson!, Extra = x.Text.Length > 140 ? x.Text[..140] + "…" : x.Text }).ToList();

        Recommended = Services.Core.Competency.RecommendedLesson(_sid);

        OpenLessonCommand = new RelayCommand(p =>
        {
            // A weak skill without a lesson id, or any other parameter type, leaves l null and the
            // command does nothing.
            Lesson? l = p is NamedLesson n ? n.Lesson
                      : p is Lesson ll ? ll
                      : p is Services.Competency.WeakSkill ws && ws.LessonId is not null ? Content.LessonById(ws.LessonId)
                      : null;
            if (l is not null) MainViewModel.Current.Show(new LessonViewModel(l), "learn");
        });
        PracticeSkillCommand = new RelayCommand(p =>
        {
            // Starts a targeted quiz over the "mixed" subject restricted to the one chosen skill.
            if (p is Services.Competency.WeakSkill ws) MainViewModel.Current.Show(new QuizViewModel(ExamMode.Targeted, "mixed", new[] { ws.Skill }), "test");
        });
        PrintCertificateCommand = new RelayCommand(p =>
        {
            if (p is CertificateRecord rec) CertificatePrinter.Print(rec, Student.Name);
        });
    }

    public List<Services.Competency.SubjectScore> Subjects { get; }
    public double Overall { get; }
    public string OverallText => $"{Overall:0}%";
    public string ModulesText { get; }
    public string TrainingTime { get; }
    public List<Services.Competency.WeakSkill> Weak { get; }
    public bool HasWeak => Weak.Count > 0;
    public List<ExamRecord> Exams { get; }
    public bool HasExams => Exams.Count > 0;
    public List<string> CaseResults { get; }
    public bool HasCases => CaseResults.Count > 0;
    public int SafetyViolations { get; }
    public List<CertificateRecord> Certificates { get; }
    public bool HasCertificates => Certificates.Count > 0;

    public int QuestionsAnswered { get; }
    public string Accuracy { get; }
    public string AverageExam { get; }
    public string FirstAttempt { get; }
    public List<NamedLesson> Bookmarks { get; }
    public bool HasBookmarks => Bookmarks.Count > 0;
    public List<NamedLesson> Notes { get; }
    public bool HasNotes => Notes.Count > 0;

    public Lesson? Recommended { get; }
    /// <summary>
    /// A missing module leaves empty parentheses after the lesson title.
    /// </summary>
    public string RecommendedTitle => Recommended is null ? "All lessons complete" :
        Recommended.Title + "  (" + Content.ModuleById(Recommended.ModuleId)?.Title + ")";
    public ICommand OpenLessonCommand { get; }
    public ICommand PracticeSkillCommand { get; }
    public ICommand PrintCertificateCommand { get; }
}
