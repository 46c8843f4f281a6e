using System.Globalization;
using BBTT.Models;
using Microsoft.Data.Sqlite;

namespace BBTT.Services;

/// <summary>The training records, kept in a SQLite file. Every value goes in as a parameter.</summary>
public sealed class Database
{
    private readonly SqliteConnection _c;

    public Database(string path)
    {
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _c.Open();
        Exec("""
            PRAGMA foreign_keys = ON;
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS students (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS attempts (id INTEGER PRIMARY KEY AUTOINCREMENT,
                student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                question_key TEXT, subject TEXT, skill TEXT, level INTEGER, correct INTEGER, mode TEXT, utc TEXT);
            CREATE INDEX IF NOT EXISTS attempts_student ON attempts (student, subject);
            CREATE TABLE IF NOT EXISTS lessons_done (student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                lesson TEXT NOT NULL, utc TEXT, PRIMARY KEY (student, lesson));
            CREATE TABLE IF NOT EXISTS levels (student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                subject TEXT NOT NULL, level INTEGER NOT NULL, PRIMARY KEY (student, subject));
            CREATE TABLE IF NOT EXISTS cases (id INTEGER PRIMARY KEY AUTOINCREMENT,
                student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                case_id TEXT, score INTEGER, passed INTEGER, safety_failed INTEGER, violations INTEGER, utc TEXT);
            CREATE TABLE IF NOT EXISTS bookmarks (student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                lesson TEXT NOT NULL, PRIMARY KEY (student, lesson));
            CREATE TABLE IF NOT EXISTS notes (student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                lesson TEXT NOT NULL, text TEXT NOT NULL, PRIMARY KEY (student, lesson));
            CREATE TABLE IF NOT EXISTS training_time (student INTEGER PRIMARY KEY REFERENCES students(id) ON DELETE CASCADE,
                seconds INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS exams (id INTEGER PRIMARY KEY AUTOINCREMENT,
                student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                mode TEXT, subject TEXT, score INTEGER, total INTEGER, duration INTEGER, passed INTEGER, utc TEXT);
            CREATE TABLE IF NOT EXISTS certificates (id INTEGER PRIMARY KEY AUTOINCREMENT,
                student INTEGER NOT NULL REFERENCES students(id) ON DELETE CASCADE,
                name TEXT, subject TEXT, percent INTEGER, utc TEXT);
            """);
    }

    // ---------- settings ----------
    public string? GetSetting(string key) => Query("SELECT value FROM settings WHERE key = @p0", r => r.GetString(0), key).FirstOrDefault();
    public void SetSetting(string key, string value) =>
        Exec("INSERT INTO settings (key, value) VALUES (@p0, @p1) ON CONFLICT (key) DO UPDATE SET value = excluded.value", key, value);

    // ---------- profiles ----------
    public List<Student> GetStudents() =>
        Query("SELECT id, name FROM students ORDER BY name COLLATE NOCASE", r => new Student { Id = r.GetInt64(0), Name = r.GetString(1) });

    public Student CreateStudent(string name)
    {
        long id = Query("INSERT INTO students (name) VALUES (@p0) RETURNING id", r => r.GetInt64(0), name)[0];
        return new Student { Id = id, Name = name };
    }

    /// <summary>Removes the profile and, through the cascading keys, every record of it.</summary>
    public void DeleteStudent(long id) => Exec("DELETE FROM students WHERE id = @p0", id);

    // ---------- question attempts ----------
    /// <summary>Newest first; only the given subject when one is named.</summary>
    public List<AttemptRecord> GetAttempts(long studentId, string? subject = null, int limit = 1000) =>
        Query("""
            SELECT question_key, subject, skill, level, correct, mode, utc FROM attempts
            WHERE student = @p0 AND (@p1 IS NULL OR subject = @p1) ORDER BY id DESC LIMIT @p2
            """,
            r => new AttemptRecord
            {
                QuestionKey = r.GetString(0), Subject = r.GetString(1), Skill = r.GetString(2), Level = r.GetInt32(3),
                Correct = r.GetBoolean(4), Mode = r.GetString(5), Utc = Time(r, 6)
            }, studentId, subject, limit);

    public void RecordAttempt(long studentId, AttemptRecord a) =>
        Exec("INSERT INTO attempts (student, question_key, subject, skill, level, correct, mode, utc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
            studentId, a.QuestionKey, a.Subject, a.Skill, a.Level, a.Correct, a.Mode, Now());

    // ---------- lessons ----------
    public HashSet<string> GetCompletedLessons(long id) =>
        Query("SELECT lesson FROM lessons_done WHERE student = @p0", r => r.GetString(0), id).ToHashSet();

    public void MarkLessonComplete(long id, string lessonId) =>
        Exec("INSERT OR IGNORE INTO lessons_done (student, lesson, utc) VALUES (@p0, @p1, @p2)", id, lessonId, Now());

