/*
 * Runs each main job of the app through the shared Core services: student profiles in the
 * database, question sets, adaptive levels, progress figures, exam records, calculators and
 * content packs. Most tests make their own students with Setup.NewStudent or CreateStudent, so the
 * records of one test do not show up in another's checks. The Attempts helper writes attempt rows
 * that Competency then reads back to work out levels and percentages.
 */
using BBTT.Models;
using BBTT.Services;
using Xunit;
using static BBTT.Tests.Setup;

namespace BBTT.Tests;

/// <summary>One test a job, through the services as Core joins them.</summary>
public class JobTests
{
    [Fact]
    public void Profiles_are_created_listed_and_deleted_with_their_records()
    {
        // The names are created in reverse alphabetical order, so the check that Adam comes before
        // Zoe shows GetStudents sorts by name rather than by creation order.
        var a = Core.Db.CreateStudent("Zoe Tech");
        var b = Core.Db.CreateStudent("Adam Tech");
        // Student a gets an attempt, a completed lesson, an exam and a setting, so the checks
        // after DeleteStudent can show that deleting a profile also removes its records.
        Attempts(a.Id, "dc", "ohms-law", 1, true);
        Core.Db.MarkLessonComplete(a.Id, "m03-series");
        Core.Db.RecordExam(a.Id, new ExamRecord { Mode = "Challenge", Subject = "DC", Score = 1, Total = 2 });
        Core.Db.SetSetting("lastStudent", a.Id.ToString());

        var names = Core.Db.GetStudents().Select(s => s.Name).ToList();
        Assert.True(names.IndexOf("Adam Tech") < names.IndexOf("Zoe Tech"));
        Assert.Equal(a.Id.ToString(), Core.Db.GetSetting("lastStudent"));

        // Only a is deleted; b must remain, and a's attempts, lessons and exams must all come back
        // empty.
        Core.Db.DeleteStudent(a.Id);
        Assert.DoesNotContain(Core.Db.GetStudents(), s => s.Id == a.Id);
        Assert.Contains(Core.Db.GetStudents(), s => s.Id == b.Id);
        Assert.Empty(Core.Db.GetAttempts(a.Id));
        Assert.Empty(Core.Db.GetCompletedLessons(a.Id));
        Assert.Empty(Core.Db.GetExams(a.Id));
    }

    [Fact]
    public void Lesson_progress_bookmarks_and_notes_belong_to_one_profile()
    {
        long sid = NewStudent(), other = NewStudent();
        Core.Db.MarkLessonComplete(sid, "m03-series");
        // The same lesson is marked twice, yet GetCompletedLessons returns it only once.
        Core.Db.MarkLessonComplete(sid, "m03-series");
        Core.Db.SetBookmark(sid, "m04-ac-basics", true);
        Core.Db.SetBookmark(sid, "m05-resistors", true);
        // Unsetting a bookmark removes it, so GetBookmarks returns only m04-ac-basics.
        Core.Db.SetBookmark(sid, "m05-resistors", false);
        Core.Db.SaveNote(sid, "m04-ac-basics", "first");
        // The second SaveNote replaces the first, and the empty note saved for m05-resistors
        // leaves no entry in GetNotes.
        Core.Db.SaveNote(sid, "m04-ac-basics", "period = 1 / f");
        Core.Db.SaveNote(sid, "m05-resistors", "");

        Assert.Equal(new[] { "m03-series" }, Core.Db.GetCompletedLessons(sid));
        Assert.True(Core.Db.IsBookmarked(sid, "m04-ac-basics"));
        Assert.Equal(new[] { "m04-ac-basics" }, Core.Db.GetBookmarks(sid));
        Assert.Equal("period = 1 / f", Core.Db.GetNote(sid, "m04-ac-basics"));
        Assert.Equal(new[] { ("m04-ac-basics", "period = 1 / f") }, Core.Db.GetNotes(sid));

        // The other profile sees none of these records, and a missing note reads back as an empty
        // string, not null.
        Assert.Empty(Core.Db.GetCompletedLessons(other));
        Assert.False(Core.Db.IsBookmarked(other, "m04-ac-basics"));
        Assert.Equal("", Core.Db.GetNote(other, "m04-ac-basics"));
    }

