using BBTT.Models;
using static BBTT.Services.Core;
using static BBTT.Services.QuestionEngine;

namespace BBTT.Services;

/// <summary>
/// Competency model scoring, adaptation level updates and weak-skill retest selection.
/// </summary>
public sealed class Competency
{
    public static readonly string[] LevelNames = { "", "Beginner", "Apprentice", "Technician", "Advanced Technician", "Expert" };

    public sealed record SubjectScore(string Subject, string Title, double Percent, int Level, int Attempts, int LessonsDone, int LessonsTotal)
    {
        /// <summary>
        /// The clamp keeps an out-of-range level off the empty name at index 0.
        /// </summary>
        public string LevelName => LevelNames[Math.Clamp(Level, 1, 5)];
        public string PercentText => Attempts == 0 && LessonsDone == 0 ? "—" : $"{Percent:0}%";
    }

    public sealed record WeakSkill(string Skill, string Name, double Accuracy, int Attempts, string? LessonId);

    /// <summary>Per-subject confidence — recent mastery plus lesson progress plus being challenged at your current level.</summary>
    public List<SubjectScore> Subjects(long sid)
    {
        var attempts = Db.GetAttempts(sid, null, 100000);
        var done = Db.GetCompletedLessons(sid);
        var scores = new List<SubjectScore>();
        foreach (var m in Content.Modules)
        {
            var recent = attempts.Where(a => a.Subject == m.Subject).Take(30).ToList();
            int lessonsDone = m.Lessons.Count(l => done.Contains(l.Id));
            double lessonPct = m.Lessons.Count == 0 ? 0 : 100.0 * lessonsDone / m.Lessons.Count;
            double accPct = recent.Count == 0 ? 0 : 100.0 * recent.Count(a => a.Correct) / recent.Count;
            int level = Db.GetSubjectLevel(sid, m.Subject);
            double weight = Math.Min(1, recent.Count / 15.0);                 // need enough reps before the score matters
            double diff = 0.6 + 0.1 * level;                                  // harder current level earns more
            // Level 1 scales accuracy by 0.7 and level 2 by 0.8, while levels 4 and 5 give full
            // credit. For example, at level 2 with 20 recent attempts, 15 of them correct, and 4
            // of 8 lessons done: 0.3*50 + 0.7*75*0.8 = 57. Lessons alone can score at most 30.
            double pct = recent.Count == 0 ? lessonPct * 0.3 : 0.3 * lessonPct + 0.7 * accPct * weight * Math.Min(1, diff);
            scores.Add(new SubjectScore(m.Subject, m.Title, Math.Clamp(pct, 0, 100), level, recent.Count, lessonsDone, m.Lessons.Count));
        }
        var cases = Db.GetCaseResults(sid);
        var ftAttempts = attempts.Where(a => a.Skill == "fault-isolation").Take(20).ToList();
        // Each case counts once, at its best score, however often it was retried.
        double caseAcc = cases.Count == 0 ? 0 : cases.GroupBy(c => c.CaseId).Average(g => g.Max(c => c.Score));
        double ftAcc = ftAttempts.Count == 0 ? 0 : 100.0 * ftAttempts.Count(a => a.Correct) / ftAttempts.Count;
        // Case results alone cap the score at 80% of case accuracy, and fault-isolation quizzes
        // alone cap it at half their accuracy.
        double tsPct = cases.Count == 0 && ftAttempts.Count == 0 ? 0 : (cases.Count == 0 ? ftAcc * 0.5 : ftAttempts.Count == 0 ? caseAcc * 0.8 : 0.7 * caseAcc + 0.3 * ftAcc);
        scores.Add(new SubjectScore("troubleshooting", "Troubleshooting", tsPct, Db.GetSubjectLevel(sid, "troubleshooting"), cases.Count + ftAttempts.Count, 0, 0));
        return scores;
    }

    public double Overall(long sid)
    {
        // Untouched subjects are left out so they don't pull the average toward zero.
        var s = Subjects(sid).Where(x => x.Attempts > 0 || x.LessonsDone > 0).ToList();
        return s.Count == 0 ? 0 : s.Average(x => x.Percent);
    }

    /// <summary>
    /// Adaptive difficulty ladder:
    /// promote when the last 5 attempts at or above the current level have ≥4 correct, demote when the last 5 at or below it have ≥3 wrong.
    /// </summary>
    public int UpdateLevel(long sid, string subject)
    {
        int level = Db.GetSubjectLevel(sid, subject);
        var a = Db.GetAttempts(sid, subject, 40);
        // An attempt at exactly the current level falls in both windows. Promotion is checked
        // first, so one call moves at most one level.
        var last = a.Where(x => x.Level >= level).Take(5).ToList();
        var recent = a.Where(x => x.Level <= level).Take(5).ToList();
        if (last.Count >= 5 && last.Count(x => x.Correct) >= 4 && level < 5) { Db.SetSubjectLevel(sid, subject, ++level); }
        else if (recent.Count >= 5 && recent.Count(x => !x.Correct) >= 3 && level > 1) { Db.SetSubjectLevel(sid, subject, --level); }
        return level;
    }

    /// <summary>Skills with poor recent accuracy (min 3 attempts in last 20 of that skill).</summary>
    public List<WeakSkill> WeakSkills(long sid)
    {
        var a = Db.GetAttempts(sid, null, 100000).Where(x => x.Subject != "_meta" && !string.IsNullOrEmpty(x.Skill)).ToList();
        var groups = a.GroupBy(x => x.Skill).Select(g => g.Take(20).ToList()).Where(g => g.Count >= 3);
        // Only skills under 70% are returned, weakest first, which lets RecommendedLesson take the
        // weakest skill that has a lesson.
        return groups.Select(g =>
        {
            string skill = g[0].Skill;
            double acc = 100.0 * g.Count(x => x.Correct) / g.Count;
            Skills.TryGetValue(skill, out var info);
            return new WeakSkill(skill, info?.Name ?? Pretty(skill), acc, g.Count, info?.LessonId);
        }).Where(w => w.Accuracy < 70).OrderBy(w => w.Accuracy).ToList();
    }

    /// <summary>The lesson teaching the weakest skill, or the first incomplete lesson.</summary>
    public Lesson? RecommendedLesson(long sid)
    {
        var done = Db.GetCompletedLessons(sid);
        foreach (var weak in WeakSkills(sid))
        {
            // Skills without a known lesson are passed over.
            var l = weak.LessonId == null ? null : Content.LessonById(weak.LessonId);
            if (l != null) return l;
        }
        return Content.AllLessons.FirstOrDefault(l => !done.Contains(l.Id));
    }

    /// <summary>True when every lesson of the safety module is complete, or there is no safety module (keyed by subject, so renaming modules doesn't break it).</summary>
    public bool SafetyModuleComplete(long sid)
    {
        var m = Content.ModuleBySubject("safety");
        if (m is null) return true;
        var done = Db.GetCompletedLessons(sid);
        return m.Lessons.All(l => done.Contains(l.Id));
    }

    /// <summary>
    /// RemoveEmptyEntries keeps w[0] from reading an empty word, so "fault-isolation" becomes
    /// "Fault Isolation".
    /// </summary>
    public static string Pretty(string s) => string.Join(' ', s.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0]) + w[1..]));
}