    // ---------- adaptive levels ----------
    public int GetSubjectLevel(long id, string subject) =>
        Query("SELECT level FROM levels WHERE student = @p0 AND subject = @p1", r => r.GetInt32(0), id, subject).DefaultIfEmpty(1).First();

    public void SetSubjectLevel(long id, string subject, int level) =>
        Exec("INSERT INTO levels (student, subject, level) VALUES (@p0, @p1, @p2) ON CONFLICT (student, subject) DO UPDATE SET level = excluded.level",
            id, subject, level);

    // ---------- troubleshooting cases ----------
    public void RecordCase(long id, CaseResult c) =>
        Exec("INSERT INTO cases (student, case_id, score, passed, safety_failed, violations, utc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
            id, c.CaseId, c.Score, c.Passed, c.SafetyFailed, c.Violations, Now());

    public List<CaseResult> GetCaseResults(long id) =>
        Query("SELECT case_id, score, passed, safety_failed, violations, utc FROM cases WHERE student = @p0 ORDER BY id DESC",
            r => new CaseResult
            {
                CaseId = r.GetString(0), Score = r.GetInt32(1), Passed = r.GetBoolean(2), SafetyFailed = r.GetBoolean(3),
                Violations = r.GetInt32(4), Utc = Time(r, 5)
            }, id);

    // ---------- bookmarks and notes ----------
    public void SetBookmark(long id, string lessonId, bool on)
    {
        if (on) Exec("INSERT OR IGNORE INTO bookmarks (student, lesson) VALUES (@p0, @p1)", id, lessonId);
        else Exec("DELETE FROM bookmarks WHERE student = @p0 AND lesson = @p1", id, lessonId);
    }

    public bool IsBookmarked(long id, string lessonId) =>
        Query("SELECT 1 FROM bookmarks WHERE student = @p0 AND lesson = @p1", r => true, id, lessonId).Count > 0;

    public List<string> GetBookmarks(long id) =>
        Query("SELECT lesson FROM bookmarks WHERE student = @p0 ORDER BY rowid", r => r.GetString(0), id);

    public void SaveNote(long id, string lessonId, string text) =>
        Exec("INSERT INTO notes (student, lesson, text) VALUES (@p0, @p1, @p2) ON CONFLICT (student, lesson) DO UPDATE SET text = excluded.text",
            id, lessonId, text);

    /// <summary>"" when the lesson has no note.</summary>
    public string GetNote(long id, string lessonId) =>
        Query("SELECT text FROM notes WHERE student = @p0 AND lesson = @p1", r => r.GetString(0), id, lessonId).FirstOrDefault() ?? "";

    /// <summary>(lesson id, text) of every note that has text.</summary>
    public List<(string LessonId, string Text)> GetNotes(long id) =>
        Query("SELECT lesson, text FROM notes WHERE student = @p0 AND trim(text) <> '' ORDER BY rowid", r => (r.GetString(0), r.GetString(1)), id);

    // ---------- training time ----------
    public void AddTrainingSeconds(long id, long seconds) =>
        Exec("INSERT INTO training_time (student, seconds) VALUES (@p0, @p1) ON CONFLICT (student) DO UPDATE SET seconds = seconds + excluded.seconds",
            id, seconds);

    public long GetTrainingSeconds(long id) =>
        Query("SELECT seconds FROM training_time WHERE student = @p0", r => r.GetInt64(0), id).FirstOrDefault();

    // ---------- examinations and certificates ----------
    public void RecordExam(long id, ExamRecord e) =>
        Exec("INSERT INTO exams (student, mode, subject, score, total, duration, passed, utc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
            id, e.Mode, e.Subject, e.Score, e.Total, e.DurationSeconds, e.Passed, Now());

    public List<ExamRecord> GetExams(long id) =>
        Query("SELECT mode, subject, score, total, duration, passed, utc FROM exams WHERE student = @p0 ORDER BY id DESC",
            r => new ExamRecord
            {
                Mode = r.GetString(0), Subject = r.GetString(1), Score = r.GetInt32(2), Total = r.GetInt32(3),
                DurationSeconds = r.GetInt32(4), Passed = r.GetBoolean(5), Utc = Time(r, 6)
            }, id);

    public void AddCertificate(long id, string name, string subject, int percent) =>
        Exec("INSERT INTO certificates (student, name, subject, percent, utc) VALUES (@p0, @p1, @p2, @p3, @p4)", id, name, subject, percent, Now());

    public List<CertificateRecord> GetCertificates(long id) =>
        Query("SELECT name, subject, percent, utc FROM certificates WHERE student = @p0 ORDER BY id DESC",
            r => new CertificateRecord { Name = r.GetString(0), Subject = r.GetString(1), Percent = r.GetInt32(2), Utc = Time(r, 3) }, id);

    /// <summary>Copies the whole database to a file through SQLite's backup call.</summary>
    public void Backup(string path)
    {
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _c.BackupDatabase(target);
    }

    // ---------- helpers ----------
    private static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    private static DateTime Time(SqliteDataReader r, int i) =>
        DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private SqliteCommand Command(string sql, object?[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        cmd.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }
}