    [Fact]
    public void Every_exam_mode_gets_a_full_set_of_answerable_questions()
    {
        // Each module subject plus the troubleshooting subject is built at the sizes 20, 25 and
        // 30.
        var subjects = Core.Content.Modules.Select(m => m.Subject).Append("troubleshooting").ToList();
        foreach (var subject in subjects)
            foreach (int n in new[] { 20, 25, 30 })
            {
                var set = Core.Questions.BuildSet(subject, n, 1, 5);
                AssertAnswerable(set, n);
                // An authored question comes back at most twice in one set.
                Assert.All(set.Where(q => !q.Generated).GroupBy(q => q.Key), g => Assert.True(g.Count() <= 2, $"{subject}: {g.Key} x{g.Count()}"));
            }
        // The mixed subject is checked only at a size of 40.
        AssertAnswerable(Core.Questions.BuildSet("mixed", 40, 1, 5), 40);

        var placement = Core.Questions.BuildPlacement();
        AssertAnswerable(placement, 20);
        // The placement set must hold exactly 20 questions, with levels in the same order as
        // PlacementLevels.
        Assert.Equal(QuestionEngine.PlacementLevels, placement.Select(q => q.Level));
    }

    /// <summary>
    /// Checks that a set has the expected size and that each question can be answered. A numeric
    /// answer is formatted in its display unit, parsed back and compared within its tolerance,
    /// which shows that typing the shown value is marked correct. Sequence and match questions need
    /// more than one item, and every other type needs a CorrectIndex inside its choices.
    /// </summary>
    private static void AssertAnswerable(List<Question> set, int count)
    {
        Assert.Equal(count, set.Count);
        foreach (var q in set)
        {
            switch (q.Type)
            {
                case QuestionType.Numeric:
                    string typed = Eng.FormatIn(q.NumericAnswer, q.DisplayUnit, q.BaseUnit, 6);
                    Assert.True(Eng.TryParse(typed, q.BaseUnit, q.DisplayUnit, out double v), $"{q.Key}: {typed}");
                    Assert.True(Eng.Matches(v, q.NumericAnswer, q.Tolerance), $"{q.Key}: {typed}");
                    break;
                case QuestionType.Sequence: Assert.True(q.SequenceCorrect.Count > 1, q.Key); break;
                case QuestionType.Match: Assert.True(q.Pairs.Count > 1, q.Key); break;
                default: Assert.InRange(q.CorrectIndex, 0, q.Choices.Count - 1); break;
            }
        }
    }

    [Fact]
    public void Adaptive_level_rises_falls_and_stays_between_1_and_5()
    {
        long sid = NewStudent();
        // 4 of 5 correct (80 %) at level 1 raises the level to 2, and the new level is stored.
        Attempts(sid, "dc", "series", 1, true, false, true, true, true);
        Assert.Equal(2, Core.Competency.UpdateLevel(sid, "dc"));
        Assert.Equal(2, Core.Db.GetSubjectLevel(sid, "dc"));

        // 2 of 5 correct (40 %) at level 2 drops the level back to 1.
        Attempts(sid, "dc", "series", 2, false, true, false, true, false);
        Assert.Equal(1, Core.Competency.UpdateLevel(sid, "dc"));

        // 0 of 5 at level 1 still leaves the level at 1, its lower bound.
        Attempts(sid, "dc", "series", 1, false, false, false, false, false);
        Assert.Equal(1, Core.Competency.UpdateLevel(sid, "dc"));

        // At level 5, 5 of 5 correct keeps the level at 5, its upper bound.
        Core.Db.SetSubjectLevel(sid, "ac", 5);
        Attempts(sid, "ac", "rms", 5, true, true, true, true, true);
        Assert.Equal(5, Core.Competency.UpdateLevel(sid, "ac"));
    }

    [Fact]
    public void Progress_report_reflects_attempts_cases_and_lessons()
    {
        long sid = NewStudent();
        // Only the first of the five results is correct, which gives the 20 % accuracy used below.
        Attempts(sid, "dc", "ohms-law", 2, true, false, false, false, false);

        var dc = Core.Competency.Subjects(sid).Single(s => s.Subject == "dc");
        Assert.Equal(5, dc.Attempts);
        // 20 % accuracy, weighed by 5 of 15 attempts and the level-1 factor 0.7.
        Assert.Equal(0.7 * 20 * (5 / 15.0) * 0.7, dc.Percent, 6);
        // dc is the only subject with attempts, and the overall figure is expected to equal its
        // percentage.
        Assert.Equal(dc.Percent, Core.Competency.Overall(sid), 6);

        // ohms-law is the only skill tried and is expected to be weak; the recommended lesson is
        // m03-ohms-watts.
        var weak = Assert.Single(Core.Competency.WeakSkills(sid));
        Assert.Equal("ohms-law", weak.Skill);
        Assert.Equal("m03-ohms-watts", Core.Competency.RecommendedLesson(sid)!.Id);

        // Case c1 is recorded with 40 and then with 90; the troubleshooting percentage is 90 × 0.8
        // = 72.
        Core.Db.RecordCase(sid, new CaseResult { CaseId = "c1", Score = 40 });
        Core.Db.RecordCase(sid, new CaseResult { CaseId = "c1", Score = 90, Passed = true });
        var ts = Core.Competency.Subjects(sid).Single(s => s.Subject == "troubleshooting");
        Assert.Equal(90 * 0.8, ts.Percent, 6);

        Assert.False(Core.Competency.SafetyModuleComplete(sid));
        // Safety counts as complete only after every lesson of the safety module is marked.
        foreach (var l in Core.Content.ModuleBySubject("safety")!.Lessons) Core.Db.MarkLessonComplete(sid, l.Id);
        Assert.True(Core.Competency.SafetyModuleComplete(sid));
    }

