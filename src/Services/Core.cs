namespace BBTT.Services;

/// <summary>The program's shared services, each created on first use.</summary>
public static class Core
{
    private static Database? _db;
    private static ContentRepository? _content;
    private static QuestionEngine? _questions;
    private static Competency? _competency;
    private static bool _examLock;

    public static Database Db => _db ??= new Database(AppPaths.DatabasePath);
    public static ContentRepository Content => _content ??= new ContentRepository(AppPaths.ContentDir, AppPaths.ContentPacksDir);
    public static QuestionEngine Questions => _questions ??= new QuestionEngine(Content);
    public static Competency Competency => _competency ??= new Competency();

    /// <summary>The profile signed in.</summary>
    public static class Student
    {
        public static long Id { get; set; }
        public static string Name { get; set; } = "";
    }

    /// <summary>Raised on every change of ExamLock.</summary>
    public static event Action? ExamLockChanged;

    /// <summary>Held while a formal examination runs.</summary>
    public static bool ExamLock
    {
        get => _examLock;
        set
        {
            if (_examLock == value) return;
            _examLock = value;
            ExamLockChanged?.Invoke();
        }
    }
}