    [Fact]
    public void Exams_certificates_and_training_time_are_kept()
    {
        long sid = NewStudent();
        Core.Db.RecordExam(sid, new ExamRecord { Mode = "Challenge", Subject = "DC Circuits", Score = 10, Total = 20 });
        Core.Db.RecordExam(sid, new ExamRecord { Mode = "Final examination", Subject = "All subjects", Score = 34, Total = 40, DurationSeconds = 1800, Passed = true });
        Core.Db.AddCertificate(sid, "Electronics Fundamentals – Final Examination", "mixed", 85);
        Core.Db.AddTrainingSeconds(sid, 30);
        Core.Db.AddTrainingSeconds(sid, 30);

        var exams = Core.Db.GetExams(sid);
        // Exams come back newest first, so the final exam recorded second is listed first.
        Assert.Equal(new[] { "Final examination", "Challenge" }, exams.Select(e => e.Mode));
        // 34 of 40 gives 85 %.
        Assert.Equal(85, exams[0].Percent, 6);
        Assert.True(exams[0].Passed);
        Assert.Equal(1800, exams[0].DurationSeconds);
        var cert = Assert.Single(Core.Db.GetCertificates(sid));
        Assert.Equal(("Electronics Fundamentals – Final Examination", 85), (cert.Name, cert.Percent));
        // The two 30-second additions add up to 60.
        Assert.Equal(60, Core.Db.GetTrainingSeconds(sid));
    }

    [Fact]
    public void Every_calculator_computes_from_its_defaults()
    {
        // Every calculator must give at least one output from its default inputs alone.
        foreach (var calc in Calculators.All)
            Assert.NotEmpty(Compute(calc.Name));

        // Overriding solve with "1" and keeping the other defaults must give a current of 12 mA.
        Assert.Contains(new CalcOutput("Current", "12 mA"), Compute("Ohm's Law", ("solve", "1")));
        Assert.Contains(new CalcOutput("Output voltage", "8 V"), Compute("Voltage divider"));
        Assert.Contains(new CalcOutput("Resistance", "3.24 Ω"), Compute("SMD resistor code", ("code", "50R")));
    }

    /// <summary>
    /// Builds the input dictionary from each input's default, overwrites the given keys and runs
    /// the calculator. Single throws unless exactly one calculator has that name.
    /// </summary>
    private static List<CalcOutput> Compute(string name, params (string Key, string Value)[] set)
    {
        var calc = Calculators.All.Single(c => c.Name == name);
        var raw = calc.Inputs.ToDictionary(i => i.Key, i => i.Default);
        foreach (var (k, v) in set) raw[k] = v;
        return calc.Compute(new CalcContext(raw)).ToList();
    }

    [Fact]
    public void Content_loads_and_a_content_pack_adds_its_module()
    {
        // Each skill's LessonId must resolve to a lesson that is loaded.
        foreach (var skill in QuestionEngine.Skills.Values)
            Assert.NotNull(Core.Content.LessonById(skill.LessonId));

        // A fresh temporary folder holds one pack in its own subfolder, so earlier runs cannot
        // affect this one.
        var packs = Path.Combine(Path.GetTempPath(), "bbtt-pack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(packs, "extra"));
        File.WriteAllText(Path.Combine(packs, "extra", "pack.json"),
            """{ "modules": [ { "id": "m99", "number": 99, "subject": "extra", "title": "Extra", "lessons": [ { "id": "m99-a", "title": "A" } ] } ] }""");
        // This second repository reads the app's content folder plus the pack folder, and
        // Core.Content is left as it is.
        var repo = new ContentRepository(AppPaths.ContentDir, packs);

        // The pack adds exactly one module, placed last. Its Display combines number and title,
        // and its lesson takes the module's Id as ModuleId even though the JSON does not set one.
        Assert.Equal(Core.Content.Modules.Count + 1, repo.Modules.Count);
        Assert.Equal("m99", repo.Modules[^1].Id);
        Assert.Equal("Module 99 · Extra", repo.Modules[^1].Display);
        Assert.Equal("m99", repo.LessonById("m99-a")!.ModuleId);
    }
}
